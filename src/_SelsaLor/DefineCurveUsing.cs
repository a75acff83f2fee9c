/// <summary>
/// How a curve is defined: by the height of its arc over the chord, or by its radius.
/// </summary>
public enum DefineCurveUsing
{
    ArcHeight,
    Radius
}
