using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using static Walkthrough2D.Preview.SetupPropertyAreaValues;

public class AspectRatioHandler : MonoBehaviour
{
    public const string ROOT_KEY = "ASEPCTRATIO_CONFIG", ID_KEY="ID", ASPECTRATIO_KEY="AR";

    public static Vector2 aspectRatio;
    public static Vector2 orthoPespectiveRatio;
    public static float preview3DOrthographicSize;
    public static Vector2 screenShotUIAreaPosition;
    public static System.Action OnChangeAspectRatioUpdate, OnChangeAspectRatio;
    private static AspectRatioHandler handler;
    private float areaRectHeight;
    private Vector2 dragPositionOffset;
    private float spaceOffset = 30;

    private Vector4 areaPropertySize;
    public RectTransform aspectRationRect;
    public RectTransform screenRect;
    public RectTransform layoutGroupRect;
    private RectTransform areaRectBorder;
    private Canvas aspectCanvas;

    public static int MIN_WIDTH = Screen.width;
    public static int MIN_HEIGHT = Screen.height;

    private static int _width = 0;
    private static int _height = 0;

    // current width of the screen
    public static int width { get => _width; }
    public static int height { get => _height; }

    private static int _prevWidth = -1;
    private static int _prevHeight = -1;

    private static float _modifiedWidth = 0;
    private static float _modifiedHeight = 0;
    public static float modifiedWidth { get => _modifiedWidth; }
    public static float modifiedHeight { get => _modifiedHeight; }

    private static Vector2 _aspectRatioMin { get => new Vector2((Screen.width - _modifiedWidth) / 2, (Screen.height - _modifiedHeight) / 2); }
    private static Vector2 _aspectRatioMax { get => new Vector2((Screen.width + _modifiedWidth) / 2, (Screen.height + _modifiedHeight) / 2); }
    private static Vector3 _aspectRationMin_WorldPos(Camera cam) { return cam.ScreenToWorldPoint(_aspectRatioMin); }
    private static Vector3 _aspectRationMax_WorldPos(Camera cam) { return cam.ScreenToWorldPoint(_aspectRatioMax); }

    public float? newScale { get; private set; }
    public float scale { get; private set; }

    public static DataNode AspectRatioData => CreateAPData();

    public static AspectRatioHandler CreateCanvas()
    {
        var prefab = Resources.Load<GameObject>("UI_v2/DraggableUI/RoomLabelSetting/AspectRatioCanvas");
        var canvas = Instantiate(prefab);

        var canvasRect = canvas.GetComponent<RectTransform>();
        canvasRect.ChangeAnchor(UIAnchor.ALLSTRETCH, Vector2.one * 0.5f);
        canvasRect.SetRectOffsetMax(Vector2.zero);
        canvasRect.SetRectOffsetMin(Vector2.zero);

        canvas.transform.localScale = Vector3.one;
        var apcHandle = canvas.AddComponent<AspectRatioHandler>();
        apcHandle.aspectCanvas = canvas.GetComponent<Canvas>();
        apcHandle.aspectRationRect = UIHelper.FindObject<RectTransform>(canvas.transform, "PreviewSize");
        apcHandle.screenRect = UIHelper.FindObject<RectTransform>(canvas.transform, "ScreenSize");
        apcHandle.layoutGroupRect = UIHelper.FindObject<RectTransform>(canvas.transform, "LayoutGroup");
        apcHandle.areaRectBorder = UIHelper.FindObject<RectTransform>(canvas.transform, "Border");
        apcHandle.aspectRationRect.anchoredPosition = Vector2.zero;
        apcHandle.screenRect.anchoredPosition = Vector2.zero;
        apcHandle.areaRectHeight = apcHandle.layoutGroupRect.rect.height;
        apcHandle.areaPropertySize = new Vector4(200, 50, 110, 50);
        apcHandle.areaRectBorder.gameObject.SetActive(false);
        orthoPespectiveRatio = new Vector2(1, 1.74f);
        canvas.gameObject.SetActive(false);
        handler = apcHandle;
        return apcHandle;
    }

