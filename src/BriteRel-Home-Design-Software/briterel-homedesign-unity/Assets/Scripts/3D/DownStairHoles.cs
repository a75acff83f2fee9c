using UnityEngine;

/// <summary>
/// Holds the holes cut into a room for the stairs below it.
/// </summary>
public class DownStairHoles {

  public UnityEngine.Transform holder { get; private set; }
  public Stairs stairs { get; private set; }
  public UnityEngine.Vector3[] holes { get; private set; }
  public ArchRoom archRoom { get; private set; }
  
  public DownStairHoles(Transform holder, ArchRoom room, Vector3[] holes, Stairs stairs = null)
  {
    archRoom = room;
    this.holder = holder;
    this.holes = holes;
    this.stairs = stairs;
  }
}
