/*
 * Creates the room name labels shown on the plan, with their metric and imperial area labels, and
 * registers them on the W2DStructure. CleanAndCreateAll destroys the existing labels, then calls
 * CreateRoomName for the ArchRoom found on each room's main object. Exterior rooms and rooms with
 * a hidden floor get a plain label. Interior rooms also get touch and selection handlers on all
 * three labels when the structure tracks selectables. The static preview flag, reset on every
 * CleanAndCreateAll, decides whether labels refresh at once or a frame later.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D
{
	internal class CreateRoomLabels : IGenerateWalkthrough2D
	{
		static bool _forceLayerName = false;

		public CreateRoomLabels(bool forceLayerName = false)
		{
			_forceLayerName = forceLayerName;
		}

		public void Generate(W2DStructure structure)
		{
			CleanAndCreateAll(structure, structure.rooms);
		}

		public static void CleanAndCreateAll(W2DStructure structure, List<RoomReference> rooms)
		{
			// Whatever the constructor set is replaced here by the current preview state.
			_forceLayerName = MainSystem.shared.preview.isOnPreviewMode;

			var roomLabels = structure.roomLabels;
			var metricLabels = structure.metricLabels;

			// Only the label GameObjects are destroyed; the metric list is cleared together with
			// the room list.
			if (roomLabels.Count > 0)
			{
				for (int i=0, count=roomLabels.Count; i<count;++i)
				{
					GameObject.Destroy(roomLabels[i].entity.GetGameObject());
					roomLabels[i] = null;
				}

				roomLabels.Clear();
				metricLabels.Clear();
			}

			var length = rooms.Count;
			for (int i = 0; i < length; i++)
			{
				CreateRoomName(CameraController.GetMainObject(rooms[i].entity.GetGameObject()).GetComponent<ArchRoom>(), structure);
			}
		}

		public static void CreateRoomName(ArchRoom room, W2DStructure structure)
		{
			if (room == null)
			{
				return;
			}

			// Exterior or hidden-floor rooms get a label that is refreshed at once and stored only
			// in roomLabels, with no selectables or metric and imperial entries.
			if (!room.isInterior || room.IsFloorHidden())
			{
				var rl = RoomLabel.CreateRoomLabels(room, structure.camera, structure.roomLabelHolder.transform, structure, true, true, true);
				rl.view.SetNeedsModifyChecker(new IsSourceModified(room.gameObject, structure.modified3Ds));
				rl.Refresh();
				structure.roomLabels.Add(rl);
				return;
			}

			var label = RoomLabel.CreateRoomLabels(room, structure.camera, structure.roomLabelHolder.transform, structure, true, true, true); // Change to area 
			label.view.SetNeedsModifyChecker(new IsSourceModified(room.gameObject, structure.modified3Ds));
			var bounds = new GameObjectBounds(structure.mainCamera, structure.widgetHolder);

			var metric = label.metricLabel;
			var imperial = label.imperialLabel;

			// Selection is wired only when the structure keeps a selectables list; each of the
			// three labels gets a TouchLabel and a SelectRoomLabel, single selection, no
			// auto-deselect and screen bounds from the widget holder.
			if(structure.selectables != null)
			{
				var selectable = default(Selectable);
                var showMetricsOnly = !MainSystem.shared.previewMode;
                var showImperialOnly = showMetricsOnly;
				var lhTouch = new TouchLabel(label);
                selectable = SelectableExtension.AddSelectable(label.entity, lhTouch);
				selectable = label.entity.AddSelectable(new Sketch.SelectRoomLabel(structure, label, showMetricsOnly, showImperialOnly));
				selectable.SetScreenBoundable(bounds);
				selectable.AllowMultiselect(false);
				selectable.AllowAutoDeselect(false);

				// A selectable is added only once, so a label created twice does not appear twice
				// in the list.
				if (!structure.selectables.Contains(selectable))
				{
					structure.selectables.Add(selectable);
				}

				var mTouch = new TouchLabel(metric);
				SelectableExtension.AddSelectable(metric.entity, mTouch);
                selectable = SelectableExtension.AddSelectable(metric.entity, new Sketch.SelectRoomLabel(structure, metric, showMetricsOnly, true));
				selectable.SetScreenBoundable(bounds);
				selectable.AllowMultiselect(false);
				selectable.AllowAutoDeselect(false);

				if (!structure.selectables.Contains(selectable))
				{
					structure.selectables.Add(selectable);
				}

				var iTouch = new TouchLabel(imperial);
                SelectableExtension.AddSelectable(imperial.entity, iTouch);
				selectable = SelectableExtension.AddSelectable(imperial.entity, new Sketch.SelectRoomLabel(structure, imperial, showMetricsOnly, true));
				selectable.SetScreenBoundable(bounds);
				selectable.AllowMultiselect(false);
				selectable.AllowAutoDeselect(false);

				if (!structure.selectables.Contains(selectable))
				{
					structure.selectables.Add(selectable);
				}
			}

			// In preview mode the label refreshes now and every child under the room label holder,
			// inactive ones included, takes the global holder's layer; otherwise the refresh waits
			// a frame.
			if (_forceLayerName)
			{
				label.Refresh();

				var elements = structure.roomLabelHolder.GetComponentsInChildren<Transform> (true);
				for (int i = 0, count = elements.Length; i < count; i++)
				{
					elements[i].gameObject.layer = structure.globalHolder.layer;
				}
			}
			else
			{
				Utils.CallMethodNextFrame(()=>
					{
						label.Refresh();
					});
			}

			// Interior rooms are stored in all three lists, keeping the room, metric and imperial
			// lists index-aligned.
			structure.roomLabels.Add(label);
			structure.metricLabels.Add(metric);
			structure.imperialLabels.Add(imperial);
		}
	}
}