    // Show just to show the area
    public void Show()
    {
        if (aspectRationRect != null)
        {
            if (gameObject.activeSelf == false)
            {
                gameObject.SetActive(true);
            }
            var canvasRect = CameraController.self.newCanvas.GetComponent<RectTransform>().sizeDelta;
            screenRect.sizeDelta = new Vector2(Screen.width, Screen.height);
            aspectRationRect.sizeDelta = new Vector2(_modifiedWidth, _modifiedHeight);

            float reductiveScale = (Screen.height - _modifiedHeight) / Screen.height * UIHelper.canvasScaleFactor;
            float a = UIHelper.canvasScaleFactor - reductiveScale;
            float canvasSize = MonoPropertyAreaUIHandler.instance.previewCanvas.GetComponent<RectTransform>().rect.height;
            a = _modifiedHeight / canvasSize; //a makes anything inside the ratio canvas get resized accordingly
            layoutGroupRect.localScale = Vector3.one * a;
            newScale = scale = a;
        }
    }

    public void Hide()
    {
        gameObject.SetActive(false);

        if (OnChangeAspectRatioUpdate != null)
        {
            OnChangeAspectRatioUpdate = null;
        }
    }

    public bool IsOverAreaProperty(Vector2 delta)
    {
        delta.y -= ((areaRectHeight + spaceOffset) / 4);
        Vector2 anchorPos = layoutGroupRect.position;
        dragPositionOffset = delta - anchorPos;

        return RectTransformUtility.RectangleContainsScreenPoint(
                layoutGroupRect.GetChild(0) as RectTransform, delta) ;
    }

    public bool SelectAreaProperty()
    {
        if (areaRectBorder.gameObject.activeSelf == false)
        {
            areaRectBorder.gameObject.SetActive(true);
        }
        else
        {
            areaRectBorder.gameObject.SetActive(false);
        }
        return areaRectBorder.gameObject.activeSelf;
    }

    public void MovePropertyArea(Vector2 delta)
    {
        float itemScale = layoutGroupRect.localScale.x;
        float offSet = 20 * itemScale;
        float areaRectWidth = areaPropertySize.x * itemScale;
        float spaceRightWidth = areaPropertySize.z * itemScale;
        float areaRectHeight = this.areaRectHeight * itemScale;
        float spaceOffset = this.spaceOffset * itemScale;
        delta.y -= ((this.areaRectHeight + this.spaceOffset) / 4);
        layoutGroupRect.position = delta - dragPositionOffset;
        Vector2 aRPos = layoutGroupRect.anchoredPosition;
        aRPos.x = Mathf.Clamp(
            aRPos.x,
            -((_modifiedWidth / 2) - (areaRectWidth+offSet)),
            (_modifiedWidth / 2) - (spaceRightWidth+offSet));
        aRPos.y = Mathf.Clamp(
            aRPos.y,
            -(spaceOffset - offSet),
            _modifiedHeight - (areaRectHeight+offSet));
        layoutGroupRect.anchoredPosition = aRPos;
    }

    public void MoveAreaPropertyEnd()
    {
        RectTransform previewCanvasRect = MonoPropertyAreaUIHandler.instance.previewCanvas.GetComponent<RectTransform>();
        Vector2 aRPos = layoutGroupRect.anchoredPosition;
        float canvasRectHeight = previewCanvasRect.rect.height;
        float itemSale = _modifiedHeight/canvasRectHeight;
        float finalX = aRPos.x/itemSale;
        float finalY = aRPos.y/itemSale;
        screenShotUIAreaPosition = new Vector2(finalX, finalY);
    }

    public static void UpdateScreenRatio(bool forceUpdate = false)
    {
        if (aspectRatio == Vector2.zero)
        {
            return;
        }

        // this code is to calculate toolbar and canvas size unto the aspect ratio
        float canvasHeightOffset = 30;
        float canvasWidthOffset = canvasHeightOffset * UIHelper.canvasScaleFactor;
        float toolbarHeightOffset = (Toolbar.self.toolBarHeight * 2 + canvasHeightOffset) * UIHelper.canvasScaleFactor;
        bool isWider = ((Screen.width - canvasWidthOffset) / (Screen.height - toolbarHeightOffset)) < ((aspectRatio.x / aspectRatio.y));

        if (isWider)
        {
            if (_prevWidth != _width || forceUpdate || UIHelper.IsResizing)
            {
                _width = Screen.width;
                _height = (_width / (int)aspectRatio.x) * (int)aspectRatio.y;
                _prevWidth = _width;
            }
        }
        else
        {
            if (_prevHeight != _height || forceUpdate || UIHelper.IsResizing)
            {
                _height = Screen.height;
                _width = (_height / (int)aspectRatio.y) * (int)aspectRatio.x;
                _prevHeight = _height;
            }
        }
        if (isWider)
        {
            _modifiedWidth = _width - canvasWidthOffset;
            _modifiedHeight = (modifiedWidth / (int)aspectRatio.x) * (int)aspectRatio.y;
        }
        else
        {
            _modifiedHeight = _height - toolbarHeightOffset;
            _modifiedWidth = (_modifiedHeight / (int)aspectRatio.y) * (int)aspectRatio.x;
        }

        if (UIHelper.IsResizing && CameraController.self.preview.isActive)
        {
            handler.Show();
            if (OnChangeAspectRatioUpdate != null)
            {
                OnChangeAspectRatioUpdate();
            }
        }
    }

