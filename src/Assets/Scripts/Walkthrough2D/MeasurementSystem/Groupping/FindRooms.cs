namespace Walkthrough2D.AreaModule
{
    // Base of the room searches of the area module (e.g. FindRoomsOnArea): each search keeps its target and gives its rooms with Search()
    public abstract class FindRooms
    {
    }
}
