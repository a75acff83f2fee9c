/*
 * Shows a note-editing popup loaded from Resources. The two static entry points differ only in
 * whether the title field is visible. Apply writes both fields back into the NoteInfo and passes
 * it to the callback once, then closes every queued popup.
 */
using UnityEngine;
using UnityEngine.UI;

public class EditCustomNote : MonoBehaviour 
{
	[SerializeField] private Text header;
	[SerializeField] private APEXButton apply;
	[SerializeField] private APEXInputField titleField;
	[SerializeField] private APEXInputField contentField;
	[SerializeField] private GameObject titleSection;
	[SerializeField] private ExpandPopup popup;
	public delegate void OnApply(NoteInfo info);
	private OnApply applyListener;
	private NoteInfo info;

	private void Awake() 
	{
		header.text = "Edit Note";
		apply.onClick.AddListener(ApplyButtonOnClick);
		popup.onFinishShow += Popup_onFinishShow;
	}

	private void ApplyButtonOnClick()
	{
		if (applyListener != null)
		{
			info.SetContent(contentField.inputField.text);
			info.SetTitle(titleField.inputField.text);
			applyListener(info);
			// Cleared after use, so a second click closes popups without calling the callback
			// again.
			applyListener = null;
		}
		// Runs even when no callback is set.
		QueuedPopupViews.CloseAll();
	}

	private void Popup_onFinishShow()
	{
		// Runs after the show animation ends, then focuses the content field and caps it at 500
		// characters.
		contentField.ActivateInputField();
		contentField.inputField.characterLimit = 500;
	}

	public static void ShowAsPanelEdit(OnApply onApply, NoteInfo info)
	{
		EditCustomNote editView = GameObject.Instantiate(Resources.Load<GameObject>("UI_v2/EditCustomNote")).GetComponent<EditCustomNote>();
		QueuedPopupViews.SetChild(editView.transform);
		editView.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;

		editView.titleSection.SetActive(true);
		editView.SetFields(info);
		editView.applyListener = onApply;

		// Closes the new popup first, then queues it, so it is shown through QueuedPopupViews.
		editView.popup.Close(false);
		QueuedPopupViews.ShowTarget(editView.popup);
	}

	public static void ShowAsSketchEdit(OnApply onApply, NoteInfo info)
	{
		EditCustomNote editView = GameObject.Instantiate(Resources.Load<GameObject>("UI_v2/EditCustomNote")).GetComponent<EditCustomNote>();
		QueuedPopupViews.SetChild(editView.transform);
		editView.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;

		editView.titleSection.SetActive(false);
		editView.SetFields(info);
		editView.applyListener = onApply;
		
		editView.popup.Close(false);
		QueuedPopupViews.ShowTarget(editView.popup);
	}

	private void SetFields(NoteInfo info)
	{
		this.info = info;
		titleField.inputField.text = info.title;
		contentField.inputField.text = info.content;
	}
}
