/// <summary>
/// Result of Utils.IsectLineSegmentsXZ: whether two segments cross.
/// </summary>
public enum IsectType
{
	NO,
	YES
}
