/*
 * Builds the colour-picker pop-up from Resources prefabs. The short Create works out a panel
 * height from the item count and passes it to the full Create. That method instantiates the
 * holder, sizes the grid layout, and returns it hidden. CreateColorButtons adds one swatch button
 * per call into a given grid, and each button passes its own colour to the callback.
 */
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine;

namespace Walkthrough2D.Preview {
	public class ToolTipColorPicker
	{
		private const float DEFAULT_WIDTH = 275;
		private const float DEFAULT_HEIGHT = 210;
		private const int DEFAULT_PADDING = 15;
		private const float DEFAULT_SPACING = 15;
		private const float DEFAULT_BUTTONSIZE = 50f;

		public RectTransform rectToolTip;
		public Transform toolTipPanel;

		/// <summary>
		/// The fixed width fits exactly four cells: 4×50 + 3×15 + 2×15 = 275. The row count is
		/// rounded up, so 10 items give 3 rows and a height of 3×50 + 30 + 2×15 = 210. An itemSize
		/// of 0 keeps the default height.
		/// </summary>
		public static ToolTipColorPicker Create(Transform parent, int itemSize = 0)
		{
			bool customizeSize = itemSize != 0;
			float height = DEFAULT_HEIGHT;
			if (customizeSize) 
			{
				int itemPerRow = 4;
				int rowCount = (itemSize / itemPerRow) + (itemSize % itemPerRow == 0 ? 0 : 1);
				height = ((rowCount * DEFAULT_BUTTONSIZE) + (DEFAULT_PADDING * 2) + ((rowCount - 1) * DEFAULT_SPACING));
			}
			return Create(parent, new Vector2(DEFAULT_WIDTH, height), DEFAULT_PADDING, DEFAULT_SPACING, DEFAULT_BUTTONSIZE);
		}

		public static ToolTipColorPicker Create(Transform parent, Vector2 gridSize, int padding, float spacing, float cellSize)
		{
			GameObject prefab = Resources.Load<GameObject>("UI_v2/DraggableUI/RoomLabelSetting/ToolTipColorPicker");
			GameObject toolTipHolder = Object.Instantiate<GameObject>(prefab);
			toolTipHolder.transform.SetParent(parent);
			toolTipHolder.transform.localScale = Vector3.one;
			// As the last sibling, it draws above the other UI under the same parent.
			toolTipHolder.transform.SetAsLastSibling ();

			RectTransform ToolTipPanel = toolTipHolder.transform.FindObject<RectTransform> ("ToolTipPanel");
			GridLayoutGroup gridLayout = ToolTipPanel.GetComponent <GridLayoutGroup>();
			ToolTipPanel.sizeDelta = gridSize;
			gridLayout.padding = new RectOffset (padding,padding,padding,padding);
			gridLayout.cellSize = Vector2.one * cellSize;
			gridLayout.spacing = Vector2.one * spacing;

			ToolTipColorPicker tooltip = new ToolTipColorPicker ();
			tooltip.rectToolTip = ToolTipPanel;
			// toolTipPanel holds the holder root, which is the object shown and hidden.
			// rectToolTip is the inner panel that gets sized and positioned.
			tooltip.toolTipPanel = toolTipHolder.transform;

			//Tooltip is hidden by default
			toolTipHolder.SetActive(false);

			return tooltip;
		}

		public static void CreateColorButtons(Transform parent, Color color, UnityAction<Color> OnClickColor = null)
		{
			GameObject prefab = Resources.Load<GameObject>("UI_v2/DraggableUI/RoomLabelSetting/DefaultColorButton");
			GameObject button = Object.Instantiate<GameObject>(prefab);
			button.transform.SetParent(parent);
			button.transform.localScale = Vector3.one;
			Image ButtonColor = button.GetComponent<Image>();
			APEXButton ColorButton = button.GetComponent<APEXButton>();
			ButtonColor.color = color;
			// The lambda captures this call's colour, so each button reports its own swatch
			// colour.
			ColorButton.onClick.AddListener(delegate {
				if(OnClickColor != null)
					OnClickColor(color);
			});
		}
	}
}
