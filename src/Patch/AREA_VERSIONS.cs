// Scene file versions (ApexFormat.version) of the area data: CanLoadVn tells if a file of that version holds version n.
public static class AREA_VERSIONS
{
	public const int V1 = 44;
	public const int V1_1 = 45;
	public const int V1_2 = 46;
	public const int V1_3 = 47;

	public static bool CanLoad(this int version, int requiredVersion)
	{
		return version >= requiredVersion;
	}

	public static bool CanLoadV1(int version) { return version.CanLoad(V1); }
	public static bool CanLoadV1_1(int version) { return version.CanLoad(V1_1); }
	public static bool CanLoadV1_2(int version) { return version.CanLoad(V1_2); }
	public static bool CanLoadV1_3(int version) { return version.CanLoad(V1_3); }
}
