using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The app's on-screen keyboard (a panel of buttons "Key N"): types into the focused input field.
/// Special keys: 8 backspace, 9 tab, 10/13 enter (simulated through InputSimulate); any other code is typed as its character.
/// </summary>
public class OnScreenKeyboard : MonoBehaviour
{
	const string KEY_53 = "Key 53";

	public bool isActive { get; private set; }
	public InputField focus { get; private set; }

	void Update()
	{
		EventSystem events = EventSystem.current;
		GameObject selected = events != null ? events.currentSelectedGameObject : null;
		InputField field = selected != null ? selected.GetComponent<InputField>() : null;
		if (field != null && field.isFocused)
			focus = field;
		else if (focus != null && !focus.isFocused)
			focus = null;
	}

	public void Show(bool show)
	{
		isActive = show;
		transform.localScale = show ? Vector3.one : Vector3.zero;	// hidden, not inactive: label editors relabel its keys while it is hidden
		if (!show)
			focus = null;
	}

	public GameObject GetSpecialKeyGO(string keyName)
	{
		Transform key = transform.FindObject<Transform>(keyName);
		return key != null ? key.gameObject : null;
	}

	/// Key 53 gives enter again (label editors set it to something else while they edit)
	public void SetDefaultKey53Listener()
	{
		GameObject key = GetSpecialKeyGO(KEY_53);
		Button button = key != null ? key.GetComponent<Button>() : null;
		if (button == null)
			return;
		button.onClick.RemoveAllListeners();
		button.onClick.AddListener(() => WriteSpecialKey(10));
	}

	public void WriteSpecialKey(int code)
	{
		switch (code)
		{
			case 8:
				if (focus != null && focus.text.Length > 0)
					focus.text = focus.text.Substring(0, focus.text.Length - 1);
				break;
			case 9:
				InputSimulate.PressKey(KeyCode.Tab);
				break;
			case 10:
			case 13:
				InputSimulate.PressKey(KeyCode.Return);
				if (focus != null)
					focus.onEndEdit.Invoke(focus.text);
				break;
			default:
				if (focus != null)
					focus.text += (char)code;
				break;
		}
	}
}
