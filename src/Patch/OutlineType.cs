/// <summary>
/// Which outline of a room is wanted: along the wall faces, or dipping into the floor-level openings.
/// </summary>
public enum OutlineType
{
    IgnoreOpenings,
    IntoFloorOpenings
}
