using UnityEngine;

namespace Walkthrough2D
{
	/// <summary>
	/// The orthographic camera of a 2D view, looking straight down on the plan.
	/// </summary>
	public sealed class MmCamera : BaseComponent
	{
		/// <summary>
		/// Extra room kept around the bounds framed by SetOrthoCameraFromBounds.
		/// </summary>
		const float BOUNDS_MARGIN = 1.1f;

		/// <summary>
		/// Height kept between the top of the framed bounds and the camera.
		/// </summary>
		const float HEIGHT_ABOVE_BOUNDS = 10f;

		public Camera unityCamera { get; private set; }

		public Transform transform
		{
			get { return this.GetTransform(); }
		}

		public float orthographicSize
		{
			get { return unityCamera.orthographicSize; }
			set { unityCamera.orthographicSize = value; }
		}

		public Vector3 position
		{
			get { return transform.position; }
			set { transform.position = value; }
		}

		/// <summary>
		/// Creates the camera entity and its game object, orthographic and looking down.
		/// </summary>
		public static MmCamera Create(string name)
		{
			var entity = BaseEntity.Create();
			var mmCamera = entity.AddComponent<MmCamera>();
			var cameraObject = new GameObject(name);
			entity.core.SetCore(cameraObject);

			var camera = cameraObject.AddComponent<Camera>();
			camera.orthographic = true;
			cameraObject.AddComponent<UnityEngine.EventSystems.PhysicsRaycaster>().eventMask = UnityLayer.DimensionMask;	// taps reach the dimension labels
			mmCamera.unityCamera = camera;
			mmCamera.RotateToTopDownView();
			return mmCamera;
		}

		public void RotateToTopDownView()
		{
			transform.rotation = Quaternion.Euler(90f, 0f, 0f);
		}

		/// <summary>
		/// Centres the camera over the bounds (seen from above) and sizes it so that they fit the view.
		/// </summary>
		public void SetOrthoCameraFromBounds(Bounds bounds)
		{
			float aspect = unityCamera.aspect > 0f ? unityCamera.aspect : 1f;
			Vector3 extents = bounds.extents;
			float size = Mathf.Max(extents.z, extents.x / aspect) * BOUNDS_MARGIN;
			orthographicSize = Mathf.Max(size, ZoomPanState.MIN_ORTHO_SIZE);

			Vector3 center = bounds.center;
			float height = Mathf.Max(position.y, bounds.max.y + HEIGHT_ABOVE_BOUNDS);
			position = new Vector3(center.x, height, center.z);
		}

		/// <summary>
		/// Bounds of every renderer under the transform (the transform's position when there is none).
		/// </summary>
		public static Bounds GetStructureBounds(Transform structure)
		{
			var bounds = new Bounds(structure.position, Vector3.zero);
			bool hasBounds = false;
			foreach (var renderer in structure.GetComponentsInChildren<Renderer>())
			{
				if (!hasBounds)
				{
					bounds = renderer.bounds;
					hasBounds = true;
				}
				else
				{
					bounds.Encapsulate(renderer.bounds);
				}
			}
			return bounds;
		}

		/// <summary>
		/// Height at which a perspective camera with this camera's field of view, looking down on the plane at
		/// the elevation, sees as much as this orthographic camera does.
		/// </summary>
		public static float GetCameraYPositionFromOrthographicSize(Camera camera, float elevation)
		{
			float halfAngle = camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
			return elevation + camera.orthographicSize / Mathf.Tan(halfAngle);
		}
	}
}
