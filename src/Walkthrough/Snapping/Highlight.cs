/*
 * Highlight behaviours for plan objects, all exposed through IHighlight's Show, Hide and
 * isHighlighted. Most follow one pattern: Show builds a raised child named "Highlight" from copies
 * of the target's meshes and text or from a whole clone, then HighlightFinalize finds that child
 * by name and recolours everything under it. Hide lets HighlightFinalize destroy that child.
 * Line-based objects instead recolour their VectorLines in place, and doors build extra lines that
 * they track and destroy themselves. HighlightFinalize also provides lazily created shared
 * materials.
 */
using UnityEngine;
using Vectrosity;
using System.Collections.Generic;
using System;
using TMPro;

namespace Walkthrough2D
{
    /// <summary>
    /// Highlights a storey's geometry along with each of its doors and windows, which get their own
    /// door and generic highlights.
    /// </summary>
    public sealed class HighlighStorey : IHighlight
    {
        HighlightFinalize defaultHighlight;
        private GameObject target;
        private Transform targetTransform;
        private GameObject highlightHolder;
        private List<HighlightDoor> doorHighlights;
        private List<HighlightGameobject> windowHighlights;

        public bool isHighlighted { get; private set; }

        /// <summary>
        /// The door and window lists are read once here; later changes to them are not seen.
        /// </summary>
        internal HighlighStorey(GameObject go, List<DoorReference> doors, List<WindowReference> windows, Material highlightMaterial = null)
        {
            doorHighlights = new List<HighlightDoor>();
            windowHighlights = new List<HighlightGameobject>();

            target = go;
            targetTransform = go.transform;
            defaultHighlight = new HighlightFinalize(target, highlightMaterial);

            for (int i = 0; i < doors.Count; i++)
                doorHighlights.Add(new HighlightDoor(doors[i]));

            for (int i = 0; i < windows.Count; i++)
                windowHighlights.Add(new HighlightGameobject(W2DUtils.GetGameObject(windows[i])));
        }

        public void Show()
        {
            // DestroyImmediate, not Destroy, removes the previous holder at once, so its mesh
            // copies are not gathered again below and no second "Highlight" object is left behind.
            if (highlightHolder != null)
                GameObject.DestroyImmediate(highlightHolder);
            isHighlighted = true;


            // Meshes are gathered before the new holder exists, so the holder's own copies are
            // never copied.
            MeshFilter[] meshs = targetTransform.GetComponentsInChildren<MeshFilter>();
            highlightHolder = new GameObject("Highlight");
            W2DUtils.SetParentAndFollow(highlightHolder.transform, targetTransform);
            // Lifted 0.1 along the target's local y so the copy lies over the original.
            highlightHolder.transform.localPosition = Vector3.zero + new Vector3(0, 0.1f, 0);

            foreach (var child in meshs)
            {
                // Each copy shares the source mesh but gets a bare MeshRenderer;
                // defaultHighlight.Show assigns its material afterwards.
                var mesh = new GameObject();
                var renderer = mesh.AddComponent<MeshFilter>();
                renderer.sharedMesh = child.sharedMesh;
                mesh.AddComponent<MeshRenderer>();
                W2DUtils.SetParentAndFollow(mesh.transform, highlightHolder.transform);
            }


            for (int i = 0; i < doorHighlights.Count; i++)
                doorHighlights[i].Show();

            for (int i = 0; i < windowHighlights.Count; i++)
                windowHighlights[i].Show();

            defaultHighlight.Show();
        }

        /// <summary>
        /// highlightHolder is not cleared here; the holder is removed only by
        /// defaultHighlight.Hide, which looks for a child named "Highlight".
        /// </summary>
        public void Hide()
        {
            isHighlighted = false;

            for (int i = 0; i < doorHighlights.Count; i++)
                doorHighlights[i].Hide();

            for (int i = 0; i < windowHighlights.Count; i++)
                windowHighlights[i].Hide();

            defaultHighlight.Hide();
        }
    }
    /// <summary>
    /// Recolours a fixed set of lines. Show paints them all in the shared selection colour; Hide
    /// paints them black, whatever colour they had before. The dictionary is kept by reference, so
    /// lines added to it later are recoloured too.
    /// </summary>
    public sealed class HighlightVectorLines : IHighlight
    {
        public bool isHighlighted { get; private set; }

