using System;
using UnityEngine;
using UnityEngine.UI;

namespace AccordionUI
{
	// One section of an accordion: a header button that opens or closes it, and a body that holds its content at the
	// height its SectionViewData gives.
	public class AccordionViewSection : MonoBehaviour
	{
		[SerializeField]
		private Button header;
		[SerializeField]
		private RectTransform bodyContentArea;
		[SerializeField]
		private Text headerText;

		public Action onOpenStart;

		public SectionViewData data { get; private set; }
		internal bool isOpen { get; private set; }
		internal float maxHeight = float.MaxValue;

		private AccordionViewModel _owner;
		private LayoutElement _bodyLayout;

		public Button Header
		{
			get { return header ?? (header = transform.FindObject<Button>("Header")); }
		}

		public RectTransform BodyContentArea
		{
			get { return bodyContentArea ?? (bodyContentArea = transform.FindObject<RectTransform>("Body")); }
		}

		public static void IsHeaderClickable(AccordionViewSection section, bool flag)
		{
			if (section != null && section.Header != null)
				section.Header.interactable = flag;
		}

		// A section made in code: a header button with its title, and a body below it.
		internal static GameObject CreateTemplate()
		{
			GameObject go = new GameObject("AccordionViewSection");
			go.SetActive(false);
			go.AddComponent<RectTransform>();
			VerticalLayoutGroup layout = go.AddComponent<VerticalLayoutGroup>();
			layout.childControlWidth = true;
			layout.childControlHeight = true;
			layout.childForceExpandHeight = false;

			GameObject headerGO = new GameObject("Header");
			headerGO.AddComponent<RectTransform>().SetParent(go.transform);
			headerGO.AddComponent<LayoutElement>().preferredHeight = 40f;
			headerGO.AddComponent<Image>();
			GameObject titleGO = new GameObject("Title");
			titleGO.AddComponent<RectTransform>().SetParent(headerGO.transform);
			titleGO.AddComponent<Text>();
			headerGO.AddComponent<Button>();

			GameObject bodyGO = new GameObject("Body");
			bodyGO.AddComponent<RectTransform>().SetParent(go.transform);
			bodyGO.AddComponent<LayoutElement>();
			bodyGO.AddComponent<RectMask2D>();

			go.AddComponent<AccordionViewSection>();
			return go;
		}

		internal void Setup(AccordionViewModel owner, SectionViewData sectionData)
		{
			_owner = owner;
			data = sectionData;
			onOpenStart = null;
			maxHeight = float.MaxValue;
			if (headerText == null && Header != null)
				headerText = Header.GetComponentInChildren<Text>(true);
			if (headerText != null)
			{
				headerText.text = sectionData.headerText;
				ApplyTextTheme.ApplyH3(headerText);
			}
			Header.onClick.RemoveAllListeners();
			Header.onClick.AddListener(() => _owner.OnHeaderClicked(this));
			Header.interactable = true;
			Close();
		}

		internal void Open()
		{
			if (onOpenStart != null)
				onOpenStart();
			isOpen = true;
			BodyContentArea.gameObject.SetActive(true);
			bodyLayout.preferredHeight = Mathf.Min(data != null ? data.height : 0f, maxHeight);
		}

		// Collapsed, not switched off: the body's mask hides its content, which stays there for its owner
		// (SelectRoomTypeDelegatesHandler.OnRoomTypeOpen listens to the buttons of every section).
		internal void Close()
		{
			isOpen = false;
			bodyLayout.preferredHeight = 0f;
		}

		private LayoutElement bodyLayout
		{
			get { return _bodyLayout ?? (_bodyLayout = UIHelper.AddOrGet<LayoutElement>(BodyContentArea.gameObject)); }
		}
	}
}
