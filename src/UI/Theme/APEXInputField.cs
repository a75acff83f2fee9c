/*
 * Wraps an EInputField on the same object: Awake finds or adds the field and hooks OnValueChanged,
 * which strips disallowed characters from just the edited span and then feeds the text to an
 * optional EditValueProtocol. Where a touch keyboard is supported, ActivateInputField opens one,
 * and Update copies its text into the field each frame and fires onEndEdit when it closes. Update
 * also runs the registered per-frame listeners. lastText is shared by
 * ReApplyVirtualKeyboardDelegates, ActivateInputField and OnValueChanged as the baseline the next
 * edit is compared with. The keyboard type from SetToNumberPad* is read only when a keyboard
 * opens, so it must be set before activation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// Themed wrapper of an input field (an EInputField on the same object): character validation, per-frame update
// listeners, an optional value protocol, and the touch keyboard on mobile.
public class APEXInputField : MonoBehaviour
{
	enum Validation { None, Numbers, AlphaNumerics }

	public EInputField inputField;
	public EditValueProtocol protocol;

	readonly List<UnityAction> updateListeners = new List<UnityAction>();
	Validation validation = Validation.None;
	TouchScreenKeyboardType keyboardType = TouchScreenKeyboardType.Default;
	TouchScreenKeyboard keyboard;
	/// <summary>
	/// Baseline for the prefix/suffix diff in OnValueChanged; reset on activation so text already
	/// in the field is never treated as typed.
	/// </summary>
	string lastText = string.Empty;

	void Awake()
	{
		if (inputField == null)
		{
			inputField = GetComponent<EInputField>();
			if (inputField == null)
				inputField = gameObject.AddComponent<EInputField>();
		}
		ReApplyVirtualKeyboardDelegates();
	}

	void Update()
	{
		if (keyboard != null)
		{
			// While the keyboard is open its text wins and is copied into the field every frame.
			if (keyboard.text != inputField.text)
				inputField.text = keyboard.text;
			if (!keyboard.active)
			{
				// Cleared before onEndEdit so a listener that calls ActivateInputField can open a
				// fresh keyboard, since that method opens one only when this is null.
				keyboard = null;
				inputField.onEndEdit.Invoke(inputField.text);
			}
		}
		// Iterates a copy, so a listener may add or remove listeners during the call without
		// breaking the loop.
		foreach (UnityAction listener in updateListeners.ToArray())
			listener();
	}

	/// <summary>
	/// Duplicates are kept: a delegate added twice runs twice per frame, and each Remove takes away
	/// one occurrence.
	/// </summary>
	public void AddOnUpdateListener(UnityAction listener) { updateListeners.Add(listener); }

	public void RemoveOnUpdateListener(UnityAction listener) { updateListeners.Remove(listener); }

	public void AllowNumbersOnly() { validation = Validation.Numbers; }

	public void AllowAlphaNumericsOnly() { validation = Validation.AlphaNumerics; }

	public void ResetCharacterValidation() { validation = Validation.None; }

	public void SetToNumberPadCustom()
	{
		keyboardType = TouchScreenKeyboardType.NumberPad;
		AllowNumbersOnly();
	}

	// Numbers with a decimal point: the decimal pad.
	public void SetToNumberPadDecimal()
	{
		keyboardType = TouchScreenKeyboardType.DecimalPad;
		AllowNumbersOnly();
	}

	public void AddEditValueProtocol(string unit)
	{
		protocol = new EditValueProtocol(unit);
		// Primes finalValue from the current text so it is valid before the first edit; any
		// previous protocol is replaced.
		protocol.Update(inputField.text);
	}

	// Callers clear the field's listeners; this puts back the ones the wrapper needs.
	public void ReApplyVirtualKeyboardDelegates()
	{
		// Removing first keeps repeated calls from registering OnValueChanged more than once.
		inputField.onValueChanged.RemoveListener(OnValueChanged);
		inputField.onValueChanged.AddListener(OnValueChanged);
		lastText = inputField.text;
	}

	public void Select()
	{
		inputField.Select();
		ActivateInputField();
	}

	public void ActivateInputField()
	{
		inputField.ActivateInputField();
		lastText = inputField.text;
		if (TouchScreenKeyboard.isSupported && keyboard == null)
			keyboard = TouchScreenKeyboard.Open(inputField.text, keyboardType);
	}

	public void DeactivateInputField()
	{
		inputField.DeactivateInputField();
		if (keyboard != null)
		{
			keyboard.active = false;
			// Dropping the reference stops Update from copying text or firing onEndEdit for this
			// close.
			keyboard = null;
		}
	}

	// Only the characters just typed are checked, so text that the code put in stays.
	void OnValueChanged(string text)
	{
		text = text ?? string.Empty;
		if (validation != Validation.None && text != lastText)
		{
			int start = 0;
			// start becomes the length of the common prefix of the new and previous text.
			while (start < text.Length && start < lastText.Length && text[start] == lastText[start])
				start++;
			int end = 0;
			// end is the common suffix, bounded so it never overlaps the prefix. Example with
			// Numbers: "12" becomes "1a2", start 1, end 1, typed "a", nothing kept, so the field
			// is reset to "12". A deletion gives an empty typed span and changes nothing.
			while (end < text.Length - start && end < lastText.Length - start && text[text.Length - 1 - end] == lastText[lastText.Length - 1 - end])
				end++;
			string typed = text.Substring(start, text.Length - start - end);
			string kept = string.Empty;
			foreach (char c in typed)
			{
				if (IsAllowed(c))
					kept += c;
			}
			if (kept != typed)
			{
				text = text.Substring(0, start) + kept + text.Substring(text.Length - end);
				// Sets the filtered text without firing onValueChanged again, so this method does
				// not re-enter.
				inputField.SetTextWithoutNotify(text);
			}
		}
		// Updated even without validation, so turning validation on later compares against the
		// current text.
		lastText = text;
		if (protocol != null)
			protocol.Update(text);
	}

	bool IsAllowed(char c)
	{
		if (validation == Validation.Numbers)
			return char.IsDigit(c) || c == '.' || c == ',' || c == '-';
		if (validation == Validation.AlphaNumerics)
			return char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-';
		return true;
	}

	// An input field built in code with the theme applied: background, text and placeholder.
	public static APEXInputField CreateThemedInstance()
	{
		GameObject go = new GameObject("APEXInputField", typeof(RectTransform));
		Image background = go.AddComponent<Image>();

		GameObject textGO = new GameObject("Text", typeof(RectTransform));
		textGO.transform.SetParent(go.transform, false);
		Text text = textGO.AddComponent<Text>();
		ApplyTextTheme.ApplyB1(text);
		text.color = UITheme.text_color.color;

		GameObject placeholderGO = new GameObject("Placeholder", typeof(RectTransform));
		placeholderGO.transform.SetParent(go.transform, false);
		Text placeholder = placeholderGO.AddComponent<Text>();
		ApplyTextTheme.ApplyB1(placeholder);
		placeholder.color = UITheme.field_text_disabled.color;

		EInputField field = go.AddComponent<EInputField>();
		field.targetGraphic = background;
		field.textComponent = text;
		field.placeholder = placeholder;
		ApplyButtonTheme.ApplyInputFieldColor(field);

		// On an active object Awake runs inside AddComponent, so it finds the field by
		// GetComponent and hooks OnValueChanged; the assignment below sets that same field.
		APEXInputField apex = go.AddComponent<APEXInputField>();
		apex.inputField = field;
		return apex;
	}
}
