namespace Walkthrough2D
{
	using UnityEngine;
	using System.Collections.Generic;

	/// <summary>
	/// Represents a Wall 2D entity.
	/// </summary>
	/// <remarks>
	/// A Wall2D entity must contain a Wall reference, SceneElement reference 
	/// and a Minimap view entity that represents that wall in the 2D environment.
	/// </remarks>
	public sealed class WallReference : BaseComponent
	{
		/// <summary>
		/// The null wall2d.
		/// </summary>
		public static readonly WallReference NullWall = new WallReference();
		
		/// <summary>
		/// Gets the element.
		/// </summary>
		/// <value>The element.</value>
		public SceneElement element { get; private set; }
		
		/// <summary>
		/// Gets the visible.
		/// </summary>
		/// <value>The visible.</value>
		public VisibleComponent visible { get; private set; }

		/// <summary>
		/// Gets the outlineVertices.
		/// </summary>
		/// <value>The wall vertices.</value>
		public Vector3[] outlineVertices
		{
			get
			{
				return entity.GetGameObject().GetComponent<Wall>().GetOutline(false, false, -1).ToArray();
			}
		}

		private Wall _wall;
		
		/// <summary>
		/// The wall3d.
		/// </summary>
		/// <value>The wall3d.</value>
		public Wall wall
		{
			get
			{
				if (_wall == null)
				{
					var gameObj = entity.GetGameObject();
					if (gameObj == null)
					{
						_wall = null;
						return _wall;
					}
					_wall = gameObj.GetComponent<Wall>();
				}

				return _wall;
			}
		}

		/// <summary>
		/// Gets the thickness of the wall3d.
		/// </summary>
		/// <value>The thickness.</value>
		public float thickness
		{
			get { return wall.thickness; }
		}

		/// <summary>
		/// The wall2d (Representation in 2d).
		/// </summary>
		public View2D wall2D;

		/// <summary>
		/// The wall2d collider.
		/// </summary>
		public MeshCollider wall2DCollider;

		/// <summary>
		/// Determines whether this wall has valid:
		/// Endpoints
		/// </summary>
		public bool hasValidProperties
		{
			get { return wall.startJoint != null; }
		}

		/// <summary>
		/// Gets the game object of the created 2D wall view.
		/// </summary>
		/// <value>The created wall.</value>
		public GameObject createdWall
		{
			get { return wall2D.GetGameObject(); }
		}

		/// <summary>
		/// Determines whether this instance is a valid target wall object.
		/// </summary>
		/// <param name="target">Target.</param>
		public static bool IsValidWall(GameObject target)
		{
			return target.CompareTag("Wall");
		}
		
		/// <summary>
		/// Create the specified Wall2DEntity using and referencing to the Wall3D.
		/// </summary>
		/// <param name="wall3D">Wall3D.</param>
		public static WallReference Create(Wall wall3D)
		{
			if (wall3D == null)
			{
				Utils.LogError("Unable to Create Wall2D due to null source");
				return null;
			}

			var renderer = wall3D.GetComponent<MeshRenderer>();
			var entity = BaseEntity.Create();

			var wallReference = entity.cached.wallReference = entity.AddComponent<WallReference>();
			entity.cached.visible = entity.AddComponent<VisibleComponent>();

			entity.core.SetCore(renderer.gameObject);
			entity.cached.visible.SetVisible(renderer);
			wallReference.element = SceneTrackers.GetWall(wallReference.wall);
			wall3D.wall2D = wallReference;

			return wallReference.hasValidProperties ? wallReference : null;
		}

		#region Walls Drawing

		/// <summary>
		/// Creates a wall holder for the 2D equivalent.
		/// </summary>
		/// <returns>The wall holder.</returns>
		public static GameObject CreateWallHolder()
		{
			GameObject wallHolder = new GameObject("WallHolder") { transform = { position = Vector3.zero } };
			return wallHolder;
		}

		/// <summary>
		/// Draws the selected 3d target wall / list of wall3ds into a 2 dimensional form.
		/// </summary>
		/// <param name="walls">Walls.</param>
		/// <param name="holder">Holder.</param>
		public static void DrawWalls(ICollection<WallReference> walls, Transform holder)
		{
			foreach (WallReference wallReference in walls)
			{
				if (wallReference.outlineVertices.Length == 0)
				{
					Debug.LogWarning(wallReference.entity.core.gameObject.name + " has invalid vert count");
					continue;
				}

				CreateFullWallViews(wallReference, holder);
			}
		}

		/// <summary>
		/// Updates the opening references.
		/// </summary>
		/// <param name="wallRef">Wall reference.</param>
		/// <param name="structure">Sketch structure, basis of reference.</param>
		public static void UpdateOpeningReferences(WallReference wallRef, W2DStructure structure)
		{
			var selectables = structure.selectables;
			var wall3D = wallRef.wall;

			for (int j = 0; j < wall3D.openings.Count; j++)
			{
				Opening op = wall3D.openings[j];

				for (int i = 0; i < selectables.Count; i++)
				{
					Selectable selectable = selectables[i];
					SceneTrackers.HasUpdated(op);

					if (op.door != null)
					{
						DoorReference door = selectable.GetDoor();
						if (door == null || op.door != door.door) continue;
						 CreateDoorRepresentations.UpdateDoorReference(door, structure.initialCam.unityCamera);
					}
					else if (op.window != null)
					{
						WindowReference window = selectable.GetWindow();
						if (window == null || op.window != window.window) continue;
						CreateWindowRepresentations.UpdateWindowReference(window);
					}
					else if (op.emptyOpening != null)
					{
						EmptyOpeningReference emptyOpening = selectable.GetEmptyOpening();
						if (emptyOpening == null || op.emptyOpening != emptyOpening.opening.emptyOpening) continue;
						CreateEmptyOpeningRepresentation.UpdateOpeningReference(emptyOpening, structure.initialCam.unityCamera);
					}
				}
			}
		}

