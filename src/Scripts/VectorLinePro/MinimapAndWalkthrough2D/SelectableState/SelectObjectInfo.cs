namespace Walkthrough2D
{
	using UnityEngine;
	using Walkthrough2D.Sketch;

	/// <summary>
	/// For handling a 2D ObjectInfo selected state.
	/// </summary>
	public sealed class SelectObjectInfo : ISelect
	{
		/// <summary>
		/// The is selected.
		/// </summary>
		private bool _isSelected;
		
		/// <summary>
		/// The sketcher.
		/// </summary>
		private SketchStructure _sketcher;

		/// <summary>
		/// The object2 d.
		/// </summary>
		private ObjectInfo _object2D;
		
		/// <summary>
		/// Selectable.
		/// </summary>
		private Selectable _selectable;

		/// <summary>
		/// The rotation2 d widget.
		/// </summary>
		private Rotation2DWidget _rotation2DWidget;
		
		/// <summary>
		/// Gets a value indicating whether this instance is selected.
		/// </summary>
		/// <value><c>true</c> if this instance is selected; otherwise, <c>false</c>.</value>
		public bool isSelected { get { return _isSelected; } }

		/// <summary>
		/// Initializes a new instance of the <see cref="SelectObjectInfo"/> class.
		/// </summary>
		/// <param name="sketcher">Sketcher.</param>
		/// <param name="object2D">Object2 d.</param>
		public SelectObjectInfo(SketchStructure sketcher, ObjectInfo object2D, Selectable selectable)
		{
			_sketcher = sketcher;
			_object2D = object2D;
			_selectable = selectable;
		}

		/// <summary>
		/// Hide this instance.
		/// </summary>
		public void Hide()
		{
			_isSelected = false;
			if (_rotation2DWidget != null)
				_rotation2DWidget.Destroy();
		}

		/// <summary>
		/// Show this instance.
		/// </summary>
		public void Show()
		{
			_isSelected = true;
			ShowRotationWidget();
		}

		/// <summary>
		/// Shows the rotation widget.
		/// </summary>
		public void ShowRotationWidget()
		{
			GameObject target = _object2D.gameObject;
			if (!CameraController.CanRotate(target)) return;

			var r = Rotation2DWidget.Create(_sketcher, CameraController.self.rotationWidget, target, _selectable);
			CameraController.self.selected2DObj = CameraController.GetMainObject(_object2D.gameObject);
			_rotation2DWidget = r;
			_rotation2DWidget.Show();
			Resize2DObjectsAndStairs.RemoveAllResizableEdges(_sketcher);
		}

		/// <summary>
		/// Destroys the rotation widget.
		/// </summary>
		public void DestroyRotationWidget()
		{
			Hide();
		}
	}
}
