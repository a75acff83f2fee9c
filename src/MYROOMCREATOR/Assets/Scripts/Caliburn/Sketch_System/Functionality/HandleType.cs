namespace Walkthrough2D.Sketch
{
    /// <summary>
    /// Index of a room label's handle widget.
    /// </summary>
    public enum HandleType
    {
        Rotate = 0,
        Move = 1
    }
}
