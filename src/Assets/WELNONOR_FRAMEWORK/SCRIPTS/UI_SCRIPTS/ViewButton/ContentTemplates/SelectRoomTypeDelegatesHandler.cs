/*
 * Wires room-name buttons in a select view to a room label and keeps a most-recent list of room
 * names per user profile. OnRoomTypeOpen adds a click listener to each active button under the
 * handler's preference views. A click writes the chosen name into the label, hides the view,
 * renames the room and pushes the name onto the recent list. OnRoomTypeClose strips those
 * listeners again. The working list is a single static list, copied into a static dictionary keyed
 * by profile file name on save and copied back on load, so saving should precede a profile switch
 * and loading should follow it.
 */
using System.Collections.Generic;
using System.IO;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

using Walkthrough2D;
using Walkthrough2D.Sketch;

public class SelectRoomTypeDelegatesHandler {

	/// <summary>
	/// Open default roomtype (fill list if all selection is available)
	/// </summary>
	/// <param name="viewHandler">View handler instance</param>
	/// <param name="rl">Room label reference for naming all rooms </param>
	public static void OnRoomTypeOpen( SelectElementViewHandler viewHandler, RoomLabel rl )
	{
		viewHandler.SetMainObject(rl.labelGO);

		// All mode in other words
		foreach(RectTransform i in viewHandler.preferenceContentView)
		{
			// GetComponentsInChildren without includeInactive skips inactive objects, so the
			// hidden placeholder "Recent" grid built when the recent list is empty gets no
			// listener.
			Button[] bt = i.GetComponentsInChildren<Button>();
			for(int b = 0; b < bt.Length; b++)
			{
				Button btn = bt[b];
				// btn is declared inside the loop, so each delegate captures its own button rather
				// than the last one.
				btn.onClick.AddListener(delegate
					{
						// The name is read from the button's label when clicked;
						// CreateButtonSelection sets that label to the room name.
						string selectedName = btn.GetComponentInChildren<TextMeshProUGUI>().text;
						if(rl.editLabelInputField != null)
						{
							rl.editLabelInputField.inputField.text = selectedName;
						}

						SelectionMenuManager.Instance.HideViewHandler(viewHandler);
						rl.StopLabelEdit();


						(MainSystem.shared.w2dStructure as SketchStructure).ClearSelectedObjects();
						rl.room.SetRoomName(selectedName, true, true);
						// Only the static list changes here; the Recent section shows the new
						// entry the next time the contents are regenerated.
						AddRecentRoomTypeContent(selectedName);
					});
			}
		}
	}
	/// <summary>
	/// Lots of listeners are added so combining this with remove all listeners is better to handle
	/// </summary>
	/// <param name="viewHandler">View handler instance</param>
	public static void OnRoomTypeClose( SelectElementViewHandler viewHandler )
	{
		foreach (RectTransform go in viewHandler.preferenceContentView)
		{
			Button[] bt = go.GetComponentsInChildren<Button>();
			for(int b = 0; b < bt.Length; b++)
			{
				Button btn = bt[b];
				// RemoveAllListeners drops every AddListener listener on the button, not only the
				// ones added in OnRoomTypeOpen.
				btn.onClick.RemoveAllListeners();
			}
		}
	}

	/// <summary>
	/// With a stored entry for the profile, the working list becomes a copy of it. Otherwise the
	/// current list is cleared and an empty entry is registered. A null or empty profile name
	/// leaves everything unchanged.
	/// </summary>
	public static void LoadLocalRecentRoomName()
	{
		// The key is the preference file name without folder or extension, so "prefs/a.json" gives
		// "a".
		string profileName = Path.GetFileNameWithoutExtension( MainSystem.userPrefs.fileName );

		if (!string.IsNullOrEmpty(profileName))
		{
			if (HasProfileOnDictionary(profileName))
			{
				_recentRoomNameList = new List<string>(GetRecentRoomNameFromDictionary(profileName));
			}
			else
			{
				_recentRoomNameList.Clear();
				AddToRecentRoomNameDictionary(profileName, _recentRoomNameList);
			}
		}
	}

	public static void SaveLocalRecentRoomName()
	{
		string profileName = Path.GetFileNameWithoutExtension( MainSystem.userPrefs.fileName );

		if(!string.IsNullOrEmpty(profileName))
		{
			AddToRecentRoomNameDictionary(profileName, _recentRoomNameList);
		}
	}

