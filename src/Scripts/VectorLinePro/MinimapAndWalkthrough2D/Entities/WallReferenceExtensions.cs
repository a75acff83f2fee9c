namespace Walkthrough2D
{
	using Sketch;
	using UnityEngine;
	using System.Collections.Generic;


	/// <summary>
	/// Wall entity extension methods.
	/// </summary>
	public static class WallReferenceExtension
	{
		#region 2D Wall Selectable

		/// <summary>
		/// <para>Adds wall 2d component and allows selection when swice2d is selected. </para>
		/// </summary>
		/// <param name="wall">Wall.</param>
		/// <param name="camera">Camera.</param>
		public static Selectable AddSelectableOnWallReference(this WallReference wall, Camera camera)
		{
			if (wall.wall2D == null) { return null; }
			var selectable = wall.entity.AddSelectable(
								 new TouchWall(wall.entity.core.gameObject.GetComponent<Wall>(), camera,
												 wall.wall2D.GetGameObject().GetComponent<Collider>()),
								 new HighlightWall(wall.createdWall)
							 );

			wall.entity.AddSelectable(new ObjectAccordionInfo("Wall", SelectionGroupType.SKETCHWALL));
			selectable.SetElement(SceneTrackers.GetWall(wall.wall));
			return selectable;
		}

		/// <summary>
		/// Adds the selectable wall on structure.
		/// </summary>
		/// /// <param name="sketcher">Sketcher.</param>
		public static void AddSelectableWallOnStructure(this WallReference wallref, W2DStructure sketcher)
		{
			Selectable selectable = wallref.AddSelectableOnWallReference(sketcher.camera.unityCamera);

			if (selectable != null)
			{
				sketcher.selectables.Add(selectable);
			}
		}

		#endregion
		
		#region 2D Wall Measure View

		/// <summary>
		/// Adds the measure view.
		/// </summary>
		/// <returns>The measure view.</returns>
		/// <param name="wallref">Wallref.</param>
		/// <param name="structure">Structure.</param>
		public static MeasureView AddMeasureView(this WallReference wallref, W2DStructure structure)
		{
			MeasureView measureView = wallref.entity.GetComponent<MeasureView>() ?? wallref.entity.AddComponent<MeasureView>();
			measureView.measurable = new WallMeasurable(wallref, structure);

			return measureView;
		}
		
		#endregion

		/// <summary>
		/// <para>2D Wall Reference/entity reference based on 3d target wall.</para>
		/// <para><b>When using, must have called (must-have) and updated the sketch's structure.</b></para>
		/// </summary>
		/// <returns>The wall reference from structure.</returns>
		/// <param name="wallReferences"></param>
		/// <param name="structure">Structure of all 3d target walls.</param>
		/// <param name="wall">Target/reference wall.</param>
		public static WallReference GetWallReferenceFromStructure(this List<WallReference> wallReferences, W2DStructure structure, Wall wall)
		{
			WallReference nullWallReference = null;

			foreach (WallReference w in structure.walls)
			{
				if (w.wall == wall)
				{
					return w;
				}
			}

			return nullWallReference;
		}
	}
}
