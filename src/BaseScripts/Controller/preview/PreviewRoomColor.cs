/*
 * Lets the user recolour rooms in the preview from a pop-up colour picker. Create attaches the
 * component, builds a picker grid sized to availableColor and adds one button per colour. Show
 * positions and toggles the picker next to a room item's button and makes that item current. A
 * colour click then flows through OnClickColorEvent into OnClickColor, which recolours the room's
 * highlight, swatch, label text and stored colour. onRoomColourChanged exposes the recoloured room
 * until LateUpdate clears it.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;
using UnityEngine.UI;

namespace Walkthrough2D.Preview {
	public class PreviewRoomColor : MonoBehaviour
	{
		//Event
		public UnityAction<Color> OnClickColorEvent;
		//Default UI
		public ToolTipColorPicker colorPicker;

		/// <summary>
		/// Set in OnClickColor and reset to null in LateUpdate, so it is non-null only between a
		/// colour pick and the next LateUpdate of this component.
		/// </summary>
		public RoomReference onRoomColourChanged { get; private set; }
		public RoomColorItem currentItem;
		private RoomColorItem prevItem;
		/// <summary>
		/// The array length sizes the picker grid, and each entry becomes one button, in this
		/// order.
		/// </summary>
		public Color[] availableColor = {
		new Color (1, 1, 1), 	    //WHITE
		new Color(0f, 0f, 0f, 1f),   //BLACK
		new Color(0.9843137f, 0.96862745f, 0.87058824f),    //OATWHITE
		new Color(0.78039217f, 0.6862745f, 0.5529412f),     //BROWN
		new Color(0.972549f, 0.9137255f, 0.68235296f),      //EGGWHITE
		new Color(0.8980392f, 0.7058824f, 0.5372549f),       //PEACHBROWN
		new Color(0.69411767f, 0.8509804f, 0.88235295f),    //BLUE
		new Color(0.7137255f, 0.8235294f, 0.62352943f),     //GREEN
		new Color(0.76862746f, 0.76862746f, 0.76862746f),   //GREY
		new Color(0.7411765f, 0.78431374f, 0.72156864f),    //HONEY DEW
		};
		public List<RoomColorItem> roomColorItems = new List<RoomColorItem>();
		/// <summary>
		/// SetTextColor(bool) reads this list with jsonRoomColor, and reads roomColorItems with
		/// roomColor.
		/// </summary>
		public List<RoomColorItem> jsonRoomColorItems = new List<RoomColorItem>();

		//Class
		public class RoomColorItem{
			public RoomReference room;
			public APEXButton roomButton;
			public Image image;
			public HighlightGameobject highlight;

			/// <summary>
			/// With applyHighlightOnly set, no button is built, so roomButton and image stay null,
			/// and Show must not be called with such an item.
			/// </summary>
			public static RoomColorItem Create(string name, Transform parent, RoomReference room, UnityAction<RoomColorItem> OnClickEvent = null, bool applyHighlightOnly = false, bool isJson = false)
			{
				RoomColorItem item = new RoomColorItem ();
				item.room = room;
				if(!applyHighlightOnly)
				{
					GameObject roomColorItem = RoomLabelSetting.CreateButton (name, parent);
					APEXButton button = roomColorItem.transform.FindObject<APEXButton> ("ButtonColor");
					Image image = roomColorItem.transform.FindObject<Image>("IconColor");
					item.roomButton = button;
					item.image = image;
					image.color = room.archRoom.roomColor;
					button.onClick.AddListener (delegate
					{
						if( OnClickEvent != null) OnClickEvent( item );
					});
				} 

				// An empty floor mesh is handled like a hidden floor and gets the void colour.
				Vector3[] vertices = room.archRoom.floorObj.GetComponent<MeshFilter>().mesh.vertices;

				if(room.archRoom.IsFloorHidden () || vertices.Length == 0) 
				{
					item.highlight = new HighlightGameobject( room.view2D.GetGameObject( ), W2DUtils.CreateUnlitMaterial(room.archRoom.voidRoomColor));
					item.highlight.Hide ();
					item.highlight.Show ( );
					// The holder is raised 0.09 on Y above the room view.
					if(item.highlight.holder != null) item.highlight.holder.transform.localPosition = Vector3.zero + new Vector3(0,0.09f,0);

				}else if(room.archRoom.roomColor != Color.white || room.archRoom.jsonRoomColor != Color.white)
				{
					item.highlight = new HighlightGameobject( room.view2D.GetGameObject( ), W2DUtils.CreateUnlitMaterial(isJson ? room.archRoom.jsonRoomColor : room.archRoom.roomColor));
					item.highlight.Hide ();
					item.highlight.Show ( );
					if(item.highlight.holder != null) item.highlight.holder.transform.localPosition = Vector3.zero + new Vector3(0,0.09f,0);

				}
				else if(item.highlight != null) item.highlight.Hide( );

				// The label text contrasts with whichever colour is shown: near-black gives white
				// text, any other colour gives black text.
				if (isJson)
				{
					if (PreviewRoomColor.IsAlmostBlack (room.archRoom.jsonRoomColor)) 
					{
						item.SetTextColor (Color.white);

					} else 
					{
						item.SetTextColor (Color.black);
					}
				} 
				else
				{
					if (PreviewRoomColor.IsAlmostBlack (room.archRoom.roomColor)) 
					{
						item.SetTextColor (Color.white);

					} else 
					{
						item.SetTextColor (Color.black);
					}
				}

				return item;
			}

			public void Enable(bool enable)
			{
				if (enable) {
					if(highlight != null)highlight.Show ();
				} else {
					if(highlight != null)highlight.Hide();
				}

				if (roomButton != null)
					roomButton.interactable = enable;
			}

			public void SetInteractable(bool isInteractable)
			{
				if (roomButton != null)
					roomButton.interactable = isInteractable;
			}

			/// <summary>
			/// Labels change only while the user's default wall line colour is black. Otherwise the
			/// method returns and leaves the label colours as they are.
			/// </summary>
			public void SetTextColor(Color color)
			{
				Color wallTextColor = MainSystem.userPrefs.defaultWallLineColour;
				if(room == null || wallTextColor != Color.black) return;

				for (int i = 0; i < room.archRoom.labels.Count; i++) 
				{
					room.archRoom.labels [i].labelTMP.color = color;
				}
			}
		}

		public static PreviewRoomColor Create(Transform parent)
		{
			// The picker rows follow the colour count; 10 colours give 3 rows.
			PreviewRoomColor previewRoomColor = parent.gameObject.AddComponent<PreviewRoomColor> ();
			previewRoomColor.colorPicker = ToolTipColorPicker.Create (parent, previewRoomColor.availableColor.Length);
			previewRoomColor.CreateButtons ();
			return previewRoomColor;
		}

		void CreateButtons()
		{
			// This must come before the buttons are built, because each button stores the delegate
			// value at creation, and handlers added later would not reach it.
			OnClickColorEvent += OnClickColor;
			Transform colorPickerGrid = colorPicker.rectToolTip.transform;

			for(int index = 0; index < availableColor.Length; ++index)
			{
				ToolTipColorPicker.CreateColorButtons (colorPickerGrid, availableColor[index], OnClickColorEvent);
			}
		}

		/// <summary>
		/// Clicking the same item twice toggles the panel. If the panel is open and a different
		/// item is clicked, the toggle first hides it and the check below shows it again, so the
		/// picker moves to the new item instead of closing.
		/// </summary>
		public void Show(RoomColorItem item)
		{
			bool panelVisible = colorPicker.toolTipPanel.gameObject.activeSelf;

			//Adjust Tooltip Position
			colorPicker.toolTipPanel.gameObject.SetActive (!panelVisible);
			float spacingY = 15;
			float paddingX = 25;
			Vector2 buttonPos = item.roomButton.transform.position;
			Vector2 pos = new Vector2 (buttonPos.x - paddingX, buttonPos.y - spacingY); //Align tooltip so that the edges are aligned horizontally
			colorPicker.rectToolTip.transform.position = pos; //Set room color tooltip position

			//Move tooltip up when out of screen (bottom)
			Vector2 repos = colorPicker.rectToolTip.anchoredPosition;
			// If the panel would sit lower than its own height, it is moved above the button: with
			// a height of 210, an anchored y of 100 becomes 100 + 210 + 30 = 340.
			if(repos.y < colorPicker.rectToolTip.sizeDelta.y)
			{
				repos.y += colorPicker.rectToolTip.sizeDelta.y + (spacingY * 2);
			}
			colorPicker.rectToolTip.anchoredPosition = repos;

			currentItem = item;
			if (prevItem != null && prevItem != currentItem && panelVisible)
			{
				colorPicker.toolTipPanel.gameObject.SetActive (true);
			}

			prevItem = currentItem;
		}

		public void Hide()
		{
			colorPicker.toolTipPanel.gameObject.SetActive (false);
		}
			
		/// <summary>
		/// Needs a current item set by Show. Each click builds a new highlight, and picking white
		/// leaves it hidden.
		/// </summary>
		public void OnClickColor(Color color)
		{
			//Set room color
			currentItem.highlight = new HighlightGameobject (currentItem.room.view2D.GetGameObject(),
				W2DUtils.CreateUnlitMaterial(color));
			
			currentItem.highlight.Hide ();
			if (color != Color.white) {
				currentItem.highlight.Show ();
				currentItem.highlight.holder.transform.localPosition = Vector3.zero + (Vector3.up * 0.09f);
			}
			currentItem.image.color = color;
			ArchRoom room = currentItem.room.archRoom;
			room.roomColor = color;
			// The lock bit marks that the preview colour was set here.
			room.SetLockBit (ArchRoom.LockMask.PreviewColor);

			if (IsAlmostBlack (color)) {
				currentItem.SetTextColor (Color.white);

			} else {
				currentItem.SetTextColor (Color.black);
			}

			onRoomColourChanged = currentItem.room;
			Hide ();
		}

		public void SetTextColor(bool is2Dcolor)
		{
			if (is2Dcolor) {
				SetTextColor (jsonRoomColorItems, is2Dcolor);

			} else 
			{
				SetTextColor (roomColorItems, is2Dcolor);
			}
		}

		/// <summary>
		/// Covers only roomColorItems, and it is still limited by the wall line colour rule in
		/// RoomColorItem.SetTextColor.
		/// </summary>
		public void ResetTextColor()
		{
			for (int i = 0; i < roomColorItems.Count; i++) 
			{
				roomColorItems [i].SetTextColor (Color.black);
			}
		}

		private void LateUpdate()
		{
			onRoomColourChanged = null;
		}

		void SetTextColor(List<RoomColorItem> itemList, bool is2DColor)
		{
			for (int i = 0; i < itemList.Count; i++) 
			{
				bool shouldBeWhite = is2DColor ? IsAlmostBlack (itemList [i].room.archRoom.jsonRoomColor) : IsAlmostBlack (itemList [i].room.archRoom.roomColor);
				itemList[i].SetTextColor (shouldBeWhite ? Color.white : Color.black);
			}
		}

		/// <summary>
		/// All three channels must be below 0.2: (0.1, 0.1, 0.3) does not count, because blue is
		/// too high.
		/// </summary>
		static bool IsAlmostBlack(Color color)
		{			
			return color.r < 0.2 && color.g < 0.2 && color.b < 0.2;
		}
	}
}
