// Platforms that asset bundles are built for (CameraController.GetBundleFolderName).
public enum Platform
{
	Windows,
	WebGL,
	Android,
	iOS,
}
