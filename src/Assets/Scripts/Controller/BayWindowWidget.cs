using UnityEngine;

// The depth handle of the selected bay window: it stands at the middle of the bay's front pane, and dragging it
// (ApplyDepthOffset) moves the front of the bay in or out.
public class BayWindowWidget : MonoBehaviour
{
    public const float minDepth = 0.1f;
    public const float handleSize = 0.15f;

    static BayWindowWidget _instance;
    public static BayWindowWidget instance
    {
        get
        {
            if (_instance == null)
                _instance = new GameObject("BayWindowWidget").AddComponent<BayWindowWidget>();
            return _instance;
        }
    }

    GameObject handle;
    Window target;

    void Awake()
    {
        _instance = this;
        handle = GameObject.CreatePrimitive(PrimitiveType.Cube);
        handle.name = "BayDepthHandle";
        handle.transform.SetParent(transform, false);
        handle.transform.localScale = Vector3.one * handleSize;
        handle.SetActive(false);
    }

    public bool IsDepthWidget(GameObject obj)
    {
        return obj != null && obj == handle;
    }

    void LateUpdate()
    {
        CameraController cc = CameraController.self;
        GameObject selected = cc != null ? cc.selectedObj : null;
        Window window = selected != null ? selected.GetComponentInParent<Window>() : null;
        target = window != null && window.bayWindow != null ? window : null;
        handle.SetActive(target != null);
        if (target != null)
            PlaceHandle();
    }

    void PlaceHandle()
    {
        BayWindow3DBuilder bay = target.bayWindow;
        Vector3 pos = bay.midPanel.line.midpoint;
        pos.y = target.transform.position.y + bay.height / 2f;
        handle.transform.position = pos + bay.normal * handleSize;
    }

    // Moves the front of the bay to where the pointer at pixel meets the handle's height
    public void ApplyDepthOffset(Vector3 pixel)
    {
        if (target == null || target.bayWindow == null)
            return;
        CameraController cc = CameraController.self;
        Ray ray = cc.mCamera.ScreenPointToRay(pixel);
        Vector3 handlePos = handle.transform.position;
        var plane = new Plane(Vector3.up, handlePos);
        if (!plane.Raycast(ray, out float enter))
            return;
        Vector3 hit = ray.GetPoint(enter);
        BayWindow3DBuilder bay = target.bayWindow;
        float offset = Vector3.Dot(hit - handlePos, bay.normal);
        bay.depth = Mathf.Max(minDepth, bay.depth + offset);
        target.Create();
        PlaceHandle();
    }
}
