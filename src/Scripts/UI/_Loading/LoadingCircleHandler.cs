/*
 * Animates a radial-fill UI Image as a loading spinner in one of two modes set by the Show
 * methods, and Update dispatches on that mode every frame. Indeterminate mode spins the image and
 * cycles through four fill phases that grow and shrink the arc while swapping fill origin and
 * direction. Determinate mode eases the arc toward a target progress that is either polled from a
 * delegate or pushed through UpdateDeterminate. When progress reaches 1 it hides itself and raises
 * onAutoHide. Create instantiates the prefab under a parent, and the extension method adds
 * position and scale.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoadingCircleHandler : MonoBehaviour
{
    [SerializeField] private LoadingAnimationFields indeterminateAnimationFields;
    
    /// <summary>
    /// Applied to the outer transform on every even phase, so each grow-and-shrink pair of phases
    /// turns the spinner by a further -45 degrees.
    /// </summary>
    float _nextEvenRotateJump = -45f;
    float _minFillAmount = 0.1f;
    float _maxFillAmount = 0.75f;
    /// <summary>
    /// Phases run 0 to 3, and each phase number is also used as the Image fillOrigin.
    /// </summary>
    int _maxFillStatus = 4;
    int _fillStatus;
    /// <summary>
    /// Start and end fill of the current phase, written by SetFillValues.
    /// </summary>
    float _fillFr = -1f;
    float _fillTo = -1f;
    float _fillCurrentTime = 0f;
    
    [SerializeField] private LoadingAnimationFields determinateAnimationFields;

    public delegate float LoadProgressValue();

    LoadProgressValue loadProgressValueRef;

    float _targetLoadProgress;
    float _currentLoadprogress;
    /// <summary>
    /// Scales determinate fill speed by how far the display lags the target; see SetTargetProgress.
    /// </summary>
    float _speedMultiplier = 1f;

    LoadType _loadType;

    public event OnAutoHide onAutoHide;

    [SerializeField] Image _loadingCircleImage;
    [SerializeField] RectTransform _loadingCircleImageRT;
    [SerializeField] RectTransform _rectTransform;
    [SerializeField] Text _txtLoader;

    float loadingCircleFillAmount
    {
        get { return _loadingCircleImage.fillAmount; }
        set { _loadingCircleImage.fillAmount = value; }
    }

    int loadingCircleFillOrigin
    {
        get { return _loadingCircleImage.fillOrigin; }
        set { _loadingCircleImage.fillOrigin = value; }
    }

    public float loadingCircleRotateValue
    {
        get { return _loadingCircleImageRT.localEulerAngles.z; }
        set { _loadingCircleImageRT.localEulerAngles = new Vector3(0, 0, value); }
    }

    public LoadType loadType
    {
        get { return _loadType; }
    }

    private void OnDestroy()
    {
        // Drops all subscribers so none are called after destruction.
        onAutoHide = null;
    }

    private void Update()
    {
        switch (_loadType)
        {
            case LoadType.Indeterminate:
                UpdateIndeterminate();
                break;
            case LoadType.Determinate:
                UpdateDeterminate();
                break;
        }
    }

    /// <summary>
    /// Each frame rotates by rotateSpeed times deltaTime and eases the fill from _fillFr to _fillTo
    /// over fillDuration, then snaps to _fillTo and advances the phase. Example: on an even phase
    /// the fill goes from 0.1 to 0.75, and the next odd phase shrinks it back to 0.1.
    /// </summary>
    void UpdateIndeterminate()
    {
        var delta = Time.deltaTime;
        this.loadingCircleRotateValue -= this.indeterminateAnimationFields.rotateSpeed * delta;
        _loadingCircleImage.fillAmount = easeOutQuart(_fillFr, _fillTo, _fillCurrentTime / indeterminateAnimationFields.fillDuration);
        _fillCurrentTime += delta;
        if (_fillCurrentTime > indeterminateAnimationFields.fillDuration)
        {
            _loadingCircleImage.fillAmount = _fillTo;
            _fillCurrentTime = 0;
            NextFillValues();
        }
    }

    /// <summary>
    /// Cycles 0, 1, 2, 3, 0 and so on.
    /// </summary>
    void NextFillValues()
    {
        _fillStatus = (_fillStatus + 1) % _maxFillStatus;
        SetFillValues(_fillStatus);
    }

    /// <summary>
    /// Phase 0 applies one even-phase jump to the outer transform, but the rotations are zeroed
    /// right after, so the spinner restarts upright.
    /// </summary>
    void ResetValues()
    {
        SetFillValues(0);
        _fillCurrentTime = 0;
        _loadingCircleImage.fillAmount = 0;
        _loadingCircleImageRT.localRotation = Quaternion.identity;
        _rectTransform.localRotation = Quaternion.identity;

        if (_txtLoader != null)
        {
            _txtLoader.text = string.Empty;
            _txtLoader.gameObject.SetActive(false);
        }
    }

    const float MAX_ROTATE = 360;
    const float DETERMINATE_FILL_DURATION = 1f;

    /// <summary>
    /// Clamps to 0..1 and sets fill and rotation through easeOutQuart; with a duration of 1 the
    /// ease input equals the progress. Example: progress 0.5 gives 1 - 0.5^4 = 0.9375, so fill is
    /// 0.9375 and rotation is 0.9375 × -180 = -168.75 degrees.
    /// </summary>
    void UpdateLoadProgress(float loadProgress)
    {
        _currentLoadprogress = Mathf.Clamp01(loadProgress);
        this.loadingCircleFillAmount = easeOutQuart(0, 1, _currentLoadprogress / DETERMINATE_FILL_DURATION);
        this.loadingCircleRotateValue = easeOutQuart(0, -_currentLoadprogress* MAX_ROTATE, _currentLoadprogress / DETERMINATE_FILL_DURATION);
    }

    /// <summary>
    /// Polls the delegate if one is set, then moves current progress toward the target by deltaTime
    /// × fillSpeed × multiplier without overshooting. Progress never decreases here, and at exactly
    /// 1 the spinner hides and raises onAutoHide.
    /// </summary>
    void UpdateDeterminate()
    {
        if (this.loadProgressValueRef != null)
        {
            this.SetTargetProgress(this.loadProgressValueRef());
        }

        if (_currentLoadprogress < _targetLoadProgress)
        {
            this.UpdateLoadProgress(Mathf.Min(_targetLoadProgress, _currentLoadprogress + Time.deltaTime * this.determinateAnimationFields.fillSpeed * _speedMultiplier));
        }

        if (_currentLoadprogress == 1f)
        {
            Hide();
            if(onAutoHide != null)
            {
                onAutoHide();
            }
        }
    }

    /// <summary>
    /// The multiplier grows with the gap: a gap of 0 gives 0.5, 0.5 gives 2, and 1 or more gives
    /// 3.5 because Lerp clamps; negative gaps also give 0.5.
    /// </summary>
    void SetTargetProgress(float val)
    {
        _targetLoadProgress = val;
        _speedMultiplier = Mathf.Lerp(.5f, 3.5f, (_targetLoadProgress-_currentLoadprogress) / DETERMINATE_FILL_DURATION);
    }

    /// <summary>
    /// Quartic ease-out from start to end: (end - start) × (1 - (value - 1)^4) + start. Value 0
    /// gives start and value 1 gives end; inputs outside 0..1 are not clamped.
    /// </summary>
    float easeOutQuart(float start, float end, float value)
    {
        value--;
        end -= start;
        return -end * (value * value * value * value - 1) + start;
    }

    /// <summary>
    /// Even phases grow clockwise from 0.1 to 0.75, odd phases shrink counterclockwise from 0.75 to
    /// 0.1, and the phase number becomes the fill origin. Even phases also turn the outer transform
    /// by _nextEvenRotateJump and turn a visible text by the opposite angle.
    /// </summary>
    void SetFillValues(int value)
    {
        _fillStatus = value;
        bool isEven = _fillStatus % 2 == 0;
        _fillFr = isEven ? _minFillAmount : _maxFillAmount;
        _fillTo = isEven ? _maxFillAmount : _minFillAmount;
        _loadingCircleImage.fillClockwise = isEven;
        _loadingCircleImage.fillOrigin = _fillStatus;
        if (isEven)
        {
            _rectTransform.Rotate(0,0, _nextEvenRotateJump, Space.Self);
            if(_txtLoader != null && _txtLoader.gameObject.activeSelf)
                _txtLoader.rectTransform.Rotate(0,0, -_nextEvenRotateJump, Space.Self);
        }
    }

    /// <summary>
    /// Clears the polled delegate so a later show or update does not keep reading it.
    /// </summary>
    public void Hide()
    {
        this.gameObject.SetActive(false);
        loadProgressValueRef = null;
    }

    /// <summary>
    /// Phase 2 sets the fill direction and origin, and because it runs after ResetValues it leaves
    /// the outer transform turned by one -45 degree jump. Progress restarts at 0 whatever the
    /// delegate reports.
    /// </summary>
    public void ShowDeterminate(LoadProgressValue loadProgressValueRef, float scaleFactor = 1)
    {
        _loadType = LoadType.Determinate;
        ResetValues();
        SetFillValues(2);
        this.gameObject.SetActive(true);
        this.loadProgressValueRef = loadProgressValueRef;
        _targetLoadProgress = 0;
        _currentLoadprogress = 0;
        _rectTransform.localScale = Vector3.one * scaleFactor;
    }

    public void ShowIndeterminate(float scaleFactor = 1)
    {
        _loadType = LoadType.Indeterminate;
        ResetValues();
        _rectTransform.localScale = Vector3.one * scaleFactor;
        this.gameObject.SetActive(true);
        // Moved to the last sibling so it draws above its siblings.
        this.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Loads the prefab under parent at 86x86 and scale 1. If no text is assigned, the first child
    /// Text found is used; it gets the B2 theme and starts hidden.
    /// </summary>
    public static LoadingCircleHandler Create(Transform parent)
    {
        var sizeDelta = new Vector2(86, 86);
        var loadingCircleHandler =
            Instantiate(Resources.Load("UI_v2/LoadingCircle") as GameObject, parent).GetComponent<LoadingCircleHandler>();
        loadingCircleHandler._rectTransform.sizeDelta = sizeDelta;
        loadingCircleHandler.transform.localScale = Vector3.one;
        if (loadingCircleHandler._txtLoader == null)
            loadingCircleHandler._txtLoader = loadingCircleHandler.GetComponentInChildren<Text>();
        ApplyTextTheme.ApplyB2(loadingCircleHandler._txtLoader);
        loadingCircleHandler._txtLoader.gameObject.SetActive(false);
        return loadingCircleHandler;
    }

    public enum LoadType
    {
        Indeterminate,
        Determinate
    }
    
    /// <summary>
    /// Pushes a progress value. By default it also drops the polled delegate so the next Update
    /// does not overwrite the value.
    /// </summary>
    public void UpdateDeterminate(float loadProgress, bool cleanLoadProgressValueRef = true)
    {
        if(cleanLoadProgressValueRef)
            this.loadProgressValueRef = null;
        this.SetTargetProgress(loadProgress);
    }

    public void SetAnchoredPosition(Vector2 pos)
    {
        _rectTransform.anchoredPosition = pos;
    }

    public void SetScaleFactor(float val)
    {
        _rectTransform.localScale = Vector3.one * val;
    }

    /// <summary>
    /// Expects progress already in percent and shows it as a whole number in the current culture,
    /// so 42.6 shows as 43%.
    /// </summary>
    public void SetProgressPercentage(float progress)
    {
        _txtLoader.gameObject.SetActive(true);
        _txtLoader.text = $"{progress:N0}%";
    }

    [ContextMenu("Force Validate")]
    void ForceValidate()
    {
        _rectTransform = GetComponent<RectTransform>();
        _loadingCircleImageRT = transform.Find("LoadingCircleImage").GetComponent<RectTransform>();
        _loadingCircleImage = _loadingCircleImageRT.GetComponent<Image>();
        indeterminateAnimationFields = Resources.Load<LoadingAnimationFields>("IndeterminateLoadingAnimationFields");
        determinateAnimationFields = Resources.Load<LoadingAnimationFields>("DeterminateLoadingAnimationFields");
    }

    public delegate void OnAutoHide();
}



public static class LoadingCircleHandlerExtensions
{
    /// <summary>
    /// Creates a spinner under rt and places it; by default it sits at the anchor point at scale 1.
    /// </summary>
    public static LoadingCircleHandler AddLoadingCircle(this RectTransform rt, Vector2 anchoredPosition = default(Vector2), float scaleFactor = 1)
    {
        var loadingCircleHandler = LoadingCircleHandler.Create(rt);
        loadingCircleHandler.SetAnchoredPosition(anchoredPosition);
        loadingCircleHandler.SetScaleFactor(scaleFactor);
        return loadingCircleHandler;
    }
}
