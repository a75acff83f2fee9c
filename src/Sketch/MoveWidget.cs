/// <summary>
/// Move widget.
/// </summary>

using UnityEngine;
using V3 = UnityEngine.Vector3;

namespace Walkthrough2D.Sketch
{
	/// <summary>
	/// Drags an image reference by its handle, keeping the offset between handle and image so the
	/// image does not jump to the pointer.
	/// </summary>
	class MoveWidget : IMovable
	{
		private V3                         _center;
		public  V3                         center                     { get { return _center; } set { _center = value; } }
		public V3                          initialWorldClickPosition { get;            set; }
		public bool                        multi                     { get;            set; }
		public UnityEngine.Events.UnityAction onStopAction;

		ImageReference imgReference;
		Transform transform;
		HandleWidget handle;
		Walkthrough2D.Preview.PreviewStructure previewStruc;

		public MoveWidget(ImageReference imgReference, HandleWidget handle)
		{
			this.imgReference = imgReference;
			transform = imgReference.gameObject.transform;
			this.handle = handle;
		}

		public void OnInitialMove(V3 offsetFromCenter, W2DStructure sketcher)
		{
			// Null when the structure is not a preview structure.
			previewStruc = sketcher as Walkthrough2D.Preview.PreviewStructure;
			 initialWorldClickPosition = handle.go.transform.position;
			_center = transform.position;
		}

		public void Move(V3 position, W2DStructure sketcher)
		{
			// Example: image center (5,0,5), handle at (6,0,5) and pointer at (8,0,7) place the
			// image at (7,0,7), at the center's height.
			position += center - initialWorldClickPosition;
			position.y = center.y;

			transform.position = position;
			imgReference.isMoving = true;
		}

		public void OnStop(V3 position, W2DStructure sketcher)
		{
			// Converts the final world position to a screen position for the image, then clears
			// the moving flag and runs the optional callback.
			V3 screenPos = sketcher.camera.unityCamera.WorldToScreenPoint(transform.transform.position);

			imgReference.SetScreenPosition(screenPos);
            imgReference.UpdateTransform();
            imgReference.isMoving = false;

			if (onStopAction != null) {
				onStopAction();
			}
		}
	}
}
