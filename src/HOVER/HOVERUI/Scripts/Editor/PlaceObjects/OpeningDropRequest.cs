using UnityEngine;
using Walkthrough2D;

// A new opening waiting to be dropped on a wall: where it was asked for, and which opening the user then picks
public class OpeningDropRequest
{
    public WallSide wallSide;
    public Wall wall;
    public Vector3 worldPoint;
    public string openingPath;
    public WallReference wall2D;
}
