namespace Walkthrough2D
{
	using UnityEngine;
	using System.Collections.Generic;
	using Sketch;
	using Vectrosity;

	/// <summary>
	/// Draw object2ds and add selectble objects to it.
	/// </summary>
	public class DrawObject2D : IGenerateWalkthrough2D, IUpdateWalkthrough2D
	{
		/// <summary>
		/// The structure.
		/// </summary>
		private W2DStructure structure;
		private SketchStructure sketcher;
		private bool _delay = true;

		/// <summary>
		/// For holding away all object2ds that need to be drawn.
		/// </summary>
		private static List<Object2D> tempobject2D = new List<Object2D>();

		/// <summary>
		/// Initializes a new instance of the <see cref="DrawObject2D"/> class.
		/// </summary>
		/// <param name="delay">Delay.</param>
		public DrawObject2D(bool delay = true)
		{
			_delay = delay;
		}

		/// <summary>
		/// Generate Object2D from ObjectInfo.
		/// </summary>
		public void Generate(W2DStructure structure)
		{
			this.structure = structure;
			sketcher = structure as SketchStructure;
			GenerateObject2D();
		}

		/// <summary>
		/// Generates all the Object2d visible on scene.
		/// </summary>
		private void GenerateObject2D()
		{
			var holder = structure.wallHolder.transform;
			holder.gameObject.layer = structure.assignedLayer;
			var storey = structure.target.GetComponent<Storey>();
			if (storey != null)
			{
				var objInStorey = new List<ObjectInfo>();
				// Collect all ObjectInfos on this Storey
				var obj = storey.firstObject;
				while (obj != null)
				{
					if (MainSystem.svgsObjects.IsObjectDrawable(obj))
					{
						objInStorey.Add(obj);
					}
					obj = obj.nextInStorey;
				}

				foreach (var objInfo in objInStorey)
				{
					if (CameraController.self.previewMode)
					{
						var room = objInfo.GetRoom();
						if (room && room.canHidePreviewObjects)
							continue;
					}

					// Collect and setup 2Ds
					structure.object2D.Add(Object2D.Create(objInfo, holder, structure.camera));
				}
			}

			CallDraw(structure.object2D);
		}

		/// <summary>
		/// Calls the draw.
		/// </summary>
		/// <param name="object2D">Object2 d.</param>
		void CallDraw(List<Object2D> object2D)
		{
			VectorLine.SetCamera3D(structure.initialCam.unityCamera);
			foreach (Object2D o in object2D)
			{
				if (o.objectInfo.GetStairs() != null) continue;
				o.SetupDirtyChecker(structure.modified3Ds);
				o.view.creator.Create();
				o.AttachSelectable(structure);
			}
		}

		/// <summary>
		/// Updates the visible Object2ds.
		/// </summary>
		public void Update(W2DStructure structure)
		{
			this.structure = structure;
			if (structure != null && structure.target == null)
			{
				return;
			}
			this.sketcher = structure as SketchStructure;
			var newObject2D = PopulateNewObject2D();
			CallDraw(newObject2D);

			foreach (Object2D o in newObject2D)
			{
				structure.object2D.Add(o);
			}
		}

		/// <summary>
		/// Populates the new object2D collection for change/addition.
		/// </summary>
		/// <returns>The new object2 d.</returns>
		List<Object2D> PopulateNewObject2D()
		{
			tempobject2D.Clear();
			var newObject3D = tempobject2D;
			var holder = structure.wallHolder.transform;
			holder.gameObject.layer = structure.assignedLayer;

			if (structure.addedObject2D.Count <= 0) return newObject3D;
			foreach (var info in structure.addedObject2D.ToArray())
			{
				bool objectDrawable = MainSystem.svgsObjects.IsObjectDrawable(info);
				if (info.CanCreate2D(info.element) && objectDrawable)
				{
					newObject3D.Add(Object2D.Create(info, holder, structure.camera));
				}
			}

			return newObject3D;
		}
	}
}
