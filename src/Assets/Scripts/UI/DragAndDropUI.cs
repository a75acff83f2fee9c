using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using System;

//https://stackoverflow.com/questions/35053109/drag-a-3d-model-from-panel-to-viewport-in-unity
//https://answers.unity.com/questions/7919/how-can-i-drag-a-gameobject-from-the-hierarchy-win.html
//https://answers.unity.com/questions/1257700/draghandler-onpointerdown-hides-scrollbar-how-to.html
/// <summary>
/// Does dragggggggingggg
/// </summary>
public class DragAndDropUI : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
{
    public string path;
    [HideInInspector]
    public bool isDragging = false;
    /*
    * We do not drop if UI Scrolling (Open Dill, releases mouse over the drop area? -> dirty mod
    */
    public bool didUIScroll { get; private set; } = false;

    /// <summary>
    /// POController, our ContextMenu helper
    /// </summary>
    private POController poController { get { return MainSystem.shared.poController; } }

    /// <summary>
    /// Scrolling needs to be handled manually if we want to support the drag and drop at the same time
    /// https://answers.unity.com/questions/1257700/draghandler-onpointerdown-hides-scrollbar-how-to.html
    /// </summary>
    private ScrollRect scrollRect;
    
    /// <summary>
    /// Callback when up has been invoked (no need to check drag contents)
    /// </summary>
    public Action onPointerUp;

    /// <summary>
    /// Callback when performing drag (no need to check drag contents)
    /// </summary>
    public Action onDrag;

    /// <summary>
    /// If a specific button is selected (NORMAL MODE)
    /// </summary>
    private APEXButton apexButton;

    /// <summary>
    /// Whether we are selected the provided button
    /// </summary>
    [HideInInspector]
    public bool isSeleceted = false;
    
    private bool hadInsertRequest;
    
    private bool onDragStart = true;

    void Start()
    {
        scrollRect = GetComponentInParent<ScrollRect>();
        apexButton = GetComponent<APEXButton>();
    }

    /// <summary>
    /// Callback when the gameobject has been selected (BEGIN DRAG IS CONTINUED UNTIL WE RELEASE)
    /// </summary>
    /// <param name="data"></param>
    public void OnBeginDrag(PointerEventData eventData)
    {
        hadInsertRequest = false;
        
        isDragging = true;
        onDragStart = true;
        didUIScroll = true;
        scrollRect.OnBeginDrag(eventData);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (onPointerUp != null)
        {
            
            poController.InformOpeningType(path);
            onPointerUp();
            if (hadInsertRequest)
            {
                poController.Hide();
            }
            hadInsertRequest = false;
            this.isDragging = false;
        }
    }

   

    /// <summary>
    /// Callback when dragging the the gameobject (TIMED CALLBACK WHILE DRAGGING, we need to ensure we only create a new object once)
    /// </summary>
    /// <param name="data"></param>
    public void OnDrag(PointerEventData eventData)
    {
        CameraController view = CameraController.self;
        bool isMouseOverUI = view.IsOverUI();

        if (isDragging && !isMouseOverUI)
        {
            if (onDragStart)
            {
                didUIScroll = false;
                hadInsertRequest = poController.RemoveDropRequest();

                if (view.sketch.isActive)
                {
                    string lowerCasePath = path.ToLower();
                    //Opening, if we cannot instantiate anything then we DO NOT HAVE an opening
                    if (OpeningHandler.IsDoorOrWindowPath(path))
                    {
                        //Ensure that we get knowledge that this is of the door type ()
                        view.sketch.SetCreateOpeningSystems(path);
                    }
                    else
                    {
                        view.sketch.CreateObject(path);
                    }

                    
                    view.isDragAndDroppingObject = true;
                }
                else
                {      
                    view.DropCurrentObjectIfNotSelected();
                    view.InformDragObject(path);
                }
                onDragStart = false;
            }
          
        }
        else if (isDragging && isMouseOverUI)
        {
            scrollRect.OnDrag(eventData);
        }
    }

    /// <summary>
    /// Callback when we have released (DRAG ENDED,, SPECIFICALLY CALLED WITH POINTER UP)
    /// </summary>
    /// <param name="data"></param>
    public void OnEndDrag(PointerEventData eventData)
    {
        didUIScroll = false;

        if (!isDragging) return;

        scrollRect.OnEndDrag(eventData);
        CameraController.self.InformDragObjectFinished();
    }

    /// <summary>
    /// Callback when pointer has been wobbled inside
    /// </summary>
    /// <param name="data"></param>
    public void OnPointerEnter(PointerEventData data)
    {
       
            if (GetComponentInChildren<NicerOutline>() != null)
            {
                NicerOutline thisOutline = GetComponentInChildren<NicerOutline>();

                if (!thisOutline.enabled)
                {
                    thisOutline.enabled = true;
                }
            }
        
    }

    /// <summary>
    /// Callback when pointer has been wobbled outside of the component
    /// </summary>
    /// <param name="data"></param>
    public void OnPointerExit(PointerEventData data)
    {
        if (GetComponentInChildren<NicerOutline>() != null)
        {
            NicerOutline thisOutline = GetComponentInChildren<NicerOutline>();
            if (thisOutline.enabled && !isSeleceted)
            {
                thisOutline.enabled = false;
            }
        }

        if (!isSeleceted)
        {
            apexButton.ForceStateUpdate(APEXSelectState.Normal);
        }
    }

   
}
