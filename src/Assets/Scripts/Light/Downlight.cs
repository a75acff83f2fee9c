/*
 * Runs one ceiling light. It finds the child Light and the "LightGeom" child, then keeps the
 * component in a static doubly linked list of lights that are on, meaning lights on the camera's
 * current storey while 3D is shown. UpdateOnOff decides whether the light joins or leaves that
 * list. FadeAll walks the list and, by squared camera distance, activates each light's GameObject
 * and dims its Light and geometry colour. Destroying a light unlinks it, so the list never holds
 * dead objects.
 */
using System.Collections.Generic;
using UnityEngine;

public class Downlight : MonoBehaviour
{
	public const int maxAccessibleDepthForLights = 1;	// allow lit from (+1) storey above

	GameObject lightGeom = null;
	GameObject lightObj = null;
	Color color;
	/// <summary>
	/// Material for the geometry child; FadeAll compares its colour with the new one and calls Set
	/// only when they differ.
	/// </summary>
	MaterialReference materialRef;

	void Start()
	{
		materialRef = new MaterialReference();
		materialRef.Set("Unlit White", Color.white, null);
		color = Color.white;
		foreach (Transform tr in transform)
		{
			Light light = tr.GetComponent<Light>();
			if (light != null)
			{
				this.lightObj = tr.gameObject;
				// The Light starts black and stays dark until FadeAll gives it a colour.
				color = light.color = Color.black;
			}
			if (tr.gameObject.name == "LightGeom")
				this.lightGeom = tr.gameObject;
		}

		// Runs after the children are found; an off result also deactivates this GameObject.
		UpdateOnOff();
	}

	~Downlight()
	{
		RemoveFromOnList();
	}

	private void OnDestroy()
	{
		RemoveFromOnList();
	}

	#region Main On List
	/// <summary>
	/// List ends shared by every Downlight; nextOn and prevOn link the members.
	/// </summary>
	static Downlight firstOn = null;
	static Downlight lastOn = null;
	Downlight nextOn = null;
	Downlight prevOn = null;

	public static void LogOnList()
	{
		Utils.Log(" " + NumOnLights() + " lights are on:");
		for (Downlight light = Downlight.firstOn; light != null; light = light.nextOn)
		{
			string s = "  " + Utils.GetUniquePath(light.gameObject);
			if (!light.IsOn())
				s += ", ERROR! IsOn() returned false";
			Utils.Log(s);
		}
	}
	/// <summary>
	/// Returns null when Start found no child with a Light.
	/// </summary>
	public Light GetLight() {
        if (lightObj == null) {
            return null;
        }

		return lightObj.GetComponent<Light>();
	}
	public bool IsOn()
	{
		// The head is the only member with no prevOn, since AddToOnList always sets prevOn to the
		// old tail, so this tests membership in constant time.
		return firstOn == this || prevOn != null;
	}

	public static int NumLights()
	{
		CameraController view = CameraController.self;
		int count = 0;

		Downlight light = null;
		ArchRoom room = null;
		int downlightIndex = 0;

		// Counts every light the camera controller's iteration returns, on or off, starting from
		// null and stopping at the first null.
		while ((light = view.ForEachDownlight(light, ref room, ref downlightIndex)) != null)
			++count;

		return count;
	}
	public static int NumOnLights()
	{
		int count = 0;
		for (Downlight light = Downlight.firstOn; light != null; light = light.nextOn)
			++count;
		return count;
	}

	public static int NumEnabledLights()
	{
		int count = 0;
		for (Downlight light = Downlight.firstOn; light != null; light = light.nextOn)
            if (light.gameObject.activeSelf) {
				// Lights that FadeAll deactivated for being past the hide distance are left out of
				// this count.
				++count;
			}
		return count;
	}

	// remove this from the inUse list
	public void RemoveFromOnList()
	{
		if (IsOn())
		{
			// Unlinks in constant time: for A, B, C, removing B sets A.nextOn to C and C.prevOn to
			// A.
			if (this.prevOn != null)
				this.prevOn.nextOn = this.nextOn;
			else
				firstOn = this.nextOn;

			if (this.nextOn != null)
				this.nextOn.prevOn = this.prevOn;
			else
				lastOn = this.prevOn;

			// Clearing both links makes IsOn false again for a non-head node.
			this.prevOn = this.nextOn = null;
		}
	}

