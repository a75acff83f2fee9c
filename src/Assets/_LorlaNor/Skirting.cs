/*
 * Skirting models one moulded strip (skirting, cornice, door or window architrave, sill or apron)
 * attached to a wall vector, to one side of an opening, or to an interior object. SetProfile loads
 * a profile text asset from Resources, and ReadProfile turns it into points from which depth and
 * height are cached. GetGameObject finds the backing GameObject stored on the owner, or creates
 * it. isEnabled combines an explicit flag, a non-empty profile path, the column auto-geometry bit
 * and the room's floor and ceiling settings, and the size and profile getters return zero or null
 * while it is false. Materials resolve through the owner's MaterialReference and are applied to
 * every object in skirtingObjects.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

[System.Serializable]
public class Skirting : ISpecialSelectionObject {
  public ProfileType type;                       // skirting, architrave, arch, sill, apron
  /// <summary>
  /// The three owner references are excluded from serialization; which one is non-null picks the
  /// branch in GetGameObject, GetOwner, GetWallSide and GetMaterialRef, and those methods test them
  /// in different orders.
  /// </summary>
  [System.NonSerialized]
  public WallVec wallVec;
  [System.NonSerialized]
  public Opening opening;
  [System.NonSerialized]
  public ObjectInfo objectInfo;
  /// <summary>
  /// Besides naming the wall side, this indexes opening.archObj, sillObj and apronObj; wall and
  /// object owners keep it at 0.
  /// </summary>
  public int openingSide = 0;                    // wall side index for openings
  public float scale;
  /// <summary>
  /// Depth and height are cached by SetProfile from the evaluated profile points, reset to 0 when
  /// the profile is cleared, and copied by InheritFrom.
  /// </summary>
  float depth = 0;
  float height = 0;
  public bool capBase;
  public string profileAssetPath = null;
  public TextAsset profileAsset = null;
  /// <summary>
  /// Holds the most recently added model; it is the selection object and the object whose lock bit
  /// EnableSkirting changes.
  /// </summary>
  public GameObject skirtingObject = null;      // Skirting, Architrave, Arch, Sill, Apron
  /// <summary>
  /// Created by Init, which every constructor calls, so DeleteSkirtingObjects and ApplyMaterial can
  /// read Count without a null check.
  /// </summary>
  List<GameObject> skirtingObjects = null;      // All models

  // A skirting is enabled when it is computed in 2D or 3D views.
  // It is used to hide/show skirting profiles
  public bool _isEnabled = true;
  /// <summary>
  /// Checks run in order: explicit flag and profile path, then the owning column's AutoGeometry
  /// bit, then the room rules. The setter writes only _isEnabled, so a value just set to true can
  /// still read back false, for example when profileAssetPath is empty.
  /// </summary>
  public bool isEnabled {
    get {
      // EnableSkirting(false) has been explicitly called for this skirting
      if (! _isEnabled || string.IsNullOrEmpty(profileAssetPath))
        return false;

      // parent object is disabled => disable this skirting
      if (objectInfo != null) {
        // Only a column owner is tested here; an ObjectInfo with no column skips straight to the
        // room rules.
        Column column = objectInfo.GetColumn();
        if (column != null && ! column.HasBit(ColumnFlags.AutoGeometry))
          return false;
      }

      // don't display it if it does not fit with interior settings for current room
      if (type == ProfileType.SKIRTING || type == ProfileType.CORNICE) {
        ArchRoom room = GetRoom();
        if (room == null || !room.isIndoor)
          return false;

        if (type == ProfileType.SKIRTING && room.IsFloorHidden())
          return false;
        if (type == ProfileType.CORNICE && room.IsCeilingHidden())
          return false;
      }

      return true;
    }
    set {
      _isEnabled = value;
    }
  }

  public List<GameObject> GetSkirtingObjects { get { return skirtingObjects; } }

  // For a wall
  public Skirting(WallVec parentWallVec, ProfileType profileType, bool capProfileBase = true, bool enabled = true, float profileScale = 1f) {
    _isEnabled = enabled;
    Init(profileType, capProfileBase, profileScale);
    wallVec = parentWallVec;
    openingSide = 0;
  }

  // For an opening
  public Skirting(Opening parentOpening, int wallSideIndex, ProfileType profileType, bool capProfileBase = true, float profileScale = 1f) {
    _isEnabled = true;
    Init(profileType, capProfileBase, profileScale);
    opening = parentOpening;
    openingSide = wallSideIndex;
    if (skirtingObjects == null)
      skirtingObjects = new List<GameObject>();
  }

  // For a ObjectInfo (interior): pedestrian, column or beam
  public Skirting(ObjectInfo parentObject, ProfileType profileType, bool capProfileBase = true, bool enabled = true, float profileScale = 1f) {
    _isEnabled = enabled;
    Init(profileType, capProfileBase, profileScale);
    objectInfo = parentObject;
    openingSide = 0;
  }

  // Copy constructor between 2 containers
  public Skirting(Skirting skirting) {
    Init(skirting.type, skirting.capBase, skirting.scale);
    wallVec = skirting.wallVec;
    opening = skirting.opening;
    objectInfo = skirting.objectInfo;
    openingSide = skirting.openingSide;
    InheritFrom(skirting, true);
  }

  void Init(ProfileType profileType, bool capProfileBase = true, float profileScale = 1f) {
    type = profileType;
    scale = profileScale;
    capBase = capProfileBase;
    if (skirtingObjects == null)
      skirtingObjects = new List<GameObject>();
  }

  /// <summary>
  /// Copies the raw _isEnabled flag, not the computed isEnabled; scale and capBase are not copied
  /// here, so callers that need them pass them to Init first, as the copy constructor does.
  /// </summary>
  public void InheritFrom(Skirting skirting, bool inheritMaterials) {
    if (skirting == null)
      return;

    depth = skirting.depth;
    height = skirting.height;
    profileAssetPath = skirting.profileAssetPath;
    profileAsset = skirting.profileAsset;
    isEnabled = skirting._isEnabled;
    if (inheritMaterials) {
      Material mat = skirting.GetMaterial();
      SetMaterial(mat);
    }
  }

  /// <summary>
  /// Disabled strips count as null, so two disabled strips, or one disabled and one null, compare
  /// as the same. Otherwise profiles match by asset reference first, then by asset name, so two
  /// distinct assets both named with the same name are treated as the same.
  /// </summary>
  public static bool Same(Skirting skirt1, Skirting skirt2) {
    if (skirt1 != null && ! skirt1.isEnabled)
      skirt1 = null;
    if (skirt2 != null && ! skirt2.isEnabled)
      skirt2 = null;
    if (skirt1 == skirt2) 
      return true;
    if (skirt1 == null || skirt2 == null)
      return false;

    if (skirt1.profileAsset == skirt2.profileAsset)
      return true;
    if (skirt1.profileAsset == null || skirt2.profileAsset == null)
      return false;

    return skirt1.profileAsset.name == skirt2.profileAsset.name;
  }

  public string description {
    get {
      int wallSideIndex = GetWallSideIndex();

      string desc = "" + type                                                   // what
        + ", enable " + isEnabled.ToString()                                    // state
        + ", _enable " + _isEnabled.ToString()                                  // state
        + ", profile " + (string.IsNullOrEmpty(profileAssetPath) ? "null" : Path.GetFileName(profileAssetPath))               // bitmap
        + ", side " + wallSideIndex + ", ";                                     // where ?

      BaseObject baseObject = GetOwner();
      WallSide wallSide = GetWallSide();
      if (wallSide != null)
        desc += wallSide.description;
      else if (baseObject != null)
        desc += baseObject.desc;

      return desc;
    }
  }

  public static bool IsEnabled(Skirting skirt) {
    return skirt != null && skirt.isEnabled;
  }

  /// <summary>
  /// Passes false so no object is created just to be cleared; an empty or missing mesh is left
  /// untouched.
  /// </summary>
  public void ClearMesh() {
    GameObject gameObject = GetGameObject(false);
    Mesh mesh = Utils.GetObjectMesh(gameObject, false);
    if(mesh != null && mesh.vertexCount > 0) {
      mesh.Clear();
      Utils.SetObjectMesh(gameObject, mesh, null, 0, true);
    }
  }

  /// <summary>
  /// Destroys every tracked model from last to first, then empties the list and drops the current
  /// selection object.
  /// </summary>
  public void DeleteSkirtingObjects() {
    for(int i = skirtingObjects.Count - 1; i >= 0; i--) {
      Utils.DestroyObject(skirtingObjects[i], true, true);
    }
    skirtingObjects.Clear();
    skirtingObject = null;
  }

  /// <summary>
  /// The selection object is updated even when the model is already tracked; the list itself never
  /// holds duplicates.
  /// </summary>
  public void AddSkirtingObject(GameObject go) {
    skirtingObject = go;
    if(! skirtingObjects.Contains(go))
      skirtingObjects.Add(go);
  }

  // By default, profile are not define, here we set skirt with appropriate values
  public void EnableSkirting(bool enable, bool undoable = true) {
    // Store undo action if wanted, BEFORE realy modifying things, since we use the skirting state to undo
    if (undoable) {
      // The undo entry is recorded before any state changes because undo restores from this
      // strip's state; an opening owner takes precedence over a wall or object owner.
      if (opening != null)
        UndoAction.Add(UndoType.ChangeArchitraves, opening.GetGameObject());
      else if (wallVec != null)
        UndoAction.Add(UndoType.ChangeSkirting, wallVec.wall.gameObject);
      else if (objectInfo != null)
        UndoAction.Add(UndoType.ChangeSkirting, objectInfo.gameObject);

      // Bug : If profile is enabled via user wall lock,
      // we must also remove bit set by user, else it is impossible to apply wall to remove lock
      // Same as WallSide.HideWall/ShowWall
      if(wallVec != null && skirtingObject != null) {
        if (type == ProfileType.SKIRTING)
          wallVec.wall.SetLockBit(skirtingObject.GetComponent<BaseObject>(), ApplyType.SKIRTING | ApplyType.SHOW);
        else if(type == ProfileType.CORNICE)
          wallVec.wall.SetLockBit(skirtingObject.GetComponent<BaseObject>(), ApplyType.CORNICE | ApplyType.SHOW);
      }
    }

    // Only the explicit flag changes here; the profile work below decides whether isEnabled can
    // actually become true.
    isEnabled = enable;


    // Set profile
    if (enable) {
      // With no stored path, a default is built from a Resources folder plus the asset name held
      // by ReadIFC.self; door arches, window arches and aprons all use the Skirting folder, sills
      // use Sill and cornices use Cornice.
      if (string.IsNullOrEmpty(profileAssetPath)) {
        // Extract a default profile from ReadIFC.self if we don't have one
        if (type == ProfileType.CORNICE)
          SetProfile("Profiles/Cornice/" + ReadIFC.self.corniceAsset.name, ReadIFC.self.profileScale);
        else if (type == ProfileType.SKIRTING || type == ProfileType.DOOR_ARCH)
          SetProfile("Profiles/Skirting/" + ReadIFC.self.skirtingAsset.name, ReadIFC.self.profileScale);
        else if (type == ProfileType.WINDOW_ARCH)
          SetProfile("Profiles/Skirting/" + ReadIFC.self.windowArchAsset.name, ReadIFC.self.profileScale);
        else if (type == ProfileType.SILL)
          SetProfile("Profiles/Sill/" + ReadIFC.self.sillAsset.name, ReadIFC.self.profileScale);
        else if (type == ProfileType.APRON)
          SetProfile("Profiles/Skirting/" + ReadIFC.self.apronAsset.name, ReadIFC.self.profileScale);
      }
      else {
        // Forcing makes SetProfile reload the stored path even though it equals the current one,
        // which restores depth, height and the asset after a disable.
        bool force = true;
        SetProfile(profileAssetPath, -1f, UndoType.Unknown, null, force);
      }
    }
    else {
      HighlightObjects(false);
      // Passing a null path keeps profileAssetPath but clears the asset, size and mesh, so a later
      // enable reloads the same profile through the branch above.
      SetProfile(null, -1f, UndoType.Unknown, null, true);
    }

    // Call updates everywhere
    CameraController.self.OnMoved();
  }

  // Find backing gameobject for this skirting
  public GameObject GetGameObject(bool createIfNecessary) {
    // Opening types leave sType at ARCHITRAVE; a type that does not suit the owner, such as a sill
    // on a wall, falls through to return null.
    GameObject go = null;
    ReadIFC.GeometryType sType = ReadIFC.GeometryType.ARCHITRAVE;

    if (type == ProfileType.SKIRTING && wallVec != null) {
      go = wallVec.skirtingObj;
      sType = ReadIFC.GeometryType.SKIRTING;
    } else if (type == ProfileType.CORNICE && wallVec != null) {
      go = wallVec.corniceObj;
      sType = ReadIFC.GeometryType.CORNICE;
    } else if ((type == ProfileType.DOOR_ARCH || type == ProfileType.WINDOW_ARCH) && opening != null)
      go = opening.archObj[openingSide];
    else if (type == ProfileType.SILL && opening != null)
      go = opening.sillObj[openingSide];
    else if (type == ProfileType.APRON && opening != null)
      go = opening.apronObj[openingSide];
    else if (type == ProfileType.SKIRTING && objectInfo != null) {
      go = objectInfo.GetSkirtingObj(false);
      sType = ReadIFC.GeometryType.SKIRTING;
    }
    else if (type == ProfileType.CORNICE && objectInfo != null) {
      go = objectInfo.GetSkirtingObj(true);
      sType = ReadIFC.GeometryType.CORNICE;
    }
    else
      return null;

    // create the object if wanted
    if (go == null) {
      if (!createIfNecessary)
        return null;

      // An interior object parents the new model to itself; architrave types go under the storey's
      // architraveHolder and wall strips under the wall side; with no parent nothing is created.
      Transform parent = null;
      if(objectInfo != null) {
        parent = objectInfo.transform;
      } else {
        WallSide wallSide = GetWallSide();
        if (wallSide != null) {
          if (IsArchitraveType(type))
            parent = wallSide.GetStorey().architraveHolder;
          else
            parent = wallSide.transform;
        }
      }
      if (parent == null) return null;
      go = ReadIFC.self.CreateGameObject(sType, "" + type, parent);

      // The new model is written back into the same owner slot read above, so the next lookup
      // finds it instead of creating another.
      SkirtingObj so = go.GetComponent<SkirtingObj>();
      if (so != null)
        so.skirting = this;
      if (type == ProfileType.SKIRTING && wallVec != null) {
        wallVec.skirtingObj = go;
      }
      else if (type == ProfileType.CORNICE && wallVec != null) {
        wallVec.corniceObj = go;
      }
      else if ((type == ProfileType.DOOR_ARCH || type == ProfileType.WINDOW_ARCH) && opening != null)
        opening.archObj[openingSide] = go;
      else if (type == ProfileType.SILL && opening != null)
        opening.sillObj[openingSide] = go;
      else if (type == ProfileType.APRON && opening != null)
        opening.apronObj[openingSide] = go;
      else if (type == ProfileType.SKIRTING && objectInfo != null) {
        objectInfo.SetSkirtingObj(go, false);
      }
      else if (type == ProfileType.CORNICE && objectInfo != null) {
        objectInfo.SetSkirtingObj(go, true);
      }

      // Disable by default
      go.SetActive(false);
    }

    return go;
  }


  // Get any parent
  public BaseObject GetOwner() {
    // Order matters: an opening wins over a wall vector, which wins over an interior object.
    if (opening != null)
      return opening.GetBaseObject();
    else if (wallVec != null)
      return wallVec.wall;
    else if (objectInfo != null)
      return objectInfo;

    return null;
  }

  // Get any parent gameObject
  public GameObject GetOwnerGameObject() {
    BaseObject obj = GetOwner();
    if (obj == null)
      return null;
    return obj.gameObject;
  }

  // Is this skirting at top of wall
  public bool IsCornice() {
    // Decided by identity with the owner's cornice slot, not by the type field; opening owners
    // always return false.
    if (wallVec != null)
      return wallVec.cornice == this;
    else if (objectInfo != null)
      return objectInfo.GetSkirting(true) == this;

    return false;
  }

  // Is this skirting an architrave
  public bool IsArchitrave() {
    return opening != null;
  }

  public static bool IsArchitraveType(ProfileType type) {
    return (type == ProfileType.DOOR_ARCH || type == ProfileType.WINDOW_ARCH || type == ProfileType.SILL || type == ProfileType.APRON);
  }

  // Register skirting profile
  public void SetProfile(string assetPath, float profileScale = -1, UndoType undoType = UndoType.Unknown, GameObject parentObject = null, bool force = false) {
    if (undoType != UndoType.Unknown) {
      UndoAction.Add(undoType, parentObject);
    }

    if (! force && assetPath == profileAssetPath) {
      if (profileScale <= 0 || profileScale == scale) {
        return;
      }
    }

    // When we modify a skirting, we also modify the reference skirting used for walls
    // as this modification is done during the play of the undo, we have to explicitly mark
    // the skirtings as needing an update
    WallSide wallSide = GetWallSide();
    // Owners are flagged for a rebuild before the profile changes, because during undo playback
    // nothing else marks them.
    if (wallSide != null) {
      WallVec wallVec = wallSide.GetWallVec();
      if (wallVec != null)
        wallVec.NeedSkirting(IsCornice());
    }

    if (objectInfo != null)
      objectInfo.RequestSkirtingUpdate();

    // A null path never overwrites the stored one; it only clears the loaded asset and size below.
    if (assetPath != null)
      profileAssetPath = assetPath;
    profileAsset = null;

    // In that case we don't need the process performed below
    if (assetPath == null) {
      depth = 0;
      height = 0;
      ClearMesh();
      return;
    }

    // Resources.Load yields null for a missing path, and the cast yields null for a non-text
    // asset; in both cases ReadProfile returns null.
    profileAsset = Resources.Load(profileAssetPath) as TextAsset;
    // A non-positive scale keeps the current one, so -1 means leave scale as it is.
    if (profileScale > 0)
      scale = profileScale;

    Vector2[] prf = ReadProfile();
    depth = Utils.GetProfileDepth(prf);
    height = Utils.GetProfileHeight(prf);
  }

  // Returns the profile of this skirting
  public static Vector2[] GetProfile(Skirting skirt) {
    if (skirt == null || !skirt.isEnabled)
      return null;

    return skirt.ReadProfile();
  }

  // Get depth of profile, giving depth between outside border and deepest point into material
  public float GetDepth() {
    if (! isEnabled)
      return 0;

    return depth;
  }
  public static float GetDepth(Skirting skirt) {
    if (skirt != null)
      return skirt.GetDepth();

    return 0;
  }

  // Get height of profile
  public float GetHeight() {
    if (! isEnabled)
      return 0;

    return height;
  }
  public static float GetHeight(Skirting skirt) {
    if (skirt != null)
      return skirt.GetHeight();

    return 0;
  }

  // Get parent wall side
  public WallSide wallSide {
    get {
      if (wallVec == null)
        return null;
      return wallVec.wallSide;
    }
  }

  /// <summary>
  /// Interior object owners have no wall side and get null, which also makes GetRoom fall back to
  /// the object's own room.
  /// </summary>
  public WallSide GetWallSide() {
    if (wallVec != null)
      return wallVec.wallSide;
    else if (opening != null)
      return opening.GetWallSide(openingSide);

    return null;
  }

  // Get parent wall vec
  public WallVec GetWallVec() {
    if (wallVec != null)
      return wallVec;
    else if (opening != null)
      return opening.GetWallVec(openingSide);

    return null;
  }

  // Get parent wall side index
  public int GetWallSideIndex() {
    if (opening != null)
      return openingSide;

    WallVec wallVec = GetWallVec();
    if (wallVec != null) {
      return wallVec.sideIndex;
    }

    return -1;
  }

  // Returns room containing this skirting
  public ArchRoom GetRoom() {
    WallSide wallSide = GetWallSide();
    if (wallSide != null)
      return wallSide.room;
    else if (objectInfo != null)
      return objectInfo.GetRoom();
    else
      return null;
  }

  // Returns true whenever current skirting (in a room) is visible in interior mode
  public bool IsInterior() {
    ArchRoom room = GetRoom();
    if (room == null)
      return false;
    
    return room.isInterior;
  }

  // Highlight all objects
  public void HighlightObjects(bool doHighlight) {
    if (skirtingObjects == null)
      return;
    for (int i = 0; i < skirtingObjects.Count; i++) {
      if (skirtingObjects[i] != null) {
        if (doHighlight)
          CameraController.sceneHighlighter.AddHighlightedObject(skirtingObjects[i]);
      }
    }
  }


  // Get Material reference
  public MaterialReference GetMaterialRef() {
    // For interior objects, a column supplies both skirting and cornice references while a beam
    // supplies only a cornice, so a beam skirting gets null. Wall and opening strips go through
    // the wall side, so an owner with no wall side gets null.
    if (objectInfo != null) {
      Column column = objectInfo.GetColumn();
      Beam beam = objectInfo.GetBeam();
      if (type == ProfileType.SKIRTING) {
        if (column != null)
          return column.GetMaterialRef(Column.MaterialIndex.Skirting);
      }
      else if (type == ProfileType.CORNICE) {
        if (column != null)
          return column.GetMaterialRef(Column.MaterialIndex.Cornice);
        else if (beam != null)
          return beam.GetMaterialRef(Beam.MaterialIndex.Cornice);
      }
      return null;
    }

    WallSide wallSide = GetWallSide();
    if (wallSide == null)
      return null;
    
    WallVec wallVec = wallSide.GetWallVec();
    if (wallVec != null) {
      if (type == ProfileType.SKIRTING)
        return wallVec.GetMaterialRef(WallVec.MaterialIndex.Skirting);
      else if (type == ProfileType.CORNICE)
        return wallVec.GetMaterialRef(WallVec.MaterialIndex.Cornice);
      else if (type == ProfileType.DOOR_ARCH || type == ProfileType.WINDOW_ARCH)
        return opening.GetMaterialRef(Opening.MaterialIndex.Architrave);
      else if (type == ProfileType.SILL)
        return opening.GetMaterialRef(Opening.MaterialIndex.Sill);
      else if (type == ProfileType.APRON)
        return opening.GetMaterialRef(Opening.MaterialIndex.Apron);
    }

    return null;
  }

  public Material GetMaterial() {
    MaterialReference matRef = GetMaterialRef();
    if (matRef == null)
      return null;

    return matRef.GetMaterial();
  }

  /// <summary>
  /// Copies the given reference into the owner's own reference and pushes it to every tracked
  /// model.
  /// </summary>
  public void SetMaterial(MaterialReference matRef) {
    if (matRef == null)
      return;

    MaterialReference trueRef = GetMaterialRef();
    if (trueRef == null)
      return;

    trueRef.Set(matRef);
    ApplyMaterial(trueRef);
  }
  /// <summary>
  /// Stores the material on the owner's reference, then reuses the reference overload to apply it
  /// to the models.
  /// </summary>
  public void SetMaterial(Material mat) {
    if (skirtingObjects == null || mat == null)
      return;

    MaterialReference trueRef = GetMaterialRef();
    if (trueRef == null)
      return;

    trueRef.Set(mat);
    SetMaterial(trueRef);
  }
  // Update model with new material
  public void ApplyMaterial(MaterialReference matRef) {
    if (matRef == null)
      return;

    int count = skirtingObjects.Count;
    for (int i = 0; i < count; i++) {
      if (skirtingObjects[i] != null) {
        matRef.ApplyMaterial(skirtingObjects[i], 0);
      }
    }
  }


  // Read profile bitmap
  Vector2[] ReadProfile() {
    if (profileAsset == null)
      return null;

    return CameraController.self.skirtingPointsEvaluator.GetPoints(profileAsset, capBase, scale);
  }


  // Return true if skirting belongs to passed room
  public bool IsInsideRoom(ArchRoom room) {
    return GetRoom() == room;
  }

  /// <summary>
  /// Selection acts on the most recently added model only, while highlighting covers all tracked
  /// models.
  /// </summary>
  public GameObject selectionObjectGO {
    get {
      return skirtingObject;
    }
  }

  public void Highlight(SelectElementViewHandler viewHandler, bool doHighlight) {
    HighlightObjects(doHighlight);
  }
  public void Select(SelectElementViewHandler viewHandler, bool flag) {
    this.DefaultSelect(flag);
  }
}

/// <summary>
/// Component on created models; GetGameObject fills its back-reference when the component is
/// present.
/// </summary>
public class SkirtingObj : BaseObject {
  public Skirting skirting;
}