		/// <summary>
		/// Draws the wall into its full representation.
		/// </summary>
		/// <param name="wall2D">Wall2D.</param>
		/// <param name="wallHolder">Wall holder.</param>
		public static View2D CreateFullWallViews(WallReference wallReference, Transform wallHolder)
		{
			if (wallHolder == null || wallReference == null)
			{
				return null;
			}

			var minimapWall = View2D.CreateNew(wallHolder.transform, wallReference.entity, sharedMaterial);
			minimapWall.GetTransform().FollowParentYAxis();
			wallReference.wall2D = minimapWall;
			wallReference.wall2DCollider = minimapWall.GetGameObject().AddComponent<MeshCollider>();
			minimapWall.GetGameObject().layer = UnityLayer.Sketch;
			UpdateWallReference(wallReference);

			return minimapWall;
		}

		/// <summary> Generates the 2d version of the wall using PolyMeshes, </summary>
		/// <param name="wallReference"> The wall reference. </param>
		public static void UpdateWallReference(WallReference wallReference)
		{
			if (wallReference.wall2D == null)
			{
				return;
			}
			var pm = new PolyMesh(null, -1);
			wallReference.wall.CreateWallTopMesh(pm, 0, false, true, false, true, -1);
			var filter = wallReference.wall2D.visible.filter;
			var mesh = filter.sharedMesh;
			if (mesh == null)
				mesh = new Mesh();
			else
				mesh.Clear();
			pm.LocalTransform(wallReference.wall.transform);
			mesh = pm.Triangulate(mesh, 0.001f);
			filter.sharedMesh = mesh;
			wallReference.wall2DCollider.sharedMesh = mesh;

			MeasureView measureView = BaseEntity.GetComponent<MeasureView>(wallReference.entity);
			if (measureView != null)
			{
				measureView.measurable.Refresh();

				HashSet<Wall> walls = new HashSet<Wall>();
				WallMeasurable measurable = measureView.measurable as WallMeasurable;

				foreach (WallVec wallVec in measurable.wall.wallVecs)
				{
					if (wallVec.StartOfSpan() != wallVec.EndOfSpan(WhichEnd.End, null, null))
					{
						WallVec v = wallVec.NextInSpan(WhichEnd.End);
						if (v != null)
						{
							while (v != null)
							{
								if (!walls.Contains(v.wall))
									walls.Add(v.wall);

								v = v.NextInSpan(WhichEnd.End);
							}
						}
						else
						{
							v = wallVec.PrevInSpan();
							while (v != null)
							{
								if (!walls.Contains(v.wall))
									walls.Add(v.wall);

								v = v.PrevInSpan();
							}
						}

					}

					if (walls.Count > 0)
					{
						List<WallReference> wallReferences = measurable.sketcher.walls;
						for (int i = 0; i < wallReferences.Count; i++)
						{
							if (walls.Contains(wallReferences[i].wall))
							{
								MeasureView measurement = BaseEntity.GetComponent<MeasureView>(wallReferences[i].entity);
								if (measurement != null) measurement.measurable.Refresh();
							}
						}
					}

					walls.Clear();
				}
			}
		}
		
		/// <summary>
		/// Determines whether this instance is diagonal.
		/// </summary>
		/// <returns><c>true</c> if this instance is diagonal; otherwise, <c>false</c>.</returns>
		public bool IsDiagonal()
		{
			Vector3 dir = wall.GetDirection();
			return (!Utils.AlmostParallel(dir, Vector3.right, 0.001f) && !Utils.AlmostParallel(dir, Vector3.forward, 0.001f));
		}

		#endregion

		#region Destroying Wall

		/// <summary>
		/// Destroys the wall3d.
		/// </summary>
		public void Destroy()
		{
			BaseEntity.DestroyEntity(entity);
			BaseEntity.DestroyEntity(wall2D.entity);
			Utils.DestroyObject(wall2D.entity.GetGameObject(), true, false);
		}

		#endregion

		#region Wall Material Properties

		/// <summary>
		/// The shared material.
		/// </summary>
		private static Material mSharedMaterial;

		/// <summary>
		/// The shared material.
		/// </summary>
		/// <value>The shared material.</value>
		public static Material sharedMaterial
		{
			get
			{
				mSharedMaterial = W2DUtils.CreateUnlitMaterial(MainSystem.userPrefs.defaultWallLineColour);
				return mSharedMaterial;
			}
		}

		/// <summary>
		/// The shared highlight material.
		/// </summary>
		private static Material mSharedHighlightMaterial;

		/// <summary>
		/// Gets the shared highlight material.
		/// </summary>
		/// <value>The shared highlight material.</value>
		public static Material sharedHighlightMaterial
		{
			get
			{
				if (mSharedHighlightMaterial == null)
				{
					Color color = Color.yellow;
					color.a = 0.65f;
					mSharedHighlightMaterial = W2DUtils.CreateUnlitTransparentMaterial(color);
				}

				return mSharedHighlightMaterial;
			}
		}

		/// <summary>
		/// The shared ghost material.
		/// </summary>
		private static Material mSharedGhostMaterial;

		/// <summary>
		/// The shared ghost material.
		/// </summary>
		/// <value>The shared ghost material.</value>
		public static Material sharedGhostMaterial
		{
			get
			{
				if (mSharedGhostMaterial == null)
					mSharedGhostMaterial = W2DUtils.CreateUnlitMaterial(Color.Lerp(Color.gray, Color.white, 0.75f));
				return mSharedGhostMaterial;
			}
		}
		#endregion
	}
}
