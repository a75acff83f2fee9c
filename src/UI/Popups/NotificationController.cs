/*
 * Each Show call builds an ItemData with an icon and colour, marks it persistent or not, logs the
 * message and hands it to a Viewer that is made once on the app canvas. The viewer makes one
 * object per notification, keeps the item with its end time, and lays the items out from their
 * list order. Its Update removes items whose time has passed; persistent items stay until
 * ClosePersistent is called with the ItemData that ShowPersistent returned.
 */
using System.Collections.Generic;
using ObleNix;
using UnityEngine;
using UnityEngine.UI;

// Toast notifications: short messages with an icon that go away after their time, and persistent ones that
// stay until closed. The viewer lays them out in a column at the top of its parent.
public static class NotificationController
{
	/// <summary>
	/// Seconds, also used when a time of 0 or less is passed.
	/// </summary>
	const float DefaultTime = 3f;

	public class Viewer : MonoBehaviour
	{
		/// <summary>
		/// Links a notification's data to its object and to the Time.time at which it goes.
		/// </summary>
		class Entry
		{
			public ItemData data;
			public GameObject go;
			public float endTime;
		}

		readonly List<Entry> entries = new List<Entry>();

		public void SetPositionOnParent(Transform parent)
		{
			RectTransform rect = (RectTransform)transform;
			rect.SetParent(parent, false);
			rect.anchorMin = new Vector2(0f, 1f);
			rect.anchorMax = new Vector2(1f, 1f);
			rect.pivot = new Vector2(0.5f, 1f);
			rect.anchoredPosition = Vector2.zero;
			// Drawn last, on top of the parent's other children.
			rect.SetAsLastSibling();
		}

		internal void Add(ItemData data, Sprite icon)
		{
			GameObject go = new GameObject("Notification", typeof(RectTransform));
			go.transform.SetParent(transform, false);
			Image background = go.AddComponent<Image>();
			background.color = UITheme.toolbar_bg_color.color;

			GameObject iconGO = new GameObject("Icon", typeof(RectTransform));
			iconGO.transform.SetParent(go.transform, false);
			Image image = iconGO.AddComponent<Image>();
			image.sprite = icon;
			image.color = data.type.color;
			// With no sprite found the icon is hidden and only the text shows.
			iconGO.SetActive(icon != null);

			GameObject textGO = new GameObject("Text", typeof(RectTransform));
			textGO.transform.SetParent(go.transform, false);
			Text text = textGO.AddComponent<Text>();
			text.text = data.message;
			text.color = UITheme.toolbar_text_color.color;
			ApplyTextTheme.ApplyB1(text);

			// A persistent item gets float.MaxValue so Update never removes it; at Time.time 10
			// with an expireTime of 3 another ends at 13.
			entries.Add(new Entry { data = data, go = go, endTime = data.isPersistent ? float.MaxValue : Time.time + data.expireTime });
			Layout();
		}

		internal void Remove(ItemData data)
		{
			// Matched by reference; data that is not listed is ignored, so closing twice does
			// nothing.
			Entry entry = entries.Find(e => e.data == data);
			if (entry == null)
				return;
			entries.Remove(entry);
			Destroy(entry.go);
			Layout();
		}

		void Update()
		{
			// Walks backwards because Remove shrinks the list inside the loop.
			for (int i = entries.Count - 1; i >= 0; i--)
			{
				if (Time.time >= entries[i].endTime)
					Remove(entries[i].data);
			}
		}

		void Layout()
		{
			const float height = 40f, spacing = 4f;
			for (int i = 0; i < entries.Count; i++)
			{
				RectTransform rect = (RectTransform)entries[i].go.transform;
				rect.anchorMin = new Vector2(0.5f, 1f);
				rect.anchorMax = new Vector2(0.5f, 1f);
				rect.pivot = new Vector2(0.5f, 1f);
				rect.sizeDelta = new Vector2(400f, height);
				// Rows are placed from list order, so a removed row's gap closes: index 2 sits at
				// y = -2 × 44 = -88.
				rect.anchoredPosition = new Vector2(0f, -i * (height + spacing));
			}
		}
	}

	static Viewer _viewer;

	public static Viewer viewer
	{
		get
		{
			// A destroyed viewer compares equal to null under Unity's equality, so a new one is
			// built.
			if (_viewer == null)
			{
				GameObject go = new GameObject("Notifications", typeof(RectTransform));
				_viewer = go.AddComponent<Viewer>();
				// Without the canvas the viewer stays at the scene root.
				if (CameraController.self != null && CameraController.self.newCanvas != null)
					_viewer.SetPositionOnParent(CameraController.self.newCanvas.transform);
			}
			return _viewer;
		}
	}

	static ItemData Show(string message, string icon, Color color, float time, bool persistent)
	{
		ItemCategory category = new ItemCategory { icon = icon, color = color };
		// A time of 0 or less becomes DefaultTime; ShowPersistent passes 0 and relies on the
		// persistent flag to keep its item.
		ItemData data = ItemData.Create(message, category, time > 0f ? time : DefaultTime);
		if (persistent)
			ItemData.SetAsPersistentData(data);
		else
			ItemData.SetAsNonPersistentData(data);
		Utils.Log("Notification: " + message);
		viewer.Add(data, UITheme.FindSprite(icon));
		return data;
	}

	// A time of 0 or less means the default time.
	public static void ShowWithInfoIcon(string message, float time = DefaultTime)
	{
		Show(message, "info", UITheme.icon_normal_color.color, time, false);
	}

	public static void ShowNonPersistent(string message, string icon, Color color)
	{
		Show(message, icon, color, DefaultTime, false);
	}

	public static ItemData ShowPersistent(string message)
	{
		return Show(message, "info", UITheme.icon_normal_color.color, 0f, true);
	}

	public static void ClosePersistent(ItemData data)
	{
		// Uses _viewer rather than viewer so that closing never creates a viewer.
		if (data != null && _viewer != null)
			_viewer.Remove(data);
	}

	public static void ShowMultiplayerConnect(string message, bool joined)
	{
		UITheme.SpriteToken icon = joined ? UITheme.multiplayer_joined : UITheme.multiplayer_left;
		Show(message, icon.name, joined ? UITheme.active_color.color : UITheme.inactive_color.color, DefaultTime, false);
	}
}
