/// <summary>
/// Result of a point-in-polygon test.
/// </summary>
public enum InOutEnum
{
    OUT,
    IN,
    TOUCHING
}
