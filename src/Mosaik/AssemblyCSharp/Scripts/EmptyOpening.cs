using UnityEngine;
public class EmptyOpening : BaseObject { }
