using System.Collections.Generic;

// Keyboard focus: the keyboard shortcuts are allowed only while every registered IAllowKeycode allows them.
public static class InputExtension
{
	static readonly List<IAllowKeycode> keycodeInterfaces = new List<IAllowKeycode>();

	public static bool AreKeycodesAllowed()
	{
		for (int i = 0; i < keycodeInterfaces.Count; i++)
		{
			if (keycodeInterfaces[i] != null && !keycodeInterfaces[i].IsKeyCodeAllowed())
				return false;
		}
		return true;
	}

	public static void AddKeycodeInterface(IAllowKeycode keycodeInterface)
	{
		if (!keycodeInterfaces.Contains(keycodeInterface))
			keycodeInterfaces.Add(keycodeInterface);
	}

	public static void RemoveKeycodeInterface(IAllowKeycode keycodeInterface)
	{
		keycodeInterfaces.Remove(keycodeInterface);
	}
}
