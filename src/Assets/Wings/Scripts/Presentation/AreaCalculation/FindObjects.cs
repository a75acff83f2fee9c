namespace APEX.WaveFunctionCollapse
{
    // Base of the object searches of the area calculation (e.g. FindRoomObjects): each search keeps its target and gives its objects with Search()
    public abstract class FindObjects
    {
    }
}
