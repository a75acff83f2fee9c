/*
 * Draws one pooled, clickable label that shows a measured length in the 2D plan view. Create takes
 * an instance from the shared pool, parents it and calls UpdateView, which fills the text,
 * rotation, state styling, wall offset and visibility from DimensionMetaData. SetScale and
 * EvaluateVisibility hide the label when it would be wider than its wall span, or when it is not
 * the first piece of a span. SetDimensionState restyles text, background and padlock, and
 * ShowDimension keeps the padlock tied to the locked state.
 */
using System;
using System.Runtime.CompilerServices;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Walkthrough2D;
using Walkthrough2D.Sketch;

public class DimensionObject
    : MonoBehaviour, IPointerClickHandler
{
    public static float WALL_DIMENSION_VISIBILITY_THRESHOLD = 0.8f;

    public static float DIMENSION_SIZE_SCALE_OFFSET = 15f;
    private static float OFFSET_FROM_WALL = .03f;
    /// <summary>
    /// Created lazily by the pool property, so every label shares one pool.
    /// </summary>
    private static DimensionObjectViewPool _pool;

    public TextMeshPro unitText;
    public TextMeshPro errorText;
    public GameObject padlockObject;
    public SpriteRenderer background;
    public DimensionMetaData metaData;
    public RectTransform rectTransform;

    public Collider padlockCollider;
    public Collider dimensionCollider;

    internal static bool IsDimension(GameObject gameObject)
    {
        return gameObject.GetComponent<DimensionObject>() != null;
    }


    private bool _isVisible = true;

    public static DimensionObjectViewPool pool =>
        _pool ?? (_pool = new DimensionObjectViewPool());

    public static GameObject dimensionObjectPrefab
    {
        get
        {
            // The prefab is loaded from Resources once, on first access, and then cached.
            if (_dimensionObjectPrefab != null)
            {
                return _dimensionObjectPrefab;
            }

            return _dimensionObjectPrefab =
                Resources.Load<GameObject>(
                    "UI/DimensionObject3D");
        }
    }

    private static GameObject _dimensionObjectPrefab =
        null;

    public bool isVisible => _isVisible;

    public DimensionState state { get; private set; }

    private Color _textColor
    {
        get => unitText.color;
        set => unitText.color = value;
    }

    public static DimensionObject Create(
        DimensionMetaData data,
        Transform parent
    )
    {
        var dimensionObject = pool.Create();

        // The pool can return null; the warning is logged and null is passed on to the caller, so
        // callers must check the result.
        if (dimensionObject == null)
        {
            Debug.LogWarning(
                $"Error in Dimension Object creation, no DimensionObject found!");
            return dimensionObject;
        }

        dimensionObject.gameObject.transform.SetParent(
            parent);

        dimensionObject.UpdateView(data);

        return dimensionObject;
    }

    public void Destroy()
    {
        pool.Destroy(this);
    }

    public void UpdateView(DimensionMetaData metaData)
    {
        this.metaData = metaData;
        UpdateView();
    }

    /// <summary>
    /// The order matters. The length text is set before SetDimensionState, because FAILED_LOCK
    /// replaces it with the locked length. Visibility is checked last, because it reads the final
    /// scale and the state.
    /// </summary>
    public void UpdateView()
    {
        var position = metaData.position;
        position.y++;

        transform.position = position;
        unitText.text = ScalarConversion.ShowAsUnit(metaData.length);


        SetRotation(metaData.angle);

        SetDimensionState(metaData.state);

        OffsetFromWall();

        EvaluateVisibility();
    }

    public void SetScale(float size)
    {
        transform.localScale = Vector3.one * size;
        OffsetFromWall();
        EvaluateVisibility();
    }

    public void EvaluateVisibility()
    {
        // Labels whose measurable is not a wall side stay visible. A null measurable or a null
        // wall side returns early and changes nothing.
        var visible = true;
        if (metaData.measurable == null)
        {
            return;
        }

        if (metaData.measurable is WallsideMeasurable wallMeasurable)
        {
            if ((wallMeasurable.wallSide == null))
            {
                return;
            }

            var isSpan = wallMeasurable.IsSpan();
            var isStartOfSpan = wallMeasurable.IsStartOfSpan();

            // When a span is split into pieces, only its first piece shows a label.
            if (isSpan && !isStartOfSpan)
            {
                visible = false;
            }
            else
            {
                // Example: a span length of 5 times 0.8 times a system threshold of 1 gives 4. A
                // rect width of 2 at a scale of 3 gives 6, which is more than 4, so the label is
                // hidden.
                var visibleThreshold =
                    wallMeasurable.wallSide.spanLength *
                    WALL_DIMENSION_VISIBILITY_THRESHOLD *
                    MainSystem.shared.dimensionVisiblityThreshold;

                var dimensionSize =
                    rectTransform.rect.width *
                    rectTransform.localScale.x;

                if (visibleThreshold < dimensionSize)
                {
                    visible = false;
                }
            }
        }

        // The collider's isTrigger flag holds the current shown state, so ShowDimension runs only
        // when visibility actually changes.
        if (visible != dimensionCollider.isTrigger)
        {
            ShowDimension(visible);
        }
    }

    public void ShowDimension(bool show)
    {
        // The padlock is toggled here only for locked labels; in other states it is managed by
        // SetDimensionState.
        dimensionCollider.isTrigger = show;
        unitText.gameObject.SetActive(show);
        background.gameObject.SetActive(show);

        if (metaData.state == DimensionState.LOCKED)
        {
            SetPadlockVisibility(show);
        }

        _isVisible = show;
    }

    public void SetRotation(float angle)
    {
        var originalRotation = transform.rotation;
        // The X rotation is fixed at 90 and Z is set to the given angle.
        transform.rotation =
            Quaternion.Euler(90, originalRotation.y, angle);
    }

    public void OffsetFromWall()
    {
        // The offset grows with the camera's orthographic size, so on screen it stays about the
        // same. Example: a size of 10 gives 0.3 world units.
        var dimensionOffset = OFFSET_FROM_WALL *
                              MainSystem.shared.w2dStructure.camera
                                  .unityCamera.orthographicSize;

        var direction = metaData.direction;
        direction.Normalize();

        // Mapping (x, y, z) to (z, y, -x) turns the wall direction 90 degrees about Y. For
        // example, (1, 0, 0) becomes (0, 0, -1), which pushes the label to one side of the wall.
        // The result replaces any position set earlier, since it starts again from
        // metaData.position.
        direction =
        (new Vector3(direction.z, direction.y,
            -direction.x));

        transform.position =
            direction * dimensionOffset + metaData.position;
    }


    // Moves a wall's dimension with its storey (when the storey's 2D position is offset)
    public void AddOffsetToWallDimensionPosition(Vector3 offset, Storey storey)
    {
        // Only labels of walls on the given storey are moved; any other label is left where it is.
        if (metaData != null && metaData.measurable is WallsideMeasurable measurable &&
            measurable.wall != null && measurable.wall.storey == storey)
        {
            transform.position += offset;
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        SketchController.SelectDimension(this);
    }


    public void SetDimensionState(DimensionState state)
    {
        this.state = state;

        // The state is stored even when no text objects exist, and then styling is skipped.
        if (unitText == null && errorText == null)
        {
            return;
        }

        errorText.gameObject.SetActive(false);
        unitText.fontStyle = FontStyles.Normal;

        if (state == DimensionState.LOCKED)
        {
            var color = background.color;
            color.a = 0.0f;
            background.color = color;
            _textColor = MainSystem.userPrefs.defaultWallLineColour;
            // The padlock appears only if the label is currently shown; ShowDimension will show it
            // later otherwise.
            if (_isVisible)
            {
                SetPadlockVisibility(true);
            }
        }
        else if (state == DimensionState.FAILED_LOCK)
        {
            var camera = CameraController.self;
            background.color = new Color(128, 0, 0, 0);
            _textColor = UITheme.error_color.color;
            if (metaData.measurable is WallsideMeasurable measurable)
            {
                // For a wall side, the struck-through main text shows the locked length and
                // errorText shows the measured length in the error colour.
                var lockedWallVec = measurable.wallSide.GetWallVec();
                _textColor = MainSystem.userPrefs.defaultWallLineColour;
                unitText.text =
                    ScalarConversion.ShowAsDecimal(lockedWallVec
                        .GetLockedLength());
                unitText.fontStyle = FontStyles.Strikethrough;

                errorText.gameObject.SetActive(true);
                errorText.text = ScalarConversion.ShowAsUnit(metaData.length);
                errorText.color = UITheme.error_color.color;
            }
        }
        else if (state == DimensionState.FREE)
        {
            var color = background.color;
            color.a = 0.0f;
            background.color = color;
            var textColor = MainSystem.userPrefs.defaultWallLineColour;
            // Free dimensions use the wall line colour at 40 percent opacity.
            textColor.a = 0.4f;
            _textColor = textColor;
            SetPadlockVisibility(false);
        }
        else if (state == DimensionState.SELECTED)
        {
            background.color = UIThemeBindExtension.Get_SELECTION_BackgroundNormal();
            _textColor = Color.white;
            SetPadlockVisibility(false);
        }
    }

    private void SetPadlockVisibility(bool show)
    {
        padlockObject.SetActive(show);
    }
}
