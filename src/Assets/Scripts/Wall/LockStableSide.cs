/// <summary>
/// How long the stable sides of curved walls stay locked; ordered, so a longer lock compares greater.
/// </summary>
public enum LockStableSide
{
    Off,
    UntilLateUpdate,
    UntilEndOfOperation
}
