/*
 * Lays out one cloned button per queued option under this object, using a hidden template. Options
 * accumulate through AddOptions until ClearOptions is called. Show validates the template lazily
 * on its first successful call, then clones it for each queued option, fills in the label and
 * sprite, and routes each click to that option's onClick. Clones are tracked in items and removed
 * only by RemoveShownItems, so calling Show again without it adds a second set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ButtonOptionView : MonoBehaviour
{
	[Serializable]
	public class OptionData
	{
		public string label;
		public Sprite icon;
		public Action onClick;

		public OptionData()
		{
			
		}

		public OptionData(string label)
		{
			this.label = label;
		}

		public OptionData(Sprite icon)
		{
			this.icon = icon;
		}
	}

	/// <summary>
	/// Added to the template's button during setup, so every clone carries it and Show can reach
	/// the button through GetComponentInChildren.
	/// </summary>
	public class ButtonItemInstance : MonoBehaviour
	{
		[SerializeField] internal APEXButton m_button;

		internal OptionData optionData;

		public Text text
		{
			get => m_button.textContent;
		}

		public Graphic image
		{
			get => m_button.iconContent;
		}

		public APEXButton button
		{
			get => m_button;
		}
	}

	public IEnumerable<ButtonItemInstance> createdItems => items;

	[SerializeField] private GameObject template;
	[SerializeField] private Text itemLabel;
	[SerializeField] private Image itemIcon;

	private List<OptionData> options = new List<OptionData>();
	private List<ButtonItemInstance> items = new List<ButtonItemInstance>();
	private bool isValidTemplate;

	/// <summary>
	/// Only the first APEXButton found under the template is checked. Any failure logs an error,
	/// hides the template and leaves isValidTemplate false, so the next Show tries again.
	/// </summary>
	private void SetupTemplate()
	{
		if (!template)
		{
			Debug.LogError("The ButtonOptionView template is not assigned. The template needs to be assigned and must have a child GameObject with a Button component serving as the item.", this);
			return;
		}
		isValidTemplate = true;
		// The template must be active here, because GetComponentInChildren without includeInactive
		// skips inactive objects.
		template.SetActive(true);

		APEXButton buttonTemplate = template.GetComponentInChildren<APEXButton>();

		buttonTemplate.BindSelectableColor();
		buttonTemplate.RemoveNavigationMode();
		
		ButtonItemInstance buttonItemInstance;

		if (!(buttonTemplate.transform.parent is RectTransform))
		{
			isValidTemplate = false;
			Debug.LogError("The ButtonOptionView template is not valid. The child GameObject with a Button component (the item) must have a RectTransform on its parent.", template);
		}
		else if (itemLabel != null && !itemLabel.transform.IsChildOf(buttonTemplate.transform))
		{
			isValidTemplate = false;
			Debug.LogError("The ButtonOptionView template is not valid. The Item Text must be on the item GameObject or children of it.", template);
		}
		else if (itemIcon != null && !itemIcon.transform.IsChildOf(buttonTemplate.transform))
		{
			isValidTemplate = false;
			Debug.LogError("The ButtonOptionView template is not valid. The Item Image must be on the item GameObject or children of it.", template);
		}

		if (!isValidTemplate)
		{
			template.SetActive(false);
			return;
		}

		// The component goes on the template rather than on each clone, so Instantiate copies it.
		buttonItemInstance = buttonTemplate.gameObject.AddComponent<ButtonItemInstance>();
		buttonItemInstance.m_button = buttonTemplate;
		
		template.SetActive(false);
		isValidTemplate = true;
	}

	public void AddOptions(IEnumerable<OptionData> options)
	{
		this.options.AddRange(options);
	}

	public void Show()
	{
		if (!isValidTemplate)
		{
			SetupTemplate();
			if (!isValidTemplate)
			{
				return;
			}
		}
		
		Transform parent = transform;

		bool hasText = itemLabel != null;
		bool hasImage = itemIcon != null;
		
		foreach (OptionData option in options)
		{
			GameObject instanceGO = GameObject.Instantiate(template);
			instanceGO.SetActive(true);
			// SetParent keeps the world transform by default, so the scale is reset afterwards.
			instanceGO.transform.SetParent(parent);
			instanceGO.transform.localScale = Vector3.one;

			ButtonItemInstance itemInstance = instanceGO.GetComponentInChildren<ButtonItemInstance>();

			// itemLabel and itemIcon only decide whether these writes happen. The values go into
			// the button's own textContent and iconContent.
			if (hasText && itemInstance.text)
			{
				itemInstance.text.text = option.label;
			}
			if (hasImage && itemInstance.image)
			{
				if (itemInstance.image is Image instanceIcon) instanceIcon.sprite = option.icon;
			}

			// The lambda captures this iteration's option, so each clone invokes its own onClick.
			itemInstance.button.onClick.AddListener(()=>
			{
				option.onClick.Invoke();
			});

			items.Add(itemInstance);
		}
	}

	public void ClearOptions()
	{
		options.Clear();
	}

	/// <summary>
	/// Options stay queued, so calling Show after this rebuilds the same buttons.
	/// </summary>
	public void RemoveShownItems()
	{
		foreach (ButtonItemInstance item in items)
		{
			Destroy(item.gameObject);
		}
		items.Clear();
	}
}