        Dictionary<string, VectorLine> lineSet = null;

        public HighlightVectorLines(Dictionary<string, VectorLine> lines)
        {
            lineSet = lines;
        }

        public void Hide()
        {
            isHighlighted = false;
            foreach (KeyValuePair<string, VectorLine> pair in lineSet)
            {
                pair.Value.SetColor(Color.black);
            }
        }

        public void Show()
        {
            isHighlighted = true;
            foreach (var pair in lineSet)
            {
                pair.Value.SetColor(HighlightFinalize.sharedColor);
            }
        }
    }

    /// <summary>
    /// Highlights stairs in two parts: the created stair view through a generic highlight, and the
    /// stair lines recoloured in place, with their earlier colours saved and restored.
    /// </summary>
    public sealed class HighlightStairs : IHighlight
    {
        public bool isHighlighted
        {
            get; private set;
        }

        HighlightGameobject target;
        bool isTargetsAssigned;
        Stairs2D stairs;
        Color32[] lineColors;

        internal HighlightStairs(Stairs2D stairs)
        {
            this.stairs = stairs;
            isHighlighted = isTargetsAssigned = false;
        }
        
        public void Show()
        {
            // SetTargets runs before ApplyHighlight, so on the first Show the line colours are
            // saved while they are still unhighlighted.
            isHighlighted = true;
            SetTargets();
            target.Show();
            ApplyHighlight();
        }

        /// <summary>
        /// Public and does not save colours; if it runs before any Show or Hide, SetTargets later
        /// saves the highlight colour as the original.
        /// </summary>
        public void ApplyHighlight()
        {
            var it = stairs.lines.Values;
            foreach (var line in it)
            {
                line.SetColor(HighlightFinalize.sharedColor);
            }
        }

        public void Hide()
        {
            isHighlighted = false;
            SetTargets();
            target.Hide();
            // Colours are restored by position in the dictionary's enumeration order, so the set
            // of stair lines must be unchanged since SetTargets captured it; an extra line would
            // run past the end of lineColors.
            int i = 0;
            foreach (var pair in stairs.lines)
            {
                pair.Value.SetColor(lineColors[i++]);
            }
        }

        /// <summary>
        /// Its body runs once, on the first Show or Hide, so the stair view is read then rather
        /// than at construction. Only each line's first colour (index 0) is saved, and Hide applies
        /// it to the whole line.
        /// </summary>
        void SetTargets()
        {
            if (isTargetsAssigned)
                return;
            isTargetsAssigned = true;
            target = new HighlightGameobject(stairs.view.creator.createdView);
            lineColors = new Color32[stairs.lines.Count];
            int i = 0;
            foreach (var pair in stairs.lines)
            {
                lineColors[i++] = pair.Value.GetColor(0);
            }
        }
    }
    /// <summary>
    /// Generic highlight for any object: Show copies the object's meshes and TextMeshPro labels
    /// under a raised "Highlight" holder, then HighlightFinalize colours them. With a null target,
    /// Show and Hide do nothing and isHighlighted stays false.
    /// </summary>
    public sealed class HighlightGameobject : IHighlight
    {
        public bool isHighlighted { get; private set; }

        HighlightFinalize defaultHighlight;
        private GameObject target;
        private Transform targetTransform;
        private GameObject highlightHolder;

        public GameObject holder
        {
            get
            {
                return highlightHolder;
            }
        }


        internal HighlightGameobject(GameObject go, Material highlightMaterial = null)
        {
            target = go;
            // With a null target, targetTransform and defaultHighlight stay null; Show and Hide
            // both check for this.
            if (target == null)
                return;
            targetTransform = go.transform;
            defaultHighlight = new HighlightFinalize(target, highlightMaterial);
        }

