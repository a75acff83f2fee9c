using System;

namespace AccordionUI
{
	// Data of one accordion section: its header text and its open height.
	[Serializable]
	public class SectionViewData
	{
		public string headerText { get; private set; }
		public float height { get; private set; }

		public SectionViewData() : this(string.Empty, 0f) { }

		public SectionViewData(string headerText, float height)
		{
			this.headerText = headerText;
			this.height = height;
		}

		public SectionViewData SetHeaderText(string headerText)
		{
			this.headerText = headerText;
			return this;
		}

		public SectionViewData SetHeight(float height)
		{
			this.height = height;
			return this;
		}
	}
}
