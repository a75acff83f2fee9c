/*
 * Draws a flat ring-shaped rotation handle with inner and outer shadow quads, keeps it on the
 * selected scene object, and sizes it to that object. Awake builds the meshes and Start caches the
 * shared materials and sets the idle colour. While the widget is active, each LateUpdate moves it
 * onto the followed object and then rescales the ring and shadows from objectRadius. Raycast
 * accepts pointer hits only on the ring's band. Grab and Release switch the colour, and Release
 * also refreshes the object's snap and the scale widget.
 */
using UnityEngine;

public class RotationWidget : MonoBehaviour {
	public Transform innerShadow;
	public Transform outerShadow;
	[Tooltip("Preferred aspect ratio for arrows")]
	public float arrowAspect = 6.65f;
	[Tooltip("Width of the ring")]
	public float ringWidth = 0.3f;
	public float shadowWidth = 0.15f;
	[HideInInspector]
	public float yOffset;
	Material material;
	Material innerMaterial;
	Material outerMaterial;
	/// <summary>
	/// Horizontal radius of the followed object. It stays 0 until UpdateObjectRadius runs, so the
	/// ring starts at the centre.
	/// </summary>
	float objectRadius;
	bool isGrabbed = false;
	/// <summary>
	/// In 2D mode FollowSelectedObject does not overwrite this, so there it comes only from
	/// SetObjectToFollow.
	/// </summary>
	GameObject _selectedObj;

	public void Awake() {
		CreateMeshes();
	} // Awake

	public void Start() {
		var renderer = GetComponent<MeshRenderer>();
		// These are shared materials, so the colours and radii set later reach every renderer
		// using them.
		material = renderer.sharedMaterial;

		renderer = innerShadow.GetComponent<MeshRenderer>();
		innerMaterial = renderer.sharedMaterial;
		outerMaterial = outerShadow.GetComponent<MeshRenderer>().sharedMaterial;
		ApplyTheme(false);
	} // Start

	public void CreateMeshes() {
		// Two quads together cover x and z from -1 to 1, split at z = 0. The later localScale of
		// oRad puts the square's edge at the outer radius.
		Mesh mesh = new Mesh();
		mesh.vertices = new Vector3[] {
			new Vector3(-1, 0, 0),
			new Vector3(-1, 0, 1),
			new Vector3( 1, 0, 1),
			new Vector3( 1, 0, 0),

			new Vector3(-1, 0,-1),
			new Vector3(-1, 0, 0),
			new Vector3( 1, 0, 0),
			new Vector3( 1, 0,-1)
		};
		mesh.uv = new Vector2[] {
			new Vector2(1, 0),
			new Vector2(1,-1),
			new Vector2(-1,-1),
			new Vector2(-1,0),

			new Vector2(-1,-1),
			new Vector2(-1,0),
			new Vector2(1, 0),
			new Vector2(1,-1)
		};
		mesh.triangles = new int[] { 0,1,2, 0,2,3,
									 4,5,6, 4,6,7};
		Utils.SetObjectMesh(gameObject, mesh, null);

		// One quad is shared by both shadow objects.
		mesh = new Mesh();
		mesh.vertices = new Vector3[] {
			new Vector3(-1, 0,-1),
			new Vector3(-1, 0, 1),
			new Vector3( 1, 0, 1),
			new Vector3( 1, 0,-1)
		};
		mesh.uv = new Vector2[] {
			new Vector2(-1,-1),
			new Vector2(-1, 1),
			new Vector2(1,  1),
			new Vector2(1, -1)
		};
		mesh.triangles = new int[] { 0,1,2, 0,2,3 };
		Utils.SetObjectMesh(innerShadow.gameObject, mesh, null);
		Utils.SetObjectMesh(outerShadow.gameObject, mesh, null);
	} // CreateMeshes

	public void ApplyTheme(bool grabbed) {
		Color color;
		if (grabbed) {
			color = UITheme.model.scene_colors.element_selected.color;
		} else {
			color = UITheme.model.scene_colors.scene_widgets.color;
		}
		material.SetColor("_Color", color);
	} // ApplyTheme

	public void Grab() {
		isGrabbed = true;
		ApplyTheme(true);
	} // Grab

	public void Release() {
		isGrabbed = false;
		ApplyTheme(false);
		UpdateObjectSnap();
	} // Release

	/// <summary>
	/// Intersects the ray with a horizontal plane at the widget's height and accepts only points
	/// between objectRadius and objectRadius + ringWidth. With radius 1 and width 0.3, hits at 1.2
	/// pass, while hits at 0.9 or 1.4 fail.
	/// </summary>
	public bool Raycast(Ray ray, out RaycastHit hit, float maxDist = Mathf.Infinity) {
		hit = new RaycastHit();
		Plane plane = new Plane(Vector3.up, new Vector3(0, transform.position.y, 0));
		float dist;
		if (!plane.Raycast(ray, out dist))
			return false;
		if (dist > maxDist)
			return false;
		hit.point = ray.GetPoint(dist);
		hit.distance = dist;
		float sqrDist = (hit.point - transform.position).sqrMagnitude;
		if (sqrDist < objectRadius*objectRadius)
			return false;
		float r1 = objectRadius + ringWidth;
		if (sqrDist > r1*r1)
			return false;
		return true;
	} // Raycast