        public void Show()
        {
            if (targetTransform == null)
                return;
            // As in the storey highlight, the old holder is removed immediately so its copies are
            // not collected again.
            if (highlightHolder != null)
                GameObject.DestroyImmediate(highlightHolder);
            isHighlighted = true;


            MeshFilter[] meshs = targetTransform.GetComponentsInChildren<MeshFilter>();
            highlightHolder = new GameObject("Highlight");
            W2DUtils.SetParentAndFollow(highlightHolder.transform, targetTransform);
            highlightHolder.transform.localPosition = Vector3.zero + new Vector3(0, 0.1f, 0);

            foreach (var child in meshs)
            {
                var mesh = new GameObject();
                var renderer = mesh.AddComponent<MeshFilter>();
                renderer.sharedMesh = child.sharedMesh;
                mesh.AddComponent<MeshRenderer>();
                W2DUtils.SetParentAndFollow(mesh.transform, highlightHolder.transform);
            }

            // Labels are copied whole with Instantiate, matched to the original's world position
            // and rotation, and then moved 1 unit up in world space. The holder contains only mesh
            // copies at this point, so no label is copied twice.
            var textMeshes = targetTransform.GetComponentsInChildren<TextMeshPro>();
            foreach (var tm in textMeshes)
            {
                var copyTM = GameObject.Instantiate(tm.gameObject);
                copyTM.transform.SetParent(highlightHolder.transform);
                copyTM.transform.position = tm.transform.position;
                copyTM.transform.rotation = tm.transform.rotation;
                copyTM.transform.Translate(Vector3.up * 1.0f, Space.World);
            }
            // Runs after every copy exists, because it recolours whatever lies under the
            // "Highlight" child at this moment: text gets the highlight colour and meshes get the
            // highlight material.
            defaultHighlight.Show();
        }

        public void Hide()
        {
            isHighlighted = false;
            if (defaultHighlight != null)
                defaultHighlight.Hide();
        }
    }
    /// <summary>
    /// Highlights a door by generating extra geometry for its type: a panel object, plus a garage
    /// line, swing lines and jambs, a cavity line or bifold opening lines, and an architrave line
    /// for every type.
    /// </summary>
    public sealed class HighlightDoor : IHighlight
    {
        /// <summary>
        /// Shared by all door highlights: set to the type of the door shown last, and reset to
        /// Undefined by any door's Hide.
        /// </summary>
        public static Door.Type currentDoorType = Door.Type.Undefined;

        HighlightFinalize defaultHighlight;
        DoorReference doorReference;
        Camera cam;
        public bool isHighlighted { get; private set; }

        private Transform doorTransform { get { return W2DUtils.GetTransform(doorReference); } }
        private Door door { get { return doorReference.door; } }
        private GameObject door2D { get { return W2DUtils.GetGameObject(doorReference); } }
        private Door.Type doorType { get { return doorReference.doorType; } }

        List<VectorLine> createdLines = new List<VectorLine>();
        /// <summary>
        /// cam defaults to null and is passed as given to RedrawLines and DrawDoorJams.
        /// </summary>
        internal HighlightDoor(DoorReference door, Camera currentCam= null)
        {
            doorReference = door;
            defaultHighlight = new HighlightFinalize(door2D);
            cam = currentCam;
        }

