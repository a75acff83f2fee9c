/*
 * Links two rooms so that either one finds the other; FindPartner returns null for any other room.
 */
using UnityEngine;

public class RoomPair {
  public ArchRoom room;
  public ArchRoom room2;

  public RoomPair(ArchRoom _room, ArchRoom _room2)
  {
    room = _room;
    room2 = _room2;
  }

  public ArchRoom FindPartner(ArchRoom testRoom)
  {
    if (testRoom == room)
      return room2;
    else if (testRoom == room2)
      return room;
    return null;
  }
}
