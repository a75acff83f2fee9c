// Build version of the app and the scene file versions (ApexFormat.version) at which data was added.
public static class AppVersion
{
	public const string asString = "6.14";

	public const int NOTES_STOREY_CUSTOM = 37;   // storey notes with custom settings
	public const int NOTES_IN_ROOM = 38;         // notes attached to rooms
	public const int ROOM_SCALE_RETAIN = 43;     // rooms keep the user's resizing
}
