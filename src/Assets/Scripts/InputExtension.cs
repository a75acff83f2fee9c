/*
 * Gates keyboard shortcuts, checked on each AreKeycodesAllowed call: a focused UI input field
 * blocks them first, then the registered objects are polled in order. The static list keeps its
 * entries until RemoveKeycodeInterface is called.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Keyboard focus: the keyboard shortcuts are allowed only while no input field is being typed into and every
// registered IAllowKeycode allows them.
public static class InputExtension
{
	static readonly List<IAllowKeycode> keycodeInterfaces = new List<IAllowKeycode>();

	public static bool AreKeycodesAllowed()
	{
		// EventSystem.current may be null, so each step null-checks; both the legacy InputField
		// and the TextMeshPro field count.
		GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
		InputField field = selected != null ? selected.GetComponent<InputField>() : null;
		TMP_InputField tmpField = selected != null ? selected.GetComponent<TMP_InputField>() : null;
		if ((field != null && field.isFocused) || (tmpField != null && tmpField.isFocused))
			return false;
		for (int i = 0; i < keycodeInterfaces.Count; i++)
		{
			// Null entries are skipped, and the first registrant that refuses ends the check.
			if (keycodeInterfaces[i] != null && !keycodeInterfaces[i].IsKeyCodeAllowed())
				return false;
		}
		return true;
	}

	public static void AddKeycodeInterface(IAllowKeycode keycodeInterface)
	{
		// Duplicates are ignored, so a repeated add needs only one remove.
		if (!keycodeInterfaces.Contains(keycodeInterface))
			keycodeInterfaces.Add(keycodeInterface);
	}

	public static void RemoveKeycodeInterface(IAllowKeycode keycodeInterface)
	{
		keycodeInterfaces.Remove(keycodeInterface);
	}
}
