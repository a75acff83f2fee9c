using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Search bar of the scene browser: the search button opens the input holder, whose text is the search pattern.
/// onTextChanged is raised with each change of the pattern.
/// </summary>
public class SearchBarView : MonoBehaviour
{
	[SerializeField] private InputField inputField;
	[SerializeField] private GameObject inputHolder;
	[SerializeField] private Button searchButton;

	public event Action<string> onTextChanged;

	public string SearchPattern { get; private set; } = string.Empty;

	void Awake()
	{
		inputField.onValueChanged.AddListener(OnValueChanged);
		if (searchButton != null)
		{
			searchButton.onClick.AddListener(OpenInputHolder);
		}
	}

	void OpenInputHolder()
	{
		if (inputHolder != null)
		{
			inputHolder.SetActive(true);
		}
		inputField.ActivateInputField();
	}

	void OnValueChanged(string text)
	{
		SearchPattern = text ?? string.Empty;
		onTextChanged?.Invoke(SearchPattern);
	}

	/// <summary>
	/// Take the pattern from the input field again (e.g. when the browser opens)
	/// </summary>
	public void UpdateSearchPattern()
	{
		SearchPattern = inputField.text ?? string.Empty;
	}

	/// <summary>
	/// Close the input holder; with clear, the pattern is emptied too
	/// </summary>
	public void CloseInputHolder(bool clear)
	{
		if (clear)
		{
			inputField.SetTextWithoutNotify(string.Empty);
			SearchPattern = string.Empty;
		}
		inputField.DeactivateInputField();
		if (inputHolder != null)
		{
			inputHolder.SetActive(false);
		}
	}
}