        public void Show()
        {
            isHighlighted = true;

            GameObject highlightHolder = null;
            // A new panel object is generated and parented under the door on every Show.
            var doorGo = CreateDoorRepresentations.GenerateDoorPanelsRepresentation(doorReference);
            var panels = doorReference.panels;
            doorGo.transform.SetParent(doorTransform);
            foreach (var panel in panels)
            {
                panel.RedrawLines(cam);
            }
            highlightHolder = doorGo;
            VectorLine representation = null;
            List<VectorLine> representations = null;
            Transform parent = highlightHolder.transform;

            currentDoorType = this.doorType;

            // Garage doors hide their panels and use one line whose width is the wall thickness
            // times the scale factor; for example, thickness 0.2 with factor 10 gives 2. That
            // line's object becomes the holder, and later lines attach to the door itself rather
            // than to the panel object.
            if (doorType == Door.Type.Garage)
            {
                foreach (var panel in panels)
                {
                    panel.gameObject.SetActive(false);
                }
                representation = CreateDoorRepresentations.GenerateGarageDoorRepresentation(door);
                representation.SetWidth(door.opening.wall.thickness * CameraController.self.w2dScaleFactor);

                parent = doorTransform;
                highlightHolder = representation.rectTransform.gameObject;
            }

            if(doorType == Door.Type.Swing || doorType == Door.Type.Double)
            {
                for (int i = 0; i < panels.Length; i++)
                {
                    panels[i].AddSwingLine();
                }
                // A double door gets one extra swing line on its last panel, added with the true
                // argument.
                if(doorType == Door.Type.Double)
                    panels[panels.Length - 1].AddSwingLine(true);

                doorReference.DrawDoorJams(parent, cam);
            }
            

            if (doorType == Door.Type.SlideCavity)
            {
                representation = CreateDoorRepresentations.GenerateCavity(doorReference);
            }

            if (doorType == Door.Type.BifoldCentral)
            {
                representations = CreateEmptyOpeningRepresentation.CreateOpeningLines(door.opening, 2);
            }

            // Only these lines and the architrave line are recorded in createdLines, so only they
            // are destroyed in Hide; the swing lines and jambs are not added to that list.
            if (representation != null && parent != null)
                SetupLine(representation, parent);

            if (representations != null && parent != null)
                for (int i = 0; i < representations.Count; i++)
                    SetupLine(representations[i], parent);

            // Every door type gets an architrave line, made with 0.05 as the second argument.
            var representationArchitrave = CreateEmptyOpeningRepresentation.CreateArchitraveLine(doorReference.door.opening, 0.05f);
            if (representationArchitrave != null)
                SetupLine(representationArchitrave, parent);

            doorGo.transform.localPosition = new Vector3(0, 0.4f, 0);
            // Whichever object ended up as highlightHolder is renamed "Highlight" so that
            // defaultHighlight, built for the door's 2D object, finds it by that name.
            highlightHolder.name = "Highlight";
            defaultHighlight.Show();
        }

        private void SetupLine(VectorLine line, Transform parent)
        {
            line.Draw3D();
            W2DUtils.SetParentAndFollow(line.rectTransform, parent);
            createdLines.Add(line);
        }
        public void Hide()
        {
            // The created lines are destroyed before defaultHighlight.Hide removes the "Highlight"
            // child.
            currentDoorType = Door.Type.Undefined;
            DestroyCreatedLines();
            isHighlighted = false;
            defaultHighlight.Hide();
        }

        private void DestroyCreatedLines()
        {
            // Each line is detached first, skipping any whose object is already gone. All are then
            // destroyed together and the list is emptied, so a later Hide does not destroy them
            // again.
            foreach (var line in createdLines)
            {
                if (line.rectTransform != null)
                    line.rectTransform.SetParent(null);
            }
            VectorLine.Destroy(createdLines);
            createdLines.Clear();
        }
    }
    /// <summary>
    /// Highlights a wall with a full clone of its object, placed as a child named "Highlight" and
    /// raised 0.3 along the wall's local y. isHighlighted becomes true even when the target is null
    /// and nothing is drawn.
    /// </summary>
    public sealed class HighlightWall: IHighlight
    {
        HighlightFinalize defaultHighlight;
        GameObject highlightable;
        public bool isHighlighted { get; private set; }

        internal HighlightWall(GameObject target)
        {
            highlightable = target;
            defaultHighlight = new HighlightFinalize(target);
        }

