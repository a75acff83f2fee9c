// Something (e.g. a focused edit field) that may block the keyboard shortcuts; registered with InputExtension.
public interface IAllowKeycode
{
	bool IsKeyCodeAllowed();
}
