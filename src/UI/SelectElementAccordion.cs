using UnityEngine;
using AccordionUI;

// The accordion of the selection menu window: its sections hold the contents of the shown view handler.
public class SelectElementAccordion : MonoBehaviour
{
	private const float MAX_SECTION_HEIGHT = 300f;

	private AccordionViewModel _accordion;

	public AccordionViewModel accordion
	{
		get
		{
			if (_accordion == null)
			{
				_accordion = GetComponentInChildren<AccordionViewModel>(true);
				if (_accordion == null)
					_accordion = gameObject.AddComponent<AccordionViewModel>();
				_accordion.Initialize(true);
				_accordion.SetViewMode(SectionViewMode.radioToggle);
			}
			return _accordion;
		}
	}

	// Puts a view handler's content into its section; with limitHeight the section opens no higher than MAX_SECTION_HEIGHT.
	public void AddContent(RectTransform content, SectionViewData data, AccordionViewSection section, bool limitHeight)
	{
		RectTransform body = section.BodyContentArea;
		content.SetParent(body, false);
		content.localScale = Vector3.one;
		content.anchorMin = Vector2.zero;
		content.anchorMax = Vector2.one;
		content.offsetMin = Vector2.zero;
		content.offsetMax = Vector2.zero;
		section.maxHeight = limitHeight ? MAX_SECTION_HEIGHT : float.MaxValue;
	}
}
