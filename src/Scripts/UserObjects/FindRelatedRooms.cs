using System.Collections.Generic;

// Finds the rooms that an element relates to (the room it stands in, and the rooms it reaches into, e.g. a column sunk into walls)
public abstract class FindRelatedRooms
{
	public abstract List<ArchRoom> FindRooms();
}
