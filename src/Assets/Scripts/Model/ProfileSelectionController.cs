/*
 * Shows a profile selection popup and continues once a profile is settled. ShowProfileSelection
 * stores the continuation callback, shows the popup behind a loading indicator and requests the
 * profile list. OnFinishReadingList then proceeds immediately for zero or one profiles, or fills
 * the list and waits for Apply. Because _onContinuue is set only on the popup path,
 * OnFinishReadingList must follow such a ShowProfileSelection call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


public class ProfileSelectionController : MonoBehaviour {
	private ProfileSelectionView _view;
	private Action _onContinuue;
	private LoadingCircleHandler loadingCircleHandler;

	/// <summary>
	/// Lazily resolves the view by reusing one already in the scene, or by instantiating the
	/// prefab, parenting it under the queued popups and centring it.
	/// </summary>
	public ProfileSelectionView view {
		get {
			if (_view == null) {
				if ((_view = FindObjectOfType<ProfileSelectionView>()) == null) {
					GameObject prefab = Resources.Load<GameObject>("UI/Popups/ProfileSelectionPopup");
					_view = Instantiate(prefab).GetComponent<ProfileSelectionView>();
					QueuedPopupViews.SetChild(_view.transform);
					_view.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
				}
			}
			return _view;
		}
	}

	PopupView popup { get { return view.popup; } }

	/// <summary>
	/// onFinished, the stored continuation, is handed to SetUserPreference rather than invoked
	/// here.
	/// </summary>
	void OnApplyClicked(Action onFinished)
	{
		SaveRecentNoteAndRoomNames();
		LoadingUtility.ShowIndeterminate();
		MainSystem.userPrefs.SetUserPreference(view.GetCurrentSelectedProfile(), onFinished);
	}

	public void ShowProfileSelection(Action onContinue)
	{
		// Outside startup login the popup appears only in portal mode; otherwise the callback runs
		// at once and is not stored.
		if (MainSystem.isStartupLogin == false)
		{
			PortalHandler portal = PortalHandler.instance;
			if (!(portal != null && portal.IsPortal))
			{
				onContinue.Invoke();
				return;
			}
		}
		
		LoadingUtility.ShowIndeterminate();
		LoadingUtility.SetSortOrder(2);
		view.ShowPopUp();
		view.ClearProfileSelection();
		_onContinuue = onContinue;
		MainSystem.userPrefs.GetListOfProfiles(null);
	}
	public void OnFinishReadingList(Dictionary<string, string> profiles)
	{
		Debug.Log("OnFinishReadingList");
		// With no profiles the continuation runs without applying any preference.
		if (profiles.Count == 0)
		{

			SaveRecentNoteAndRoomNames();
			Debug.Log("Show SketchPreference.json");
			QueuedPopupViews.CloseAll();
			_onContinuue.Invoke();

		}
		else if (profiles.Count == 1)
		{
			SaveRecentNoteAndRoomNames();
			Debug.Log("Show Default profile");
			// A single profile is applied automatically using its dictionary value.
			MainSystem.userPrefs.SetUserPreference(
				profiles.First().Value, null
			);
			QueuedPopupViews.CloseAll();
			_onContinuue.Invoke();
		}
		else {
			// Clearing first keeps exactly one Apply handler when the list is reloaded.
			view.ClearApplyListener();
			view.AddApplyListener(() => OnApplyClicked(_onContinuue));
			view.PopulateProfileList(profiles);
			LoadingUtility.Hide();
		}
	}

	private void SaveRecentNoteAndRoomNames()
	{
		SelectRoomTypeDelegatesHandler.SaveLocalRecentRoomName();
		MainSystem.sceneNotes.SaveLocalRecentNote();
		MainSystem.userDataPrefs.SaveSettingsAttributeDataToDictionary();
	}
}