	public static Dictionary<string, List<string>> recentRoomNameDictionary = new Dictionary<string, List<string>>();

	/// <summary>
	/// Stores a copy so later edits to the working list do not alter the saved entry; an existing
	/// key is removed first because Add throws on duplicates.
	/// </summary>
	public static void AddToRecentRoomNameDictionary(string key, List<string> roomNames)
	{
		List<string> roomNamesCopy = new List<string>(roomNames);
		if(!HasProfileOnDictionary(key))
		{
			recentRoomNameDictionary.Add(key, roomNamesCopy);
		}
		else
		{
			recentRoomNameDictionary.Remove(key);
			recentRoomNameDictionary.Add(key, roomNamesCopy);
		}
	}

	/// <summary>
	/// Throws KeyNotFoundException for an unknown key and returns the stored list itself, which is
	/// why LoadLocalRecentRoomName copies it.
	/// </summary>
	public static List<string> GetRecentRoomNameFromDictionary(string key)
	{
		return recentRoomNameDictionary[key];
	}

	private static bool HasProfileOnDictionary(string key)
	{
		return recentRoomNameDictionary.ContainsKey(key);
	}


	/// <summary>
	/// Cap on the recent list, enforced only in AddRecentRoomTypeContent.
	/// </summary>
	private const int MAX_RECENTNAME_COUNT = 10;
	private static List<string> _recentRoomNameList = new List<string>();

	public static List<string> recentRoomNameList
	{
		get{ return _recentRoomNameList;}
	}

	/// <summary>
	/// Replaces the working list with a copy of the array; a null array throws.
	/// </summary>
	public static void SetRecentRoomNameList( string[] roomNameArray )
	{
		_recentRoomNameList = new List<string>( roomNameArray );
	}

	/// <summary>
	/// Keeps the list in recency order with the newest name last. With ten names A..J, adding K
	/// drops A and appends K. Adding C moves C to the end, and the count stays ten. A list made
	/// longer than ten through SetRecentRoomNameList loses only one entry per new name.
	/// </summary>
	public static void AddRecentRoomTypeContent(string roomName)
	{
		if (_recentRoomNameList.Count >= MAX_RECENTNAME_COUNT && !_recentRoomNameList.Contains(roomName))
		{
			_recentRoomNameList.RemoveAt(0);
			_recentRoomNameList.Add(roomName);
		}
		else if (_recentRoomNameList.Contains(roomName))
		{
			int index = _recentRoomNameList.IndexOf( roomName );
			_recentRoomNameList.RemoveAt(index);
			_recentRoomNameList.Add(roomName);
		}
		else
		{
			_recentRoomNameList.Add(roomName);
		}
	}

	/// <summary>
	/// Clears the saved entries of every profile as well as the working list.
	/// </summary>
	public static void ClearRecentRoomNames()
	{
		recentRoomNameDictionary.Clear();
		_recentRoomNameList.Clear();
	}

	/// <summary>
	/// Removes recent names that appear in no room type of the current preferences.
	/// </summary>
	public static void TrimRecentRoomNameListBaseOnProfileJSON()
	{
		UserPreference userPrefs = MainSystem.userPrefs;
		int length = _recentRoomNameList.Count;

		// Walks backward so RemoveAt does not shift entries still to be visited.
		for (int i = length - 1; i >= 0; --i)
		{
			bool isInProfile = false;
			string roomName = _recentRoomNameList[i];
			int index;
			for(int r = 0; r < userPrefs.roomTypes.Length; ++r)
			{
				//CHECK IF NAME EXIST IN CURRENT ROOMS
				foreach(string roomProfileNaem in userPrefs.roomTypes[r].roomNames)
				{
					if(roomProfileNaem.Equals(roomName))
					{
						isInProfile = true;
					}
				}
			}

			//CHECK IF THE ROOMNAME DOESNT EXIST JSON THEN REMOVE
			if(!isInProfile)
			{
				// IndexOf removes the first entry equal to the name.
				index = _recentRoomNameList.IndexOf( roomName );
				_recentRoomNameList.RemoveAt(index);
			}
		}
	}

}
