// Index of a face (or edge) handle of the ScaleWidget, in the order of its faces/edges arrays:
// the negative then the positive side of each axis.
public enum ScaleFace
{
    Left = 0,
    Right,
    Down,
    Up,
    Back,
    Front
}