        public void Show()
        {
            isHighlighted = true;
            if (highlightable == null)
                return;

            // Instantiate copies the whole object, children included; SetParent and then the local
            // position place the clone over the original.
            var highlight = GameObject.Instantiate(highlightable);
            highlight.name = "Highlight";
            var transform = highlightable.transform;
            highlight.transform.SetParent(transform);
            PositionHighlightAndOffsetHigher(highlight.transform);
            defaultHighlight.Show();
        }

        static void PositionHighlightAndOffsetHigher(Transform highlight)
        {
            var localHighlightPosition = Vector3.zero;
            localHighlightPosition.y = 0.3f;
            highlight.localPosition = localHighlightPosition;
        }

        public void Hide()
        {
            isHighlighted = false;
            defaultHighlight.Hide();
        }
    }
    /// <summary>
    /// Wraps a generic highlight of the window object and passes its state to WindowMould2D. The
    /// main highlight runs first in both Show and Hide, so the flag passed on is already updated:
    /// true after Show of a non-null object, false after Hide.
    /// </summary>
    public sealed class HighlightWindow: IHighlight
    {
        HighlightGameobject mainHighlight;
        Opening opening;
        public bool isHighlighted
        {
            get { return mainHighlight.isHighlighted; }
        }

        public HighlightWindow(Opening opening, GameObject mainObject)
        {
            mainHighlight = new HighlightGameobject(mainObject);
            this.opening = opening;
        }

        public void Hide()
        {
            mainHighlight.Hide();
            WindowMould2D.Highlight(opening, isHighlighted);
        }

        public void Show()
        {
            mainHighlight.Show();
            WindowMould2D.Highlight(opening, isHighlighted);
        }
    }

    /// <summary>
    /// Like the wall highlight, but raised 0.2, with an optional second highlight shown and hidden
    /// with it, a settable colour, and an always-on mode.
    /// </summary>
    public sealed class HighlightWidget : IHighlight
    {
        GameObject highlightable;
        HighlightFinalize defaultHighlight;
        Color highlightColor;
        bool _alwaysHighlight;
        IHighlight _attachedObjHighlight;
        public bool isHighlighted { get; set; }

        public HighlightWidget(GameObject obj, IHighlight attachedObjHighlight = null, bool alwaysHighlight = false)
        {
            highlightable = obj;
            _attachedObjHighlight = attachedObjHighlight;
            _alwaysHighlight = alwaysHighlight;
            defaultHighlight = new HighlightFinalize(obj);
        }

        /// <summary>
        /// Forwards to the finalize step, where the colour reaches text and sprites; mesh parts
        /// still get the shared highlight material.
        /// </summary>
        public void SetHighlightColor(Color color)
        {
            defaultHighlight.SetHighlightColor(color);
        }

        public void Hide()
        {
            // In always-on mode Hide does nothing: the clone stays, isHighlighted keeps its value
            // and the attached highlight is not hidden.
            if (_alwaysHighlight)
                return;
            isHighlighted = false;
            defaultHighlight.Hide();
            HideAttachedObj();
        }

        public void Show()
        {
            isHighlighted = true;
            if (highlightable == null)
                return;

            var highlight = GameObject.Instantiate(highlightable);
            highlight.name = "Highlight";
            var transform = highlightable.transform;
            var highlightTransform = highlight.transform;
            highlightTransform.SetParent(transform);
            PositionHighlightAndOffsetHigher(highlight.transform);
            defaultHighlight.Show();
            ShowAttachedObj();

            // Runs after finalize. Only the first active VectorObject3D in the clone, its root
            // included, is removed, and Destroy on a component takes effect at the end of the
            // frame.
            DeleteUnnecessaryComponents(highlightTransform);
        }

        static void PositionHighlightAndOffsetHigher(Transform highlight)
        {
            var localHighlightPosition = Vector3.zero;
            localHighlightPosition.y = 0.2f;
            highlight.localPosition = localHighlightPosition;
        }

        public void ShowAttachedObj()
        {
            if (_attachedObjHighlight != null)
                _attachedObjHighlight.Show();
        }

        public void HideAttachedObj()
        {
            if (_attachedObjHighlight != null)
                _attachedObjHighlight.Hide();
        }

