// Logging of multiplayer events (CameraController.logMultiplayer).
public enum LogMultiplayer
{
	OFF,
	ON,
}
