using UnityEngine;
using UnityEngine.UI;

namespace PlaceObjects.Panel
{
    public class POView
    {
        protected RectTransform mainPanel;
        protected RectTransform tabPanel;
        protected RectTransform contentPanel;
        protected RectTransform contentPanelMain;

        protected RectTransform filler;

        protected APEXButton dragButton;
        protected APEXButton resizeButton;

        /// <summary>
        /// Initialize data.
        /// </summary>
        public virtual void Initialize() {}

        /// <summary>
        /// Create panels according to their type.
        /// </summary>
        public virtual void CreateUI() {}

        /// <summary>
        /// Show panel or panels with its child panels, buttons, and others.
        /// </summary>
        public virtual void Show() {}

        /// <summary>
        ///  Hide panel or panels with its child panels, buttons, and others.
        /// </summary>
        public virtual void Hide() { }
    }

}
