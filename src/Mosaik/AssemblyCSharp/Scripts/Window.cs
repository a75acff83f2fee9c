using UnityEngine;
public class Window : EmptyOpening { }
