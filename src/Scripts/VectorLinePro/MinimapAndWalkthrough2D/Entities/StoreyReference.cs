namespace Walkthrough2D
{
	using UnityEngine;
	using System.Collections.Generic;

	/// <summary>
	/// Represents a Storey Reference Entity.
	/// </summary>
	public class StoreyReference : BaseComponent
	{
		/// <summary>
		/// The target Storey to Reference.
		/// </summary>
		public Storey storey { get; private set; }
		
		/// <summary>
		/// What the StoreyReference is representing.
		/// </summary>
		public GameObject view2D { get; set; }
		
		/// <summary>
		/// The transform2d.
		/// </summary>
		Transform transform2D
		{
			get { return view2D.transform; }
		}

		/// <summary>
		/// The flat position.
		/// </summary>
		Vector3 viewPosition = Vector3.zero;

		/// <summary>
		/// The target position.
		/// </summary>
		public Vector3 targetPosition { get; private set; }
		
		/// <summary>
		/// The Storey3D Y multiplier.
		/// </summary>
		public static float STOREY_POSY_MULTIPLIER = 0.01f;
		
		/// <summary>
		/// Set up the position.
		/// </summary>
		/// <param name="storey2DBounds">The storey2d bounds represented in this StoreyReference.</param>
		/// <param name="targetPosition">The 3d target position of this Storey2D.</param>
		public void SetupPosition(Bounds storey2DBounds, Vector3 targetPosition)
		{
			Vector3 center = storey2DBounds.center;
			center.y = 0;

			Vector3 sourcePosition = targetPosition - center;
			transform2D.position += sourcePosition;			
			viewPosition = transform2D.position;
			this.targetPosition = targetPosition;
			
			storey.Assign2DPosition(targetPosition, false);
			AddWallDimensionOffset(viewPosition);
		}

		/// <summary>
		/// Moves the storey to a new position.
		/// </summary>
		/// <param name="newPosition">The new position.</param>
		public void MoveTo(Vector3 newPosition)
		{
			Vector3 previousPos = viewPosition;
			transform2D.position = viewPosition = newPosition;
			var deltaChange = (newPosition - previousPos);
			targetPosition = targetPosition + new Vector3(deltaChange.x, 0, deltaChange.z);
			storey.floorNamePosition = storey.floorNamePosition + new Vector3(deltaChange.x, 0, deltaChange.z);
			storey.Assign2DPosition(targetPosition, true);
			AddWallDimensionOffset(deltaChange);
		}

		/// <summary>
		/// Adds the wall dimension offset to the target position; for context - wall dimension lines 
		/// will offset itself to the dimensions panel rect - so we need to move this to adapt it.
		/// This makes sure we don't move the dimensions to the new storey after moving.
		/// </summary>
		/// <param name="offset"></param>
		public void AddWallDimensionOffset(Vector3 offset)
		{
			Transform dimensionsPanel = CameraController.self.dimensionsPanel.transform;
			int dChildCount = dimensionsPanel.childCount;
			for (int i = 0; i < dChildCount; i++)
			{
				if (dimensionsPanel == null) break;
				DimensionObject dimension = dimensionsPanel.GetChild(i).GetComponent<DimensionObject>();
				if (dimension == null) continue;
				dimension.AddOffsetToWallDimensionPosition(offset, storey);
			}
		}

		/// <summary>
		/// Refreshes the position.
		/// </summary>
		public void RefreshPosition()
		{
			transform2D.position = viewPosition;
		}

		/// <summary>
		/// Create the Specified storey.
		/// </summary>
		/// <param name="storey">Storey.</param>
		public static StoreyReference Create(Storey storey)
		{
			var storeyReference = Create(storey, null);
			storeyReference.storey = storey;
			return storeyReference;
		}

		/// <summary>
		/// Create storey reference using the specified storey and storey 2D view.
		/// </summary>
		/// <returns>The new storey 2D view.</returns>
		/// <param name="storey">Storey.</param>
		/// <param name="storey2DView">Storey 2D view.</param>
		public static StoreyReference Create(Storey storey, GameObject storey2DView)
		{
			var entity = BaseEntity.Create();
			var storeyReference = entity.cached.storeyReference = entity.AddComponent<StoreyReference>();
			storeyReference.storey = storey;
			storeyReference.view2D = storey2DView;
			entity.cached.visible = entity.AddComponent<VisibleComponent>();
			entity.core.SetCore(storey.gameObject);
			return storeyReference;
		}

		/// <summary>
		/// Adds the selectable.
		/// </summary>
		/// <param name="viewingCamera">Viewing camera.</param>
		/// <param name="material">Mat.</param>
		/// <param name="structure">Structure.</param>
		public void AddSelectable(List<Selectable> selectableList, Camera viewingCamera, Material material, W2DStructure structure)
		{
			var highlightStorey = new HighlighStorey(view2D, structure.doors, structure.windows, material);
			var touchStorey = new TouchStorey(view2D, viewingCamera);

			var selectable = entity.AddSelectable(touchStorey as ITouchable, highlightStorey as IHighlight);
			entity.AddSelectable(new Walkthrough2D.Preview.MoveStorey(this, transform2D));

			selectable.AllowMultiselect(false);
			if (!selectableList.Contains(selectable))
			{
				selectableList.Add(selectable);
			}
		}
	}
}
