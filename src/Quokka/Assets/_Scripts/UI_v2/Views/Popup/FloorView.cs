/*
 * Holds one floor row's UI objects together with the Storey it represents. Its methods switch
 * between showing the name and an edit field, show or hide delete, and switch between the drag
 * icon with its border and the plain outline.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class FloorView
{
	/// <summary>
	/// Assigned by FloorBrowseView.CreateFloorView, which also fills mainText and the buttons.
	/// </summary>
	internal GameObject gameobject;
	internal GameObject dragIcon;
	internal GameObject border;
	internal GameObject outline;
	
	internal Text mainText;

	[SerializeField] internal InputField inputText;
	[SerializeField] internal APEXButton deleteButton;
	[SerializeField] internal APEXButton editButton;
	[SerializeField] internal APEXButton doneButton;

	public FloorViewObj floorViewObj;
	public Storey storey;

	public void SetText(string name)
	{
		mainText.text = name;
		if (inputText != null)
		{
			inputText.text = name;
		}
	}

	public void ShowEditField(bool show)
	{
		if (inputText == null)
		{
			Debug.Log("Show: " + show);
		}

		
		inputText.gameObject.SetActive(show);
		// The name's parent object is hidden while editing, so the input field takes its place.
		mainText.transform.parent.gameObject.SetActive(!show);
		editButton.gameObject.SetActive(!show);

		var APEXInput = inputText.gameObject.GetComponent<APEXInputField>();
		
		if (show)
		{
			APEXInput.Select();			
		}
		else
		{
			// Deactivates the field only when it is active and enabled.
			if (APEXInput.isActiveAndEnabled)
			{
				APEXInput.DeactivateInputField();
			}
		}
	}
	
	public void ShowDelete(bool show)
	{
		deleteButton.gameObject.SetActive(show);
	}

	public void ShowIcon(bool show)
	{
		dragIcon.SetActive(show);
		border.SetActive(show);
		// The outline is always in the opposite state to the drag icon and border.
		outline.SetActive(!show);
	}
}