	// add this to the inUse list
	public void AddToOnList()
	{
		// The guard stops a light from being linked twice; new lights go at the tail.
		if (!IsOn())
		{
			if (lastOn == null)
				firstOn = this;
			else
				lastOn.nextOn = this;

			prevOn = lastOn;
			lastOn = this;
		}
	}

	public void TurnOn(bool on)
	{
		if (on)
		{
			AddToOnList();
			CameraController.self.OnMoved();
		}
		else
		{
			RemoveFromOnList();
			// Turning on does not reactivate the GameObject; FadeAll does that by distance.
			gameObject.SetActive(false);
		}
	}

	public void UpdateOnOff(Storey storey = null)
	{
		CameraController cameraController = CameraController.self;
		if( storey == null )
			storey = cameraController.GetStorey(gameObject);

		TurnOn( cameraController.has3D && storey == cameraController.currentStorey );
	}

    private static float GetMaxBrightness()
    {
        var maxLightBrightness = CameraController.self.settings.downlightBrightness;

        if(maxLightBrightness != null)
        {
            return maxLightBrightness.FloatValue;
        }

        // With no brightness setting, lights use full brightness.
        return 1;
    }

    public static void FadeAll()
	{
		CameraController cameraController = CameraController.self;
		if (!cameraController.has3D || cameraController.currentStorey == null)
			return;

		var maxLightBrightness = GetMaxBrightness();

		float maxDist = cameraController.downlightHideDist;
		// Squared distances avoid a square root per light; Sqrt is taken only inside the fade
		// band.
		maxDist *= maxDist;

		float fadeStart = cameraController.downlightFadeDist;
		float fadeStartSquared = fadeStart * fadeStart;

		float fadeEnd = cameraController.downlightOffDist;
		float fadeEndSquared = fadeEnd * fadeEnd;

		Vector3 cameraPos = cameraController.currentStorey.GetCameraPos();
		for (Downlight light = Downlight.firstOn; light != null; light = light.nextOn)
		{
			float distSquared;
			if (cameraController.has3D)
				distSquared = (light.transform.position - cameraController.transform.position).sqrMagnitude;
			else
				distSquared = float.MaxValue;

			bool proximityActive = distSquared < maxDist;
			light.gameObject.SetActive(proximityActive);

			float alpha;
			bool changeColor;
			alpha = 0f;

            // Alpha is 1 within fadeStart and 0 past fadeEnd. For fadeStart 5, fadeEnd 10 and
            // distance 7, distSquared 49 lies between 25 and 100, so alpha is Utils.Ratio(7, 10,
            // 5).
            changeColor = distSquared < fadeEndSquared;
            if (changeColor) { // within lightOffDist
				alpha = 1f;
				if (distSquared > fadeStartSquared) { // within lightFadeDist
					alpha = Utils.Ratio(Mathf.Sqrt(distSquared), fadeEnd, fadeStart);
				}
			}

            Color color = Color.black;
            if (light.lightObj != null) {
                light.lightObj.SetActive(changeColor);
                if (changeColor) {
                    light.color = Color.white;

                    // Opacity
                    alpha *= maxLightBrightness;

                    color = light.color;
                    light.GetLight().color = color * alpha;
                }
            }

            // The geometry shows black when out of range and white otherwise.
            if (light.lightGeom != null && color != (Color)light.materialRef.color)
                light.materialRef.Set(light.materialRef.id, color, light.lightGeom);
		}
	}

	public void ToggleMeshRenderer(bool isEnabled) {
		if (transform == null) {
			return;
		}

        //Can't use GetComponentsInChildren because that would get the parent
        foreach (Transform childTransform in transform) {
			// Only direct children are visited, one level deep.
			MeshRenderer renderer = childTransform.GetComponent<MeshRenderer>();
			if (renderer != null) {
				renderer.enabled = isEnabled;
			}
        }
	}

	#endregion
}