    private static void AssignAspectRation(DataNode data)
    {
        if (data.HasChild<DataNode>(ASPECTRATIO_KEY))
        {
            string[] aspectRatio = data.FindChild<StringNode>(ASPECTRATIO_KEY).StrValue.Split(':');
            float x = Utils.ReadFloat(aspectRatio[0]);
            float y = Utils.ReadFloat(aspectRatio[1]);
            Vector2 result = new Vector2(x,y);

            CameraController.self.screenCaptureAspectRatio = result;
            AspectRatioHandler.aspectRatio = result;
#if !UNITY_WEBGL
            MonoOrthographicRangeHandler.UpdateOrthoWidthPoint();
#endif
            UpdateScreenRatio(true);
            if (OnChangeAspectRatioUpdate != null)
            {
                OnChangeAspectRatioUpdate();
            }
            if(OnChangeAspectRatio != null)
            {
                OnChangeAspectRatio();
            }
        }
    }

    public static void AssignAspectRation(int id)
    {
        foreach(var node in AspectRatioData.ChildrenEnumberable())
        {
            if(node.FindChild<IntNode>(ID_KEY).IntValue == id)
            {
                AssignAspectRation(node);
                return;
            }
        }
        Utils.LogError("Unable to Acquire Skybox Data from ID, Skybox will use default setup");
    }

    public static DataNode CreateAPData()
    {
        DataNode data = DataNode.Create(ROOT_KEY);
        data.AddChild(CreateAspectRatio(0, "5:4"));
        data.AddChild(CreateAspectRatio(1, "4:3"));
        data.AddChild(CreateAspectRatio(2, "3:2"));
        data.AddChild(CreateAspectRatio(3, "16:9"));
        data.AddChild(CreateAspectRatio(4, "16:10"));

        return data;
    }

    private static DataNode CreateAspectRatio(int id, string name)
    {
        DataNode root = DataNode.Create(name);
        var idNode = IntNode.CreateIntNode(ID_KEY, id);
        root.AddChild(idNode);
        var pathNode = StringNode.CreateStringNode(ASPECTRATIO_KEY, name);
        root.AddChild(pathNode);
        return root;
    }

    internal static Vector2 RatioToScreenPosition(Vector2 ratioPosition)
    {
        Vector2 result = _aspectRatioMin; // The modified xy position will be offset from here.
        // X
        Vector2 range = new Vector2(_aspectRatioMax.x, _aspectRatioMin.y) - _aspectRatioMin; //The Range of which ratioPosition.x may be offset
        float relativeOffset = ratioPosition.x * range.magnitude; // The more x the range will be more offset as well.
        result.x = (range.normalized * relativeOffset + _aspectRatioMin).x; // Make the range offset x and make the offset position to be from the base
        // Y
        range = new Vector2(_aspectRatioMin.x, _aspectRatioMax.y) - _aspectRatioMin; // Same but with different range
        relativeOffset = ratioPosition.y * range.magnitude;
        result.y = (range.normalized * relativeOffset + _aspectRatioMin).y;

        return result;
    }

    internal static Vector2 ScreenPositionToRatio(Vector3 screenPos)
    {
        Vector2 result = Vector2.zero;

        // X
        Vector2 range = new Vector2(_aspectRatioMax.x, _aspectRatioMin.y) - _aspectRatioMin; // The range of x can be offset.
        result.x = (new Vector2(screenPos.x, _aspectRatioMin.y) - _aspectRatioMin).magnitude / range.magnitude; // get offset magnitude and divide by range makes the ratio
        // Y
        range = new Vector2(_aspectRatioMin.x, _aspectRatioMax.y) - _aspectRatioMin;
        result.y = (new Vector2(_aspectRatioMin.x, screenPos.y) - _aspectRatioMin).magnitude / range.magnitude;

        return result;
    }

    private void LateUpdate()
    {
        newScale = null;
    }
}
