/// <summary>
/// Result of testing a line against a wall side: clear, blocked, or clear once stretched or shortened to the side.
/// </summary>
public enum LineOfSight
{
	Clear,
	Blocked,
	Stretched,
	Shortened
}
