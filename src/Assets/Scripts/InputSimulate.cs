using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Key presses made by the app itself (the on-screen keyboard's special keys): a key pressed during one frame
/// reads as GetKeyDown for the whole next frame, as a real key would.
/// </summary>
public class InputSimulate : MonoBehaviour
{
	static readonly HashSet<KeyCode> pending = new HashSet<KeyCode>();
	static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

	public static void PressKey(KeyCode key)
	{
		pending.Add(key);
	}

	public static bool GetKeyDown(KeyCode key)
	{
		return down.Contains(key);
	}

	void LateUpdate()
	{
		down.Clear();
		down.UnionWith(pending);
		pending.Clear();
	}
}
