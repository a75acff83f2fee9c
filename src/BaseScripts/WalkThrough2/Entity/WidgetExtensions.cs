/*
 * Extension methods that register widgets with a structure. Most create a Selectable on the
 * widget's entity with a touch input type and a highlight, and add it to the structure's
 * selectables. AddWidgetOnStructure puts the widget on the camera controller's structure layer and
 * widget list.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch {
	public static class WidgetExtensions
	{
		public static void AddSelectableHandleOnStructure(this Widget handle, W2DStructure sketcher, bool alwaysHighlight = false)
		{
			var selectable = handle.AddSelectableOnHandleWidget(sketcher.camera.unityCamera, alwaysHighlight);
			sketcher.selectables.Add(selectable);
		}

		public static void AddTouchOnHandleWidget(this Widget handle, W2DStructure sketcher)
		{
			var camera = sketcher.camera.unityCamera;
			// A plain touch collider with the default highlight and no parent highlight.
			var selectable = handle.entity.AddSelectable(new TouchCollider(camera, handle.collider), Selectable.defaultHighlight);
			sketcher.selectables.Add(selectable);
		}

		/// <summary>
		/// The parent highlight comes from the attached wall's selectable. Any other widget,
		/// including a HandleWidget with no wall, logs an error and gets a null parent.
		/// </summary>
		private static Selectable AddSelectableOnHandleWidget(this Widget handle, Camera camera, bool alwaysHighlight = false)
		{
			IHighlight parentHighlight = null;

			HandleWidget handleWidget = handle as HandleWidget;
			if (handleWidget != null && handleWidget.attachedWall != null)
			{
				if ((handle as HandleWidget).attachedWall != null)
				{
					parentHighlight = handleWidget.attachedWall.GetSelectable().highlight;
				}
			}else{
				Debug.LogError("Something went wrong with the attachment of highlighting. Expected a HandleWidget, got " + handle);
			}

			 return handle.entity.AddSelectable(new TouchCollider(camera, handle.collider), new HighlightWidget(handle.go, parentHighlight, alwaysHighlight));
		}

		public static void AddSelectableOnMovementWidgetOnStructure(this Widget handle, W2DStructure sketcher, bool alwaysHighlight = false)
		{
			var selectable = handle.AddSelectableOnMovementWidget(sketcher.camera.unityCamera, alwaysHighlight);
			sketcher.selectables.Add(selectable);
		}

		private static Selectable AddSelectableOnMovementWidget(this Widget handle, Camera camera, bool alwaysHighlight = false)
		{
			// A movement touch input, which receives the widget itself along with its collider.
			return handle.entity.AddSelectable(new TouchMovementWidget(camera, handle, handle.collider), Selectable.defaultHighlight);
		}

		private static Selectable AddSelectableOnRotationWidget(this Widget widget, GameObject stairs3DGO, W2DStructure sketcher)
		{
			// The widget is passed on as a Rotation2DWidget.
			Rotation2DWidget rotationWidget = widget as Rotation2DWidget;
			return widget.entity.AddSelectable(new TouchRotationWidget(sketcher, sketcher.camera.unityCamera, rotationWidget),
				Selectable.defaultHighlight);
		}

		public static void AddSelectableOnRotationWidget(this Widget widget, W2DStructure sketcher, GameObject stairs3DGO = null)
		{
			var selectable = widget.AddSelectableOnRotationWidget(stairs3DGO, sketcher);
			sketcher.selectables.Add(selectable);
		}

		public static void AddWidgetOnStructure(this Widget handle, W2DStructure structure)
		{
            // The argument is overwritten, so the widget always goes to
            // CameraController.self.w2dStructure.
            structure = CameraController.self.w2dStructure;
			// The layer is applied to every child of the widget object, so the whole widget
			// renders on the structure's layer.
			Utils.SetRecursiveLayer (handle.go.transform, structure.assignedLayer);

			structure.widgets.Add(handle);
		}
	}
}