        private void DeleteUnnecessaryComponents(Transform obj)
        {
            var vectorObject3D = obj.GetComponentInChildren<VectorObject3D>();
            if (vectorObject3D != null)
            {
                GameObject.Destroy(vectorObject3D);
            }
        }
    }

    /// <summary>
    /// Recolours a floor-name label in place instead of building a copy: Show saves the label's
    /// current colour and applies the selection colour, and Hide restores the saved colour.
    /// </summary>
    public sealed class HighlightFloorName : IHighlight
    {
        public bool isHighlighted { get; private set; }

        FloorName floorName;
        Color32 color;
        TextMeshPro tmp = new TextMeshPro();

        public HighlightFloorName(FloorName fn)
        {
            floorName = fn;
            tmp = floorName.textMeshPro;
            isHighlighted = false;
        }

        public void Hide()
        {
            // The saved colour is restored only if Show has run since the last Hide.
            if (isHighlighted)
            {
                tmp.color = color;
            }

            isHighlighted = false;
        }

        public void Show()
        {
            isHighlighted = true;

            if (isHighlighted == false)
                return;

            // Each Show overwrites the saved colour, so a second Show with no Hide between them
            // saves the highlight colour, and Hide then restores that.
            color = tmp.color;
            tmp.color = HighlightFinalize.sharedColor;
        }
    }

    /// <summary>
    /// Shared last step of the mesh and clone highlights, plus a store of lazily built materials.
    /// Show finds the target's child named "Highlight" and gives every object under it, inactive
    /// ones included, the target's layer and either the highlight colour or the highlight material.
    /// Hide destroys that child at once.
    /// </summary>
    internal sealed class HighlightFinalize
    {
        /// <summary>
        /// Must match the "Highlight" names set by the highlight classes, because the child is
        /// looked up only by this name.
        /// </summary>
        public const string HIGHLIGHT_NAME = "Highlight";

        static readonly Color _defaultColor = new Color(1f, 0.92f, 0.016f, 0.65f);
        /// <summary>
        /// Read from the theme on every access; the cached materials below keep the colour they
        /// were built with.
        /// </summary>
        public static Color sharedColor { get { return UITheme.element_selected.color; } }

        static Material mSharedHighlightMaterial = null;
        public static Material sketchHighlightMaterial
        {
            get
            {
                // Built on first use and then shared by every caller, so any change to this
                // material shows in every highlight that uses it.
                if (mSharedHighlightMaterial == null)
                {
                    mSharedHighlightMaterial = W2DUtils.CreateUnlitMaterial(sharedColor);
                }
                return mSharedHighlightMaterial;
            }
        }

        static Material mSharedHighlightMaterialTransparent = null;
        public static Material sketchHighlightMaterialTransparent
        {
            get
            {
                if (mSharedHighlightMaterialTransparent == null)
                {
                    // The shared colour at 40% opacity.
                    var a = 0.4f;
                    var _color = sharedColor;
                    _color.a = a;

                    mSharedHighlightMaterialTransparent = W2DUtils.CreateUnlitTransparentMaterial(_color);
                }
                return mSharedHighlightMaterialTransparent;
            }
        }

        static Material mSharedUnusable;
        public static Color unusableColor
        {
            get
            {
                // Lerp from black to red at 0.25 gives (0.25, 0, 0), a dark red, set here to half
                // opacity.
                float alpha = 0.5f;
                var color = Color.Lerp(Color.black, Color.red, 0.25f);
                color.a = alpha;
                return color;
            }
        }
        public static Material unusableMaterial
        {
            get
            {
                // ?? tests only for a real null reference, unlike the == null checks of the other
                // getters, which also treat a destroyed Unity material as missing.
                mSharedUnusable = mSharedUnusable ?? W2DUtils.CreateUnlitTransparentMaterial(unusableColor);
                return mSharedUnusable;
            }
        }

