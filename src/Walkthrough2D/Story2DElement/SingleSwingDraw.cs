/*
 * Draws a single-swing door symbol for the 2D plan: a straight leaf line and an arc, both
 * Vectrosity lines drawn through the holder transform. Create instantiates the prefab from
 * Resources, stores size, mirroring and position, then scales the canvas and measures the object's
 * bounds. DrawNow then builds the lines at a fixed reference pose before moving the object to its
 * target and applying the mirror scale. The two materials are shared by every instance, while each
 * instance owns its two lines and destroys them in OnDestroy.
 */
using Vectrosity;
using UnityEngine;

using System.Collections.Generic;

public class SingleSwingDraw : MonoBehaviour
{
	[SerializeField]
	private Vector2 _size = Vector2.one;
	private Vector3 _position = Vector3.zero;
	[SerializeField]
	private Transform holder;
	[SerializeField]
	private Transform canvas3D;
	[SerializeField]
	private Texture2D _curveLineTexture;
	[SerializeField]
	private Texture2D _doorLineTexture;
	[SerializeField]
	private bool _mirrorHorizontal;
	[SerializeField]
	private bool _mirrorVertical;

	private Vector3 min;
	private Vector3 max;

	private VectorLine doorLine;
	private VectorLine curveLine;
	private static Material sharedDoorMaterial;
	private static Material sharedArcMaterial;
	private bool showBackground = false;

	public float bottom { get; private set; }
	public float top { get; private set; }
	public float left { get; private set; }
	public float right { get; private set; }

	/// <summary>
	/// The leaf opens at 60 degrees, so verticalOffset = cos 60 = 0.5 and horizontalOffset = sin 60
	/// ≈ 0.866, applied to x and z respectively.
	/// </summary>
	private static readonly float targetAngle = 60;
	private static readonly float verticalOffset = Mathf.Cos(targetAngle * Mathf.Deg2Rad);
	private static readonly float horizontalOffset = Mathf.Sin(targetAngle * Mathf.Deg2Rad);

	private static GameObject singleSwingPrefab;
	void Awake()
	{
		// The materials are loaded once per class and cloned from the resource, so changes to them
		// stay off the loaded asset, and the arc gets its own copy apart from the door line.
		if (sharedDoorMaterial == null)
		{
			sharedDoorMaterial = Resources.Load<Material>("Minimap/LineMat");
			sharedDoorMaterial = new Material(sharedDoorMaterial);
			sharedArcMaterial = new Material(sharedDoorMaterial);
		}

		// The leaf is 8 wide and the arc 2 wide; the list capacities of 2 and 36 are only initial
		// sizes.
		doorLine = new VectorLine("DoorLine", new List<Vector3>(2), 8);
		doorLine.color = MainSystem.userPrefs.defaultWallLineColour;
		doorLine.joins = Joins.Weld;

		curveLine = new VectorLine("CurveLine", new List<Vector3>(36), 2);
		curveLine.color = MainSystem.userPrefs.defaultWallLineColour;
		curveLine.smoothWidth = true;
		curveLine.joins = Joins.Weld;

		doorLine.material = sharedDoorMaterial;
		curveLine.material = sharedArcMaterial;
	}

	void Start()
	{
		// showBackground starts false and is never changed here, so the prefab's background mesh
		// stays hidden.
		GetComponentInChildren<MeshRenderer>().enabled = showBackground;
	}

	public void AssignLayer(int layer)
	{
		var transforms = GetComponentsInChildren<Transform>();
		foreach (var tf in transforms)
			tf.gameObject.layer = layer;

		doorLine.layer = layer;
		curveLine.layer = layer;
	}

	public static SingleSwingDraw Create(Vector3 worldPosition, Vector2 size, bool mirrorHorizontal = false, bool mirrorVertical = false)
	{
		if (singleSwingPrefab == null)
			singleSwingPrefab = Resources.Load<GameObject>("Minimap/SingleSwing");

		var go = Instantiate(singleSwingPrefab);
		var sd = go.GetComponent<SingleSwingDraw>();
		sd._size = size;
		sd._mirrorHorizontal = mirrorHorizontal;
		sd._mirrorVertical = mirrorVertical;
		// Height is flattened to 0 so the symbol lies on the plan plane.
		worldPosition.y = 0;
		sd._position = worldPosition;

		sd.SetSize(size);

		sd.DrawNow();

		return sd;
	}

	public void SetMirror(bool mirrorHorizontal, bool mirrorVertical)
	{
		_mirrorHorizontal = mirrorHorizontal;
		_mirrorVertical = mirrorVertical;
		SetupMirror();
	}

	private void GenerateLines()
	{
		// The pivot is the left-bottom corner of the measured bounds, lifted 0.1 above the holder,
		// and the leaf length is the width of those bounds.
		Vector3 center = holder.position;
		center.x = left;
		center.z = bottom;
		center.y += 0.1f;

		float length = Mathf.Abs (right - left);

		// For example, a width of 1 puts the leaf tip 0.5 along x and about 0.866 along z from the
		// pivot.
		Vector3 next = holder.position;
		next.x = center.x + (verticalOffset * length);
		next.z = center.z + (horizontalOffset * length);
		next.y += 0.1f;

		doorLine.points3 = new List<Vector3>(2) { center, next };
		doorLine.Draw3D();

		float backAngle = Mathf.Abs(targetAngle);
		float frontAngle = 90 - backAngle;

		// With targetAngle at 60, frontAngle is 30 and startAngle is 90, so the arc has a radius
		// equal to the width and spans from 30 to 90 degrees.
		float startAngle = targetAngle + (90 - backAngle);
		curveLine.MakeArc (center, Vector3.up, length, length, frontAngle, startAngle);
		curveLine.Draw3D();
	}

	void DrawNow()
	{
		// drawTransform makes both lines follow the holder, so mirroring the holder later also
		// flips the drawn lines. The lines are generated at the reference position with unit
		// scale, and only after that is the object moved to its target and the mirror applied.
		doorLine.drawTransform = curveLine.drawTransform = holder;
		transform.position = new Vector3(0, 0.2f, 0);
		holder.localScale = Vector3.one;
		GenerateLines();
		transform.position = _position;
		SetupMirror();
		curveLine.texture = _curveLineTexture;
		doorLine.texture = _doorLineTexture;
	}

	void SetSize(Vector2 size)
	{
		_size = size;
		// forward plus size gives (size.x, size.y, 1), which keeps the canvas depth at 1.
		canvas3D.localScale = Vector3.forward + (Vector3)size;
		SetBounds();
	}

	void SetupMirror()
	{
		var mirrorScale = Vector3.one;
		mirrorScale.x = _mirrorHorizontal ? -1 : 1;
		mirrorScale.z = _mirrorVertical ? -1 : 1;
		// A negative x or z scale flips the holder, and with it the lines drawn through it.
		holder.localScale = mirrorScale;
	}

	void SetBounds()
	{
		Vector3 min, max;
		// Only x and z of the bounds are kept: x gives left and right, and z gives bottom and top
		// on the plan.
		Utils.GetTotalBounds(out min, out max, transform);
		bottom = min.z;
		top = max.z;
		left = min.x;
		right = max.x;
	}

	void OnDestroy()
	{
		// The lines are owned per instance and destroyed with it, while the shared static
		// materials are kept.
		VectorLine.Destroy(ref doorLine);
		VectorLine.Destroy(ref curveLine);
	}
}
