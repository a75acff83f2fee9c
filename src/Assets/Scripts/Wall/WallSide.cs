using UnityEngine;
public class WallSide : BaseObject
{
}
