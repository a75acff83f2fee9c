/*
 * Lets the user place, edit and remove dampness readings as icons in the 3D scene. DampnessData
 * holds one reading: its value, id, time stamp and the surface handler it belongs to.
 * DampnessHandler creates an icon on the first frame the cursor is over a floor, wall side or
 * ceiling. It lifts the icon off the hit surface and, on mouse release, attaches it to that
 * surface's IDampnessHandler. It then opens a floating edit view for the reading. Start must run
 * first because it creates the holder every icon is parented to. A drag begins only when OnDrag is
 * first called from outside; Update then repeats it until the left button is released.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Plain record for one reading; a new instance has id 0, reading 0 and the default DateTime, which
/// EvaluateDampness shows as the normal state.
/// </summary>
public class DampnessData
{
    /// <summary>
    /// Picked by DampnessObject.EvaluateDampness from the reading compared with DAMPNESS_THRESHOLD.
    /// </summary>
    public enum State { normal, valid, invalid };
    public int id { get; set; }
    public float reading { get; set; }
    public DateTime timeStamp { get; set; }
    /// <summary>
    /// Set when the icon is attached, by OnDrop or EstablishDampnessHandler; while null,
    /// DeleteDampness only logs a warning instead of detaching.
    /// </summary>
    public IDampnessHandler dampHandler { get; internal set; }
    public DampnessData()
    {
        this.id = 0;
        this.reading = 0;
        this.timeStamp = new DateTime();
    }

    internal static readonly string TOOLS_FOLDER_PATH = "";
    internal static readonly string ID_NAME = "Dampness_data";
    internal static readonly string ICON_NAME = "Dampness";
    /// <summary>
    /// A reading above 0 up to and including 17 is valid, above 17 is invalid, and 0 or below is
    /// normal.
    /// </summary>
    internal static readonly float DAMPNESS_THRESHOLD = 17f;
    /// <summary>
    /// Loads the texture from Resources on every access; nothing is cached.
    /// </summary>
    internal static UnityEngine.Texture2D TEXTURE_2D { get { return UnityEngine.Resources.Load<Texture2D>("Images/dampness-icon"); } }
    /// <summary>
    /// Exact, case-sensitive comparison, so "Tools/dampness_data" does not match.
    /// </summary>
    internal static bool IsRelatedPath(string path) { return path.Equals("tools/dampness_data"); }
}

public class DampnessHandler : MonoBehaviour
{
    public static float DISTANCE_OFFSET = 0.3f; // The distance between the base object and the dampness object.
    public static float EDIT_VIEW_DISTANCE_OFFSET = 150f; // The offset between the icon's position and the dampness edit view.

    public DampnessEditView dampnessEditView { get; private set; }
    public GameObject dampnessHolder { get; private set; }
    private CameraController _controller { get; set; }

    /// <summary>
    /// The icon being dragged or edited; it is cleared whenever the edit view is hidden, so
    /// selection and a visible edit view go together.
    /// </summary>
    DampnessObject _currentSelectedDampnessObject { get; set; }
    /// <summary>
    /// Searches the holder's children on every access, so it lists only icons still parented there,
    /// and it needs Start to have created the holder.
    /// </summary>
    public DampnessObject[] allDampness { get { return this.dampnessHolder.transform.GetComponentsInChildren<DampnessObject>(); } }

    /// <summary>
    /// True from a drop until the next drag frame, which uses it to close the previous edit view
    /// exactly once.
    /// </summary>
    public bool dropped { get; private set; } = false;

    private bool isDragging { get; set; } = false;
    public bool isMoving { get { return this.isDragging; } }

    // Use this for initialization
    void Start()
    {
        this._controller = MainSystem.shared;
        this._currentSelectedDampnessObject = null;
        this.dampnessHolder = new GameObject("DampnessHolder");
        this.dampnessHolder.transform.position = Vector3.zero;

        this.dropped = false;
        this.isDragging = false;
    }

    // Update is called once per frame
    void Update()
    {
        // Pins the edit view beside the selected icon every frame: it goes to the icon's screen
        // point, then moves 150 units right in anchored space.
        if (this.dampnessEditView != null && this._currentSelectedDampnessObject != null)
        {
            Vector3 screenPos = this._controller.cam.WorldToScreenPoint(this._currentSelectedDampnessObject.transform.position);
            this.dampnessEditView.rect.position = screenPos;
            this.dampnessEditView.rect.anchoredPosition = new Vector2(this.dampnessEditView.rect.anchoredPosition.x + DampnessHandler.EDIT_VIEW_DISTANCE_OFFSET, this.dampnessEditView.rect.anchoredPosition.y);
        }

        // Dragging only starts once OnDrag has been called from outside; after that, each frame
        // moves the icon, and releasing the left button places it.
        if (this.isDragging)
        {
            this.OnDrag();

            if (Input.GetMouseButtonUp(0))
            {
                this.OnDrop();
            }
        }
    }

    public void Show(bool show)
    {
        // Hiding the edit view also clears the current selection.
        this.ShowEditDampnessReadingInputField(false);
        this.dampnessHolder.SetActive(show);
    }

    public void DeleteAll()
    {
        // Destroy is deferred to the end of the frame, so the children can still be walked while
        // they are queued for removal.
        foreach (Transform child in this.dampnessHolder.transform)
        {
            GameObject.Destroy(child.gameObject);
        }

        this.ShowEditDampnessReadingInputField(false);
    }

    #region Drag and Drop Logic
    internal void OnDrag()
    {
        // On the first drag frame after a drop, this closes the edit view left open by the
        // previous placement.
        if (this.dropped)
        {
            this.ShowEditDampnessReadingInputField(false);
            this.dropped = false;
        }

        Ray ray;
        RaycastHit raycastHit;
        bool isValidDropPoint = this.IsValidDropPoint(Input.mousePosition, out ray, out raycastHit);

        // The icon is only created on the first frame the cursor is over a valid surface, so a
        // drag that starts over empty space creates nothing until then.
        if (isValidDropPoint && this._currentSelectedDampnessObject == null)
        {
            DampnessData data = new DampnessData();
            DampnessObject damp = DampnessObject.Create(this._controller.cam, this.dampnessHolder.transform, data);
            damp.transform.position = raycastHit.point;
            damp.transform.position = this.GetPosition(ray, raycastHit);
            // The collider stays off while dragging so the drop raycast passes through the icon
            // and hits the surface behind it.
            damp.EnableCollider(false);
            this._currentSelectedDampnessObject = damp;
            this.dropped = false;
        }
        else if (isValidDropPoint && this._currentSelectedDampnessObject != null)
        {
            // While the cursor is off any valid surface, the icon stays at its last valid
            // position.
            this._currentSelectedDampnessObject.transform.position = this.GetPosition(ray, raycastHit);
        }

        this.isDragging = true;
    }

    internal void OnDrop()
    {
        Ray ray;
        RaycastHit raycastHit;
        bool isValidDropPoint = this.IsValidDropPoint(Input.mousePosition, out ray, out raycastHit);

        if (isValidDropPoint && this._currentSelectedDampnessObject != null)
        {
            IDampnessHandler dampnessHandler;

            // Floor meshes and ceilings carry the handler on their parent; wall sides carry it on
            // the hit object itself.
            if (raycastHit.transform.tag == "FloorMesh" || raycastHit.transform.tag == "Ceiling")
            {
                dampnessHandler = raycastHit.transform.parent.gameObject.GetComponent<IDampnessHandler>();
            }
            else
            {
                dampnessHandler = raycastHit.transform.gameObject.GetComponent<IDampnessHandler>();
            }

            this._currentSelectedDampnessObject.transform.position = this.GetPosition(ray, raycastHit);
            // "F" marks a floor icon, "C" a ceiling icon and an empty label a wall icon;
            // UpdateHeight and EstablishDampnessHandler read this label back.
            this._currentSelectedDampnessObject.SetTypeLabel(raycastHit.transform.tag == "FloorMesh" ? "F" : raycastHit.transform.tag == "Ceiling" ? "C" : "");
            // With no handler, the icon is still placed and editable but stays unattached.
            if (dampnessHandler != null)
            {
                dampnessHandler.AttachDampness(this._currentSelectedDampnessObject);
                this._currentSelectedDampnessObject.dampnessData.dampHandler = dampnessHandler;

            }
            this.ShowEditDampnessReadingInputField(true, this._currentSelectedDampnessObject);
            this._currentSelectedDampnessObject.EnableCollider(true);

            // Flag 2048 is the flag under which DampnessObject.Read builds a fresh icon.
            UndoAction.Add(UndoType.CreateDampness, this._currentSelectedDampnessObject.gameObject, 2048, true);
        }
        else if (!isValidDropPoint && this._currentSelectedDampnessObject != null)
        {
            GameObject.Destroy(this._currentSelectedDampnessObject.transform.gameObject);
            this.ShowEditDampnessReadingInputField(false);
        }

        this.dropped = true;
        this.isDragging = false;
    }

    private bool IsValidDropPoint(Vector3 screenPt, out Ray ray, out RaycastHit raycastHit)
    {
        // Only the nearest hit counts, at unlimited range; it must be tagged FloorMesh, WallSide
        // or Ceiling.
        ray = this._controller.cam.ScreenPointToRay(screenPt);
        return Physics.Raycast(ray, out raycastHit, Mathf.Infinity) && (raycastHit.transform.tag == "FloorMesh" || raycastHit.transform.tag == "WallSide" || raycastHit.transform.tag == "Ceiling");
    }

    /// <summary>
    /// Lifts the hit point off the surface, then clamps it against the hit object's bounding box so
    /// the icon stays over that object.
    /// </summary>
    private Vector3 GetPosition(Ray ray, RaycastHit hit)
    {
        Vector3 min;
        Vector3 max;
        Utils.GetBBox(hit.transform.gameObject, out min, out max);

        Vector3 direction = Vector3.zero;
        Vector3 dampnessPos = Vector3.zero;
        float distanceOffset = DampnessHandler.DISTANCE_OFFSET;

        if (hit.transform.tag == "FloorMesh")
        {
            direction = Vector3.up;
        }
        else if (hit.transform.tag == "Ceiling")
        {
            direction = Vector3.down;
        }
        else if (hit.transform.tag == "WallSide")
        {
            // On walls the icon moves back toward the camera along the ray, by 0.3 × 1.5 = 0.45.
            direction = -ray.direction.normalized;
            distanceOffset = distanceOffset * 1.5f;
        }

        // Example: a floor hit at (2, 0, 3) gives (2, 0.3, 3); a ceiling hit at (2, 3, 3) gives
        // (2, 2.7, 3).
        dampnessPos = direction * distanceOffset + hit.point;

        distanceOffset = 0.9f; // NOTE: 0.9f is the magic number to make sure the icon is within the base object if wall has an outward slant.

        if (hit.transform.tag == "FloorMesh" || hit.transform.tag == "Ceiling")
        {
            float widthOffset = 1.1f; // NOTE: 1.1f is the magic number to make sure the damp icon is visible when the base object is too low.
            // Example with box min.x = -4 and max.x = 5: x is clamped to the range -4.4 to 4.5, so
            // x = 6 becomes 4.5 and x = -5 becomes -4.4; z works the same way.
            if (dampnessPos.x <= min.x * widthOffset) { dampnessPos.x = min.x * widthOffset; }
            if (dampnessPos.x >= max.x * distanceOffset) { dampnessPos.x = max.x * distanceOffset; }
            if (dampnessPos.z <= min.z * widthOffset) { dampnessPos.z = min.z * widthOffset; }
            if (dampnessPos.z >= max.z * distanceOffset) { dampnessPos.z = max.z * distanceOffset; }
        }
        else if (hit.transform.tag == "WallSide")
        {
            // Walls only get an upper cap: with max.y = 3, a y above 2.7 becomes 2.7.
            if (dampnessPos.y > max.y * distanceOffset) { dampnessPos.y = max.y * distanceOffset; }
        }

        return dampnessPos;
    }
    #endregion

    #region Dampness Edit View
    /// <summary>
    /// Creates the edit view on first use; a null dampObj is treated as a request to hide.
    /// </summary>
    public void ShowEditDampnessReadingInputField(bool show, DampnessObject dampObj = null)
    {
        if (this.dampnessEditView == null)
        {
            this.dampnessEditView = DampnessEditView.CreateInstance();
        }

        if (!show || dampObj == null)
        {
            this._currentSelectedDampnessObject = null;
            this.dampnessEditView.gameObject.SetActive(false);
        }
        else
        {
            this.dampnessEditView.gameObject.SetActive(show);
            this.UpdateDampnessView(dampObj);
            this._currentSelectedDampnessObject = dampObj;
        }
    }

    /// <summary>
    /// Re-parents the view to the canvas and refreshes both fields from the icon's data; the
    /// reading field takes up to 6 characters and the time stamp field is read-only.
    /// </summary>
    private void UpdateDampnessView(DampnessObject dampObj)
    {
        RectTransform rect = this.dampnessEditView.rect;

        rect.SetParent(CameraController.self.newCanvas.transform);
        rect.localScale = Vector3.one;
        rect.position = this._controller.cam.WorldToScreenPoint(dampObj.transform.position);

        InputField inputField = this.dampnessEditView.readingInputField.inputField;

        inputField.characterLimit = 6;
        inputField.text = dampObj.dampnessData.reading.ToString();

        this.dampnessEditView.readingInputField.SetToNumberPadDecimal();

        Text txtComp = inputField.textComponent;
        txtComp.horizontalOverflow = HorizontalWrapMode.Overflow;
        txtComp.verticalOverflow = VerticalWrapMode.Overflow;
        txtComp.alignment = TextAnchor.MiddleCenter;
        ApplyTextTheme.ApplyArialH3(txtComp);

        InputField timeStampField = this.dampnessEditView.timeStampInputField.inputField;

        timeStampField.characterLimit = 30;
        timeStampField.text = dampObj.dampnessData.timeStamp.ToString();
        
        Text timeStampTxtComp = timeStampField.textComponent;
        timeStampTxtComp.horizontalOverflow = HorizontalWrapMode.Overflow;
        timeStampTxtComp.verticalOverflow = VerticalWrapMode.Overflow;
        timeStampTxtComp.alignment = TextAnchor.MiddleCenter;
        ApplyTextTheme.ApplyArialH3(timeStampTxtComp);

        this.dampnessEditView.readingInputField.AllowNumbersOnly();

        ApplyButtonTheme.ApplyInputFieldColor(this.dampnessEditView.readingInputField.GetComponent<EInputField>());
        this.dampnessEditView.readingInputField.ActivateInputField();
        ApplyButtonTheme.ApplyInputFieldColor(this.dampnessEditView.timeStampInputField.GetComponent<EInputField>());
        this.dampnessEditView.timeStampInputField.inputField.interactable = false;
        
        // The view is refreshed on every selection and save, so old listeners are removed first;
        // otherwise each click would run once for every earlier refresh.
        this.dampnessEditView.saveBtn.onClick.RemoveAllListeners();
        this.dampnessEditView.clearBtn.onClick.RemoveAllListeners();
        this.dampnessEditView.deleteBtn.onClick.RemoveAllListeners();

        this.dampnessEditView.saveBtn.onClick.AddListener(() => { this.SaveDampnessData(); });
        this.dampnessEditView.clearBtn.onClick.AddListener(() => { this.ClearDampnessData(); });
        this.dampnessEditView.deleteBtn.onClick.AddListener(() => { this.DeleteDampness(); });
    }

    private void DeleteDampness()
    {
        if (this._currentSelectedDampnessObject != null)
        {
            // The undo entry is added before the object is destroyed, with flag 1024, which Read
            // handles by setting skipNextGroup.
            UndoAction.Add(UndoType.DeleteDampness, this._currentSelectedDampnessObject.gameObject, 1024, true);
            this.DeleteDampness(this._currentSelectedDampnessObject);
            this.ShowEditDampnessReadingInputField(false);
        }
    }

    /// <summary>
    /// Detaches the icon from its handler by id, drops its network id and destroys it; unlike the
    /// private overload, it neither adds undo nor touches the edit view.
    /// </summary>
    public void DeleteDampness(DampnessObject dampObj)
    {
        if (dampObj.dampnessData.dampHandler != null)
        {
            dampObj.dampnessData.dampHandler.RemoveDampness(dampObj.dampnessData.id);
        }
        else
        {
            Debug.LogWarning("ArchRoom that handles this dampness cannot be found.");
        }
        Multiplayer.RemoveNetId(dampObj.gameObject);
        GameObject.Destroy(dampObj.gameObject);
    }

    /// <summary>
    /// Asks before saving; both answers store the typed reading, and only "Yes" also stamps the
    /// current local time.
    /// </summary>
    public void SaveDampnessData()
    {
        if (this._currentSelectedDampnessObject != null)
        {
            PopupUtility.PopupParameters parameters = PopupUtility.CreateParameters();
            parameters.headerTitle = "Hold On!";
            parameters.description = "Do you want to update the time stamp";

            parameters.btn1Str = "No";
            parameters.btn1Method = () => { this.SaveDampnessData(false); QueuedPopupViews.CloseAll(); };

            parameters.btn2Str = "Yes";
            parameters.btn2Method = () => { this.SaveDampnessData(true); QueuedPopupViews.CloseAll(); };

            PopupUtility.Show(parameters);
        }
    }

    private void SaveDampnessData(bool saveTimeStamp)
    {
        float reading;
        // Text that won't parse as a float leaves the data unchanged, adds no undo entry and keeps
        // the edit view open.
        if (!float.TryParse(this.dampnessEditView.readingInputField.inputField.text, out reading)) { return; }
        UndoAction.Add(UndoType.EditDampness, this._currentSelectedDampnessObject.gameObject);
        this._currentSelectedDampnessObject.dampnessData.reading = reading;
        
        if (saveTimeStamp)
        {
            this._currentSelectedDampnessObject.dampnessData.timeStamp = DateTime.Now;
        }

        this.UpdateDampnessView(this._currentSelectedDampnessObject);
        this._currentSelectedDampnessObject.EvaluateDampness();
        // Hiding the view after a successful save also clears the selection.
        this.ShowEditDampnessReadingInputField(false);
    }

    /// <summary>
    /// Resets the reading to 0 (normal state) and the default time stamp; no undo entry is added
    /// and the view stays open.
    /// </summary>
    public void ClearDampnessData()
    {
        if (this._currentSelectedDampnessObject != null)
        {
            this._currentSelectedDampnessObject.dampnessData.reading = 0;
            this._currentSelectedDampnessObject.dampnessData.timeStamp = new DateTime();
            this.UpdateDampnessView(this._currentSelectedDampnessObject);
            this._currentSelectedDampnessObject.EvaluateDampness();
        }
    }
    #endregion

    #region Storey Utility
    public List<DampnessObject> GetDampnessInStorey(Storey storey)
    {
        List<DampnessObject> dampObjs = new List<DampnessObject>();

        ArchRoom room = null;
        // ForEachInteriorRoom is called with the previous room, starting from null, and returning
        // null ends the loop; only interior rooms' dampness lists are collected.
        while ((room = storey.ForEachInteriorRoom(room)) != null)
        {
            foreach (DampnessObject dampObj in room.dampnessList)
            {
                dampObjs.Add(dampObj);
            }
        }

        return dampObjs;
    }

    public void EnableDampnessIconsInStorey(Storey storey, bool show)
    {
        // A null storey is ignored; otherwise only icons whose active state differs are switched.
        if (storey == null) { return; }

        foreach (DampnessObject obj in this.GetDampnessInStorey(storey))
        {
            if (obj.gameObject.activeSelf != show)
            {
                obj.gameObject.SetActive(show);
            }
        }
    }

    public void HideAllDampnessPerStorey()
    {
        Storey storey = Storey.highest;
        // Walks down from the highest storey through nextBelow until null.
        while (storey != null) // NOTE: to iterate through all storeys, we have to start from the highest storey.
        {
            foreach (DampnessObject obj in this.GetDampnessInStorey(storey))
            {
                obj.gameObject.SetActive(false);
            }

            storey = storey.nextBelow;
        }
    }
    #endregion

    /// <summary>
    /// Re-snaps every icon under the holder to its wall; UpdateWallMount leaves icons whose handler
    /// is not a WallSide untouched.
    /// </summary>
    public void RequestUpdateAllDampness()
    {
        foreach (DampnessObject dampObj in this.allDampness)
        {
            dampObj.UpdateWallMount();
        }
    }

    /// <summary>
    /// Re-resolves every icon's handler from its saved base object; see
    /// DampnessObject.EstablishDampnessHandler.
    /// </summary>
    public void EstablishDampnessHandlers()
    {
        foreach (DampnessObject dampObj in this.allDampness)
        {
            dampObj.EstablishDampnessHandler();
        }
    }
}
