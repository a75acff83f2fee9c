namespace AccordionUI {
	/// <summary>
	/// This manages how Sections Work together
	/// </summary>
	public sealed class SectionViewMode {
		/// <summary>
		/// Decides whether one section can be expand without closing another.
		/// </summary>
		public bool allowSectionClose {get; private set; }

		/// <summary>
		/// When true, other sections will automatically try to close when one section is expanded
		/// but does not really do anything about the states... It's just the UI
		/// </summary>
		public bool autoClose {get; private set; }

		SectionViewMode(bool alwaysActive, bool autoClose) {
			this.allowSectionClose = alwaysActive;
			this.autoClose = autoClose;
		}

		/// <summary>
		/// Whenever has any other sections expanded, one can expand or close another expandable
		/// </summary>
		public static readonly SectionViewMode multipleToggle = new SectionViewMode(true, false);

		/// <summary>
		/// Works like radio buttons where every the other expand will close the others
		/// </summary>
		public static readonly SectionViewMode radioToggle = new SectionViewMode(true, true);

		/// <summary>
		/// Works like radio buttons but the user can't close a section by  clicking
		/// </summary>
		public static readonly SectionViewMode safeRadioToggle = new SectionViewMode(false, true);
	}
}
