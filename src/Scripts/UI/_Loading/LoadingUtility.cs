/*
 * Static front end over a single loading-canvas instance that holds a LoadingCircleHandler.
 * Initialize instantiates the canvas prefab stretched over a parent unless an instance already
 * exists. While no instance exists every static call does nothing. Showing activates the canvas
 * and forwards to the handler, and the handler's auto-hide at full determinate progress also
 * deactivates the canvas through the onAutoHide subscription.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoadingUtility : MonoBehaviour
{
    [SerializeField]
    LoadingCircleHandler _loadingCircleHandler;
    
    /// <summary>
    /// Set in Awake and cleared in OnDestroy; a later Awake overwrites it, so the last instance
    /// created wins.
    /// </summary>
    static LoadingUtility _instance;

    [SerializeField]
    Canvas canvas;

    void Awake()
    {
        _instance = this;
        // Paired with the unsubscribe in OnDestroy.
        _loadingCircleHandler.onAutoHide += OnDeterminateAutomaticHide;
    }

    void OnDestroy()
    {
        _instance = null;
        _loadingCircleHandler.onAutoHide -= OnDeterminateAutomaticHide;
    }

    void OnDeterminateAutomaticHide()
    {
        this.gameObject.SetActive(false);
    }

    /// <summary>
    /// Does nothing if an instance exists; otherwise the new canvas is stretched to fill parent
    /// with zero offsets.
    /// </summary>
    public static void Initialize(Transform parent)
    {
        if (_instance == null)
        {
            var canvasPrefab = UnityEngine.Resources.Load<GameObject>("UI_v2/LoadingCanvas");
            _instance = GameObject.Instantiate(canvasPrefab, parent).GetComponent<LoadingUtility>();
            _instance.transform.localScale = Vector3.one;
            var rt = _instance.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }
    }

    /// <summary>
    /// Overrides the parent canvas's sorting so this canvas draws at the given order.
    /// </summary>
    public static void SetSortOrder(int order = 2)
    {
        if (_instance != null)
        {
            _instance.canvas.overrideSorting = true;
            _instance.canvas.sortingOrder = order;
        }
    }

    public static void ShowIndeterminate()
    {
        if (_instance != null)
        {
            _instance._ShowIndeterminate();
        }
    }

    void _ShowIndeterminate()
    {
        this.gameObject.SetActive(true);
        _loadingCircleHandler.ShowIndeterminate(1);
    }

    public static void ShowDeterminate(LoadingCircleHandler.LoadProgressValue loadProgressValueRef = null)
    {
        if (_instance != null)
        {
            _instance._ShowDeterminate(loadProgressValueRef);
        }
    }

    void _ShowDeterminate(LoadingCircleHandler.LoadProgressValue loadProgressValueRef)
    {
        this.gameObject.SetActive(true);
        _loadingCircleHandler.ShowDeterminate(loadProgressValueRef, 1f);
    }

    public static void Hide()
    {
        if (_instance != null )
        {
            _instance._Hide();
        }
    }

    /// <summary>
    /// Moves the canvas to the end of its sibling list so it draws above its siblings.
    /// </summary>
    public static void ResetToFront()
    {
        if (_instance == null)
            return;
        
        _instance.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Deactivates the canvas, and the handler's Hide also clears its polled delegate.
    /// </summary>
    void _Hide()
    {
        this.gameObject.SetActive(false);
        _loadingCircleHandler.Hide();
    }

    /// <summary>
    /// Forwards a pushed progress value; see LoadingCircleHandler.UpdateDeterminate.
    /// </summary>
    public static void UpdateDeterminate(float loadProgress, bool cleanLoadProgressValueRef = true)
    {
        if (_instance != null)
        {
            _instance._UpdateDeterminate(loadProgress, cleanLoadProgressValueRef);
        }
    }

    void _UpdateDeterminate(float loadProgress, bool cleanLoadProgressValueRef = true)
    {
        _loadingCircleHandler.UpdateDeterminate(loadProgress, cleanLoadProgressValueRef);
    }

    /// <summary>
    /// Null while no instance exists.
    /// </summary>
    public static string SingletonName
    {
        get { return _instance == null ? (default(string)) : _instance.name; }
    }
    
    [ContextMenu("Force Validate")]
    void ForceValidate()
    {
        _loadingCircleHandler = this.GetComponentInChildren<LoadingCircleHandler>(true);
        if (_loadingCircleHandler == null)
        {
            _loadingCircleHandler = LoadingCircleHandler.Create(transform);
        }
    }

    public enum LoadType
    {
        Indeterminate,
        Determinate
    }
}
