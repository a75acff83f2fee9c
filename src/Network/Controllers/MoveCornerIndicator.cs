/*
 * Provides one lazily created on-screen corner marker, loaded from a Resources prefab, that
 * callers show, hide, place in screen space and size. The first read of sharedInstance
 * instantiates the prefab and caches the component. The button's RectTransform found there is what
 * every other method changes, so CreateInstance has to finish before those methods are used.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Ease = DG.Tweening.Ease;

public class MoveCornerIndicator : MonoBehaviour
{
    const string RES_PATH = "MoveCornerIndicator";
    private static MoveCornerIndicator _sharedInstance;
    private Vector3 screenPosition;
    private APEXButton moveCornerButton;
    private RectTransform rectMoveCorner;
    /// <summary>
    /// Base edge length that SetSize multiplies by the canvas scale factor. For example, 15 with a
    /// factor of 2 gives a 30 by 30 sizeDelta.
    /// </summary>
    private float DEFAULT_SIZE = 15;

    #region static

    public static MoveCornerIndicator sharedInstance
    {
        get {
            // The first instance is kept, and later reads return it without loading the prefab
            // again.
            _sharedInstance = _sharedInstance ?? CreateInstance();
            return _sharedInstance;
        }
    }

    public static MoveCornerIndicator CreateInstance()
    {
        GameObject go = Instantiate(Resources.Load<GameObject>(RES_PATH));
        MoveCornerIndicator view = go.GetComponentInChildren<MoveCornerIndicator>();
        view.moveCornerButton = go.GetComponentInChildren<APEXButton>();
        view.rectMoveCorner = view.moveCornerButton.gameObject.GetComponent<RectTransform>();
        // This runs only after rectMoveCorner is assigned, because SetSize writes to it.
        view.SetSize(view.DEFAULT_SIZE);
        return view;
    }

    public void ShowCorner(bool show)
    {
        rectMoveCorner.gameObject.SetActive(show);
    }

     public void SetScreenPosition(Vector2 screenPos)
        {
            screenPosition = screenPos;
            rectMoveCorner.position = screenPosition;
        }

    public void SetCornerIndicator(bool show, Vector2 screenPos)
    {
        ShowCorner(show);
        SetScreenPosition(screenPos);
    }

    public void SetSize(float size)
    {
        rectMoveCorner.sizeDelta = Vector2.one * (size * UIHelper.canvasScaleFactor);
    }

    #endregion
}
