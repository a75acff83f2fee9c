/// <summary>
/// How a curve is modified from a true arc (saved as a byte).
/// </summary>
public enum CurveModifier
{
    None,
    Cornered
}
