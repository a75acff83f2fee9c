/*
 * Lays out one AccordionViewSection per SectionViewData under a content area with a layout group,
 * taking the sections from an AccordionSectionAllocator built on a section template.
 * ClearSections, and so GenerateSections, and SetExpandProtocol run Initialize with pooling on if
 * it hasn't run. GenerateSections clears the previous sections and rebuilds from the data last
 * given to SetSectionData, and header clicks come back through OnHeaderClicked, where the current
 * SectionViewMode's allowSectionClose and autoClose decide what opens and closes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AccordionUI
{
	// An accordion: makes one AccordionViewSection for each SectionViewData under its content area and opens or closes
	// them as the view mode says (several open at once, radio, or radio that can't be closed by its header).
	public class AccordionViewModel : MonoBehaviour
	{
		[SerializeField]
		private GameObject sectionTemplate;
		[SerializeField]
		private RectTransform contentArea;

		private AccordionSectionAllocator _allocator;
		private SectionViewMode _viewMode = SectionViewMode.multipleToggle;
		private List<SectionViewData> _sectionData = new List<SectionViewData>();
		private List<AccordionViewSection> _sections = new List<AccordionViewSection>();

		public void Initialize(bool isPooled)
		{
			// Without a content area, the accordion's own RectTransform holds the sections.
			if (contentArea == null)
				contentArea = UIHelper.AddOrGet<RectTransform>(gameObject);
			if (sectionTemplate == null)
			{
				sectionTemplate = AccordionViewSection.CreateTemplate();
				sectionTemplate.transform.SetParent(transform, false);
			}
			// Added only when no layout group exists; children get their widths and heights from
			// the layout, sized to their preferred height instead of stretched to fill.
			if (contentArea.GetComponent<LayoutGroup>() == null)
			{
				VerticalLayoutGroup layout = contentArea.gameObject.AddComponent<VerticalLayoutGroup>();
				layout.childControlWidth = true;
				layout.childControlHeight = true;
				layout.childForceExpandHeight = false;
			}
			_allocator = new AccordionSectionAllocator(isPooled, sectionTemplate);
		}

		public void SetViewMode(SectionViewMode viewMode)
		{
			_viewMode = viewMode;
		}

		public void SetExpandProtocol(ExpandProtocol protocol)
		{
			if (_allocator == null)
				Initialize(true);
			// Only the y pivot changes: when the content area's height changes, the edge at the
			// pivot stays put, so 1 keeps the top fixed and 0 the bottom.
			contentArea.pivot = new Vector2(contentArea.pivot.x, protocol.yPivot);
		}

		public void SetSectionData(IEnumerable<SectionViewData> sectionData)
		{
			// Copied, so later changes to the caller's collection don't change what
			// GenerateSections builds.
			_sectionData = new List<SectionViewData>(sectionData);
		}

		public AccordionViewSection[] GenerateSections()
		{
			ClearSections();
			foreach (SectionViewData data in _sectionData)
			{
				AccordionViewSection section = _allocator.Create();
				section.transform.SetParent(contentArea, false);
				section.transform.SetAsLastSibling();		// a pooled section comes back where it was
				section.transform.localScale = Vector3.one;
				section.Setup(this, data);
				_sections.Add(section);
			}
			return _sections.ToArray();
		}

		public void ClearSections()
		{
			if (_allocator == null)
				Initialize(true);
			foreach (AccordionViewSection section in _sections)
				section.Close();
			_sections.Clear();
			_allocator.DestroyAll();
		}

		public void CloseAllSections()
		{
			foreach (AccordionViewSection section in _sections)
				section.Close();
		}

		// Radio mode that the headers can't close; opens the section at index.
		public void SetViewModeSafeRadio(int index, bool instant = false)
		{
			SetViewMode(SectionViewMode.safeRadioToggle);
			// An out-of-range index only switches the mode.
			if (index >= 0 && index < _sections.Count)
				OpenSection(_sections[index]);
		}

		internal void OnHeaderClicked(AccordionViewSection section)
		{
			if (section.isOpen)
			{
				// A click on an open section closes it only if the mode allows; otherwise nothing
				// happens and the section stays open.
				if (_viewMode.allowSectionClose)
					section.Close();
				return;
			}
			OpenSection(section);
		}

		private void OpenSection(AccordionViewSection section)
		{
			// With autoClose, every other open section closes first, so at most one stays open.
			if (_viewMode.autoClose)
			{
				foreach (AccordionViewSection other in _sections)
					if (other != section && other.isOpen)
						other.Close();
			}
			section.Open();
		}
	}
}