	public void UpdateObjectRadius(GameObject obj) {
		BaseObject baseObject = obj.GetComponent<BaseObject>();
		var objectInfo = baseObject as ObjectInfo;
		var polygonObject = baseObject as PolygonObject;

		Vector3 size;
		float radius = 1;
		if (objectInfo != null) {
			// The half-diagonal of the footprint with height ignored: dimensions (2,1,2) give
			// about 1.414.
			size = objectInfo.dimensions/2;
			size.y = 0;
			radius = size.magnitude;
		} else if (polygonObject != null) {
			radius = polygonObject.GetRadius();
		} else {
			// Used when the object has no BaseObject, or one that is neither type.
			Vector3 bmin, bmax;
			Utils.GetBBox(obj, out bmin, out bmax);
			size = (bmax - bmin)/2;
			size.y = 0;
			radius = size.magnitude;
		}	
		objectRadius = radius;
	} // UpdateObjectRadius

	public void UpdateObjectRadius() {
		// Reads the camera's selection, not _selectedObj.
		GameObject obj = CameraController.self.selectedObj;
		if (obj == null)
			return;
		UpdateObjectRadius(obj);
	}

	void UpdateObjectSnap() {
		if (_selectedObj != null) {
			ObjectInfo objectInfo = _selectedObj.GetComponent<ObjectInfo>();
			if (objectInfo != null) {
				objectInfo.UpdateSnap(true, false, true);
			}
			CameraController.self.scaleWidget.UpdateOrigTransform();
			CameraController.self.scaleWidget.UpdateWidget();
		}
	}

	public void SetObjectToFollow(GameObject obj) {
		_selectedObj = obj;
	} // SetObjectToFollow

	public void FollowSelectedObject() {
		if (!CameraController.self.is2DMode)
		{
			_selectedObj = CameraController.self.selectedObj;	
		}
		
		if (_selectedObj != null && gameObject.activeSelf) {
			GameObject obj = _selectedObj;

			// While grabbed, the position stays frozen but the rotation below still follows the
			// object.
			if (!isGrabbed) {
				Vector3 pos;
				var holeObject = obj.GetComponent<HoleObject>();
				if (holeObject != null) {
					// For holes the radius is recomputed on every frame, and the widget sits 0.001
					// off the surface along the hole's normal.
					UpdateObjectRadius();
					pos = holeObject.GetWorldCentre() + 0.001f*holeObject.norm;
				} else {
					pos = obj.transform.position;
					pos.y += yOffset + 0.001f;
					Storey selectedStorey = CameraController.self.GetStorey(obj);
					if (selectedStorey != null) { // fix for have widget show up "on the floor" of higher storeys that don't have floor attached (i.e. is in mid air)
						float floorPos = selectedStorey.GetElevation(); 
						if (pos.y < floorPos) // if below the floor, then make it at the floor level
							pos.y = floorPos + 0.001f;
						if (CameraController.IsOnCeiling(obj)) { // if on the ceiling, then make it show below the ceiling
							float ceilingPos = floorPos + selectedStorey.GetCeilingHeight();
							if (pos.y > ceilingPos - 0.001f)
								pos.y = ceilingPos - 0.001f;
						}
					}
					
				}
				transform.localPosition = pos;
			}
			transform.eulerAngles = obj.transform.eulerAngles;
		}
	} // FollowSelectedObject

	public void UpdateWidget() {
		float rad = objectRadius;
		float oRad = rad + ringWidth;
		// The mesh spans -1 to 1, so the ring's radii are given as fractions of oRad: with rad 1
		// and oRad 1.3 they are about 0.77 and 1.
		float scale = oRad;
		transform.localScale = new Vector3(scale, scale, scale);
		material.SetFloat("_MinRadius", rad/scale);
		material.SetFloat("_MaxRadius", oRad/scale);
		// With rad 1 and ringWidth 0.3: 2.3·π/0.3 ≈ 24.09, then /6.65 ≈ 3.62, /2 ≈ 1.81, which
		// rounds to 2, times 2 gives 4. The count is always even and at least 2.
		float numRepeats = Mathf.Round(((rad + oRad)*Mathf.PI / ringWidth) / arrowAspect / 2) * 2;
		if (numRepeats < 2) numRepeats = 2;
		material.SetFloat("_NumRepeats", numRepeats);

		float rad1 = oRad + shadowWidth;
		float scale1 = rad1 / scale;
		// The outer shadow's band runs from oRad/rad1 up to 1, for example 1.3/1.45 ≈ 0.9.
		outerShadow.localScale = new Vector3(scale1,scale1,scale1);
		scale1 = rad1;
		outerMaterial.SetFloat("_MinRadius", oRad/scale1);
		outerMaterial.SetFloat("_MaxRadius", rad1/scale1);

		float rad0 = rad - shadowWidth;
		float scale0 = rad / scale;
		innerShadow.localScale = new Vector3(scale0,scale0,scale0);
		scale0 = rad;
		// MinRadius is 1 and MaxRadius is (rad − shadowWidth)/rad, for example 0.85 when rad is 1.
		innerMaterial.SetFloat("_MinRadius", rad/scale0);
		innerMaterial.SetFloat("_MaxRadius", rad0/scale0);

		// While rotating, this keeps the scale widget aligned with the object's changing
		// transform.
		if (isGrabbed) {
			ScaleWidget sw = CameraController.self.scaleWidget;
			if (sw.gameObject.activeSelf) {
				sw.UpdateOrigTransform();
				sw.UpdateWidget();
			}
		}
	} // UpdateWidget

	void LateUpdate() {
		if (!gameObject.activeSelf)
			return;
		// Moves the widget before resizing it, so both steps use this frame's selection.
		FollowSelectedObject();
		UpdateWidget();
	} // LateUpdate
}
