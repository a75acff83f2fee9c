/*
 * Configures the area mode of the 2D walkthrough by handing the base controller one array of
 * generators for building the view and one array of runners for its updates. The side bar and
 * legend panel are fetched lazily and cached. ShowUI and Show switch the area UI, the zoom button,
 * lights and anti-aliasing on or off, and Show then delegates to the base Show.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Walkthrough2D.AreaModule
{
    public class AreaModuleController : W2DController<AreaModuleStructure>
    {
        /// <summary>
        /// DrawElements and SetAllLayers(UnityLayer.Area) appear both in this list and in the
        /// runner list.
        /// </summary>
        protected override IGenerateWalkthrough2D[] OnAdditionalGenerators()
        {
            return new IGenerateWalkthrough2D[] {
                new InitialSetup(),
                new CleanStructure(),
                new CreateCamera("Area-Camera", UnityLayer.Area, 0),
                new GetSurfaceReferences("Area"),
                new CreateHolders("Area-Holder", false, false),
                new GetOpeningReferences(),
                new RemoveInvalidRooms(),
                new SetupAreaCamera(),
                new SetScaleFactor(),
                new SetupGlobalHolderChildren(false),
                new CreateEmptyOpeningRepresentation(),
                new CreateDoorRepresentations(),
                new CreateWindowRepresentations(true),
                new AnimationTransition(),
                new DrawStairs(true),
                new DrawElements(),
                new CreateRoomLabels(false),
                new PostInitialize(),
                new SetAllLayers(UnityLayer.Area),
            };
        }

        protected override IUpdateWalkthrough2D[] OnAdditionalRunners()
        {
            return new IUpdateWalkthrough2D[] {
                new SetInputState(),
                new FindNearestSelection(),
                new DrawElements(),
                new SetAllLayers(UnityLayer.Area),
                new SetAreaView(),
                new UpdateSideBarOnClick(this.structure),
                new ApplyHighlightChanges(),
                new SetScaleFactor(),
                new SetPinchZoomPanState(),
                new SetZoomPanState(),
                new ApplyPanAndZoomOnCamera(),
                new UpdateProceduralViews(),
            };
        }

        private AreaSideBar _sideBar = null;
        public AreaSideBar sideBar
        {
            get {
                var roots = SceneManager.GetActiveScene().GetRootGameObjects();
                // The lookup includes inactive objects and stops at the first root that has a side
                // bar; if none is found, the field stays null and the scan repeats on the next
                // access.
                if (_sideBar == null)
                {
                    foreach (var root in roots)
                    {
                        _sideBar = root.GetComponentInChildren<AreaSideBar>(true);
                        if (_sideBar != null)
                        {
                            break;
                        }
                    }
                }
                return _sideBar; 
            }
        }

        private AreaLegendsView _legends = null;
        public AreaLegendsView legends
        {
            get {
                var parent = MainSystem.shared.newCanvas;
                if (_legends == null)
                {
                    // Created once from the Resources prefab and parented to the canvas with
                    // worldPositionStays false, so it keeps its local layout; the two colours are
                    // set only at creation.
                    var prefab = Resources.Load<GameObject>("AreaModule/Legends");
                    _legends = UnityEngine.GameObject.Instantiate(prefab).GetComponent<AreaLegendsView>();
                    _legends.transform.SetParent(parent.transform, false);
                    _legends.SetLowCeilingColor(HighlightFinalize.lowCeilingColor);
                    _legends.SetUnusableColor(HighlightFinalize.unusableColor);
                }
                return _legends;
            }
        }

        public bool isTransitioning => structure.isTransitioning;
        public ZoomButton zoomButton { get; private set; }

        public void DeselectAllGroups()
        {
            sideBar.DeselectAllGroups();
        }

        public void ShowUI(bool show)
        {
            if (show)
            {
                // Showing marks every alive group for an entry update before the UI appears.
                structure.UpdateAllAreaTypes();
            }
            legends.gameObject.SetActive(show);
            legends.transform.GetChild(0).GetComponent<RectTransform>().anchoredPosition = new Vector2(-10, -115);
            // The toolbar's floor controls are enabled exactly when the area UI is hidden.
            Toolbar.self.SetAddAndManageFloorState(!show);
            sideBar.ShowUI(show);
            // Hiding passes null instead of the region names.
            sideBar.SetRegionDropdown(show ? BuildingRegion.regionNames : null);
        }

        public void Show(Transform target, bool show, bool animated)
        {
            // True only when showing while the module is already active; hiding always clears it.
            structure.isTransitioningWhileActive = show ? structure.isActive : false;
            structure.isTransitionAnimated = animated;
            structure.sideBar = this.sideBar;
            if (show)
            {
                // After GameObject.Destroy in the hide branch, the kept reference compares equal
                // to null through Unity's overloaded equality once the object is gone, so a new
                // button is built; an existing one is only re-initialised.
                if (zoomButton == null)
                {
                    zoomButton = ZoomButton.CreateOnParent(CameraController.self.newCanvas.transform);
                    zoomButton.transform.SetAnchorPosition(new Vector2(-10, 95));
                }
                zoomButton.Init(this.structure);
            }
            else
            {
                if (zoomButton != null)
                {
                    GameObject.Destroy(zoomButton.gameObject);
                }
            }
            if (!show)
            {
                // Lights are re-enabled only when hiding; showing leaves them as they are.
                W2DController.EnableLights(true);
            }
            CameraController.self.Apply2DAA(show);
            Show(target, show);
        }
    }
}
