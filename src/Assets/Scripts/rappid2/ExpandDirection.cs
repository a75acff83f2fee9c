/// <summary>
/// Which way an edited dimension grows (the order of the dimension edit view's toggles).
/// </summary>
public enum ExpandDirection
{
    MIDDLE,
    RIGHT,
    LEFT
}
