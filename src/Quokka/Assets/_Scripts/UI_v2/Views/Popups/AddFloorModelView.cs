/*
 * Popup for adding a floor, with a white "Add Floor" header and Cancel and Save footer buttons.
 * Save passes the embedded browser's targetFilename to OnSaveClicked, which the caller assigns.
 * Cancel only closes the current popup. The close button closes it and also invokes OnClose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class AddFloorModelView : MonoBehaviour
{
	public AddFloorBrowseView AddFloorBrowser => addFloorBroswerView;
	
	[SerializeField] private ButtonOptionView footerButtons;
	[SerializeField] private Image headerBG;
	[SerializeField] private Text headerText;
	[SerializeField] private APEXButton closeButton;

	[SerializeField] private AddFloorBrowseView addFloorBroswerView;
	
	public Action<string> OnSaveClicked;
	public Action OnClose;
	
	private ButtonOptionView.OptionData CreateCancel()
	{
		return new ButtonOptionView.OptionData()
		{
			label = "Cancel",
			onClick = () =>
			{
				QueuedPopupViews.CloseCurrent();
			}
		};
	}

	private ButtonOptionView.OptionData CreateSave()
	{
		return new ButtonOptionView.OptionData()
		{
			label = "Save",
			onClick = () =>
			{
				// Does nothing when no handler is assigned. The popup is not closed here.
				OnSaveClicked?.Invoke(AddFloorBrowser.targetFilename);
			}
		};
	}

	private void Start()
	{
		List<ButtonOptionView.OptionData> datas = new List<ButtonOptionView.OptionData>()
		{
			CreateCancel(),
			CreateSave()
		};

		footerButtons.AddOptions(datas);
		footerButtons.Show();

		foreach (ButtonOptionView.ButtonItemInstance buttonItemInstance in footerButtons.createdItems)
		{
			// Finds Cancel by its label text, so this string must match the label set in
			// CreateCancel.
			if (buttonItemInstance.text.text == "Cancel")
			{
				buttonItemInstance.button.BindSelectableWarning();
			}
			// Every footer button label is set to size 30.
			buttonItemInstance.text.fontSize = 30;
		}

		closeButton.onClick.AddListener(() =>
		{
			QueuedPopupViews.CloseCurrent();
			OnClose?.Invoke();
		});
		closeButton.BindSelectableColor();
		BindCloseIconColor(closeButton);
		
		closeButton.ForceStateUpdate(APEXSelectState.Normal);
			
		
		headerText.text = "Add Floor";
		headerText.ApplyH1();
		headerText.color = Color.white;

		headerBG.Bind_Get_MAIN_Background();
	}

	private static void BindCloseIconColor(APEXButton targetCloseButton)
	{
		ColorBlock colorBlk = targetCloseButton.colors;

		// The button's first child is taken as the icon graphic and given the button's colour
		// block.
		APEXButton.AttachIconContent(targetCloseButton, colorBlk, targetCloseButton.transform.GetChild(0).GetComponent<Graphic>());
	}
}
