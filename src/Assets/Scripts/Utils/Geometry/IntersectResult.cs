/// <summary>
/// Names of the IsectType results as LineXZ writes them.
/// </summary>
public static class IntersectResult
{
	public const IsectType False = IsectType.NO;
}
