using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D.Sketch;
using static DraggableUI;

public class POController : MonoBehaviour
{
    POUIHandler _pouiHandler;
    public POUIHandler pouiHandler
    {
        get
        {
            if (_pouiHandler == null)
            {
                _pouiHandler = CameraController.self.newCanvas.AddComponent<POUIHandler>();
            }
            return _pouiHandler;
        }
    }

    OpeningDropRequest dropRequest;

    POFurniture _poFurniture;
    bool _isShowing;

    #region Intialize

    public void Intialize(Transform parent)
    {
        POType type = POType.NONE;
        if(_poFurniture != null)
        {
            type = _poFurniture.GetCurrentTabType();
        }
        bool isShowing = _isShowing;
        Hide();

        if (_pouiHandler == null)
        {
            _pouiHandler = parent.gameObject.AddComponent<POUIHandler>();
        }

        if (_poFurniture == null)
        {
            _poFurniture = new POFurniture();
        }

        _poFurniture.pouiHandler = _pouiHandler;
        _poFurniture.Initialize();

        _pouiHandler.OnFinishedDownloadTabItem = GenerateFurnitureUI;
        if (CommandLineHandler.instance.hasCommanLineParameter==false)
        {
        pouiHandler.InitializeDownloadData();

        }
            
        

        if (isShowing)
        {
            Show();
            SetCurrentTab(type);
        }
    }

    #endregion // Intialize

    #region Show & Hide

    // Nothing in the app calls Intialize: the panel sets itself up under the main canvas on first use.
    void EnsureInitialized()
    {
        if (_poFurniture == null)
            Intialize(CameraController.self.newCanvas.transform);
    }

    public void Show()
    {
        EnsureInitialized();
        if (!_isShowing)
        {
            _poFurniture.Show();

            // shop download
            pouiHandler.OnFinishedDownloadTabItem = GenerateFurnitureUI;
            GenerateFurnitureUI();
            _isShowing = true;
        }
    }

    public void Hide()
    {
        if (_isShowing)
        {
            _poFurniture.Hide();
            pouiHandler.OnFinishedDownloadTabItem = null;
            _isShowing = false;
            dropRequest = null;
        }
    }

    public void SetCurrentTab(POType type)
    {
        EnsureInitialized();
        _poFurniture.SetCurrentTab(type);
    }

    public void SetCurrentTab(int index)
    {
        EnsureInitialized();
        POType type = _poFurniture.IndexToType(index);
        _poFurniture.SetCurrentTab(type);
    }

    #endregion // Show & Hide

    #region Opening Insert


    public void InformOpeningType(string path)
    {
        if (dropRequest == null)
        {
            return;
        }
        dropRequest.openingPath = path;
    }

    public void Request3DTapOpeningDrop(POType type)
    {
        CameraController cc = CameraController.self;
        var side = cc.GetSelectedWallSide(cc.startHitPt, null);
        RequestTapOpeningDrop(type, side, cc.startHitPt);
    }

    public void RequestSketchTapOpeningDrop(POType type, SketchStructure sketch)
    {
        if (!MoveCreatedOpeningObject.GetSelectedDropParameter(sketch, out var worldPoint, out var wall, out var side))
        {
            Utils.LogError("Unable to Drop due to request parameter error ");
            return;
        }
        RequestTapOpeningDrop(type, side, worldPoint);
        // Added this because, With new wall creation, the new Selectable wall is created at the end of the hierarchy, so no longer processed as wallsides.

        foreach (var item in sketch.walls)
        {
            if (item.wall == wall)
            {
                dropRequest.wall2D = item;
                return;
            }
        }
    }

    void RequestTapOpeningDrop(POType type, WallSide side, Vector3 worldPoint)
    {
        if (side == null)
        {
            return;
        }
        dropRequest = new OpeningDropRequest();
        dropRequest.wallSide = side;
        dropRequest.wall = side.wall;
        dropRequest.worldPoint = worldPoint;
        SetCurrentTab(type);
        Show();
    }

    public bool HandleInsertDropRequest()
    {
        if (dropRequest == null)
        {
            return false;
        }

        var opening = new Opening(dropRequest.wall);
        var cc = CameraController.self;
        OpeningCreateData data = OpeningHandler.CreateOpeningDataFromPath(dropRequest.openingPath);

        // Set Opening Placement
        float openingCenter = data.IsWindow || data.IsEmptyWindow
                                    ? data.GetDefaultWindowCenter(opening)
                                    : 1f;
        OpeningHandler.SetOpeningPlacement(opening, data, 1f, openingCenter);
        OpeningHandler.GenerateOpening(opening, data);
        var movePoint = dropRequest.worldPoint;
        if (cc.sketchMode)
        {
            float storeyBase = opening.wall.storey.GetElevation();
            movePoint.y = storeyBase + openingCenter;
        }
        bool moveResult = cc.MoveOpening(opening, dropRequest.wall, movePoint, true, false);
        GameObject selectedObj = null;
        bool removeDropRequest = true;
        if (moveResult)
        {
            Hide();
            selectedObj = opening.GetGameObject();
            opening.OnCreationComplete();
        }
        else
        {
            cc.RemoveObject(opening.GetGameObject(), false);   // Fix movement bug
            NotificationController.ShowWithInfoIcon("The item cannot fit into the selected wall", -1f);
            selectedObj = dropRequest.wallSide.gameObject;
            removeDropRequest = false;
        }
        selectedObj = CameraController.GetMainObject(selectedObj);
        if (selectedObj != null)
        {
            if (cc.is2DMode)
            {
                SketchStructure sketch = CameraController.self.sketch.structure;

                DropCreatedOpeningFromPlaceObjects.GenerateDropOpening(sketch, opening, out var selectable, true);

                if (!moveResult)
                {
                    RuntimeValues.Watch("SelectCount", sketch.selectedObjects.Count);
                    dropRequest.wall2D.entity.cached.selectable.highlight.Show();
                }
                else
                {
                    SceneTrackers.Select(selectable.sceneElement);
                    cc.postRenderController.AddPostMeshCallbacks(() =>
                    {
                        DropCreatedOpeningFromPlaceObjects.ForceDropSelectable(sketch, selectable);
                        selectable.highlight.Show();
                    });
                }
            }
            else
            {
                // Prevent Flickering: (As the opening object has rect transform attached the error arises). Update the UI after a frame
                cc.Deselect();
                Utils.CallMethodNextFrame(() =>
                {
                    cc.SelectTarget(selectedObj);
                });
            }
        }
        if (removeDropRequest)
        {
            RemoveDropRequest();
        }
        return true;

    }

    public bool RemoveDropRequest()
    {
        bool hasRequest = dropRequest != null;
        dropRequest = null;
        return hasRequest;
    }

    #endregion // Opening Insert

    #region UI Generation

    void GenerateFurnitureUI()
    {
        _poFurniture.CreateUI();
    }

    #endregion // UI Generation
}
