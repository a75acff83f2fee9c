namespace APEX.WaveFunctionCollapse
{
    // Base of the side searches of the area calculation (e.g. FindPerimeterSides : FindSides<WallSide>): T is the kind of side found
    public abstract class FindSides<T> where T : class
    {
    }
}