        static Material mSharedRegionHighlight;
        public static Material regionMaterial
        {
            get
            {
                if (mSharedRegionHighlight == null)
                {
                    // Green at 10% opacity.
                    var color = Color.green;
                    color.a = 0.1f;

                    mSharedRegionHighlight = W2DUtils.CreateUnlitTransparentMaterial(color);
                }
                return mSharedRegionHighlight;
            }
        }

        static Material mShareColumn = null;
        public static Material columnMaterial
        {
            get
            {
                if (mShareColumn == null)
                {
                    // Multiplying a Color by 0.95 scales all four channels, giving (0.95, 0.95,
                    // 0.95) at alpha 0.95.
                    mShareColumn = W2DUtils.CreateUnlitTransparentMaterial(Color.white * 0.95f);
                }
                return mShareColumn;
            }
        }

        static Material mSharedLowCeiling;
        public static Color lowCeilingColor
        {
            get
            {
                // Lerp at 0.7 gives a light grey (0.7, 0.7, 0.7), used at alpha 0.9.
                var color = Color.Lerp(Color.black, Color.white, 0.7f);
                float alpha = 0.9f;
                color.a = alpha;
                return color;
            }
        }
        public static Material lowCeilingMaterial
        {
            get
            {
                if (mSharedLowCeiling == null)
                {
                    mSharedLowCeiling = W2DUtils.CreateUnlitTransparentMaterial(lowCeilingColor);
                }
                return mSharedLowCeiling;
            }
        }

        public Color? highlightColor;
        GameObject target;
        Material appliedHighlight;

        public HighlightFinalize(GameObject obj, Material appliedHighlight = null)
        {
            target = obj;
            this.appliedHighlight = appliedHighlight;
            // Takes the theme colour at construction; later theme changes reach this instance only
            // through SetHighlightColor.
            highlightColor = sharedColor;
            isHighlighted = false;
        }

        public void SetHighlightColor(Color color)
        {
            highlightColor = color;
        }

        public bool isHighlighted { get; private set; }

        public void Show()
        {
            // Call only after the "Highlight" child exists; Hide tolerates its absence, but this
            // path does not.
            isHighlighted = true;
            Transform[] highlightChilds = FindHighlightChilds();
            AssignMaterial(highlightChilds);
        }

        Transform[] FindHighlightChilds()
        {
            // Passing true includes inactive objects; the found child itself is also in the
            // result.
            return Utils.FindChild(target, HIGHLIGHT_NAME).GetComponentsInChildren<Transform>(true);
        }

        private void AssignMaterial(Transform[] highlightChilds)
        {
            for (int length = highlightChilds.Length, i = 0; i < length; i++)
            {
                // Copies take the target's layer so that layer-based culling treats them the same
                // way as the target.
                highlightChilds[i].gameObject.layer = target.layer;
                var tmp = highlightChilds[i].GetComponent<TextMeshPro>();
                if (tmp != null)
                {
                    // Text takes the highlight colour and skips the renderer checks.
                    tmp.color = highlightColor.Value;
                    continue;
                }
                var meshRenderer = highlightChilds[i].GetComponent<MeshRenderer>();
                if (meshRenderer != null)
                {
                    // A material given at construction takes precedence over the shared highlight
                    // material. For sprites, a given material replaces the sprite's material;
                    // otherwise only the sprite's tint changes.
                    meshRenderer.sharedMaterial = appliedHighlight ?? sketchHighlightMaterial;
                }
                else
                {
                    var spriteRenderer = highlightChilds[i].GetComponent<SpriteRenderer>();
                    if (spriteRenderer != null)
                    {
                        if (appliedHighlight == null)
                        {
                            spriteRenderer.color = highlightColor.Value;
                        }
                        else
                        {
                            spriteRenderer.material = appliedHighlight;
                        }
                    }
                }
            }
        }

        public void Hide()
        {
            isHighlighted = false;
            // Destroyed immediately, so a Show in the same frame starts without the old child.
            var highlight = Utils.FindChild(target, HIGHLIGHT_NAME);
            if (highlight != null)
                GameObject.DestroyImmediate(highlight);
        }
    }

}
