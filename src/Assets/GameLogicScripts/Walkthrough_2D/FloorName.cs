/*
 * Builds and places the floor-name label for one storey in a 2D walkthrough view. Create makes an
 * entity, attaches a FloorName and has CreateCore add a TextMeshPro game object as that entity's
 * core. Scale, angle and position live on storey2D.storey, so the Set methods write both the
 * stored value and the transform, and FloorNamePosition reads them back or falls back to a default
 * spot inside the storey. SetFontScaleFactor sizes the font and the rect from the camera's
 * orthographic size, using the rectSize saved by SetRectSize, so the rect collapses to zero if
 * SetRectSize has not run first. A resize can be pushed to other labels through a popup.
 */
using System;
using UnityEngine;
using TMPro;

namespace Walkthrough2D
{
    public class FloorName : BaseComponent
    {
        public bool isWidgetsShown = true;

        public TextMeshPro textMeshPro { get; set; }
        public BoxCollider bc { get; set; }

        /// <summary>
        /// Reads and writes the storey's stored value, so scale, angle and position persist with
        /// the storey rather than with this component.
        /// </summary>
        public float scale
        {
            get { return storey2D.storey.floorNameScale; }
            set { storey2D.storey.floorNameScale = value; }
        }

        public float angle
        {
            get { return storey2D.storey.floorNameAngle; }
            set { storey2D.storey.floorNameAngle = value; }
        }

        public Vector3 position
        {
            get { return storey2D.storey.floorNamePosition; }
            set { storey2D.storey.floorNamePosition = value; }
        }

        /// <summary>
        /// Looked up through W2DUtils on every access, not cached.
        /// </summary>
        Transform transform2D { get { return W2DUtils.GetTransform(entity); } }

        string arialNarrowFont = "Fonts & Materials/ARIALN SDF";
        static Color DEFAULT_COLOR = new Color(0.1f, 0f, 0f, 1f);

        /// <summary>
        /// Loaded from Resources on every access; the as cast yields null if the asset is not a
        /// TMP_FontAsset.
        /// </summary>
        TMP_FontAsset targetFont { get { return Resources.Load(arialNarrowFont) as TMP_FontAsset; } }

        StoreyReference storey2D;
        MmCamera viewingCamera;
        Vector2 rectSize;
        string name;

        const string GAMEOBJECT_NAME = "TMP";
        const float MIN_FONT_SIZE = 3f;
        const float MAX_FONT_SIZE = 5f;
        const float DEFAULT_FONT_SIZE = 10f;
        const float ORTHO_SIZE_FACTOR = 20f;

        #region Setup
        /// <summary>
        /// The camera may be left null here; SetFontScaleFactor adopts the camera it is given if
        /// none was set.
        /// </summary>
        public static FloorName Create(StoreyReference storey, MmCamera viewingCamera = null)
        {
            var entity = BaseEntity.Create();
            var floorName = entity.cached.floorNameReference = entity.AddComponent<FloorName>();
            floorName.viewingCamera = viewingCamera;
            floorName.storey2D = storey;
            floorName.CreateCore();
            return floorName;
        }

        private void CreateCore()
        {
            var go = new GameObject(GAMEOBJECT_NAME);


            textMeshPro = go.AddComponent<TextMeshPro>();
            textMeshPro.font = targetFont;
            // Auto sizing stays bounded by fontSizeMin and fontSizeMax, which SetFontScaleFactor
            // sets later.
            textMeshPro.enableAutoSizing = true;
            textMeshPro.fontSize = DEFAULT_FONT_SIZE;
            textMeshPro.fontStyle = FontStyles.Bold;
            textMeshPro.alignment = TextAlignmentOptions.Center;
            textMeshPro.color = MainSystem.userPrefs.defaultWallLineColour;
            textMeshPro.enableWordWrapping = false;
            textMeshPro.overflowMode = TextOverflowModes.Ellipsis; //use ellipsis as last resort

            RoomLabelBase.AssignMaterial(textMeshPro, false);
            // Visibility comes from user preferences at creation time only.
            textMeshPro.GetComponent<MeshRenderer>().enabled = MainSystem.userPrefs.showFloorNames;
            entity.core.SetCore(go);
        }

        public static GameObject CreateFloorNameHolder()
        {
            // Rotated 90 degrees about X so a child's local XY plane lies flat on the world XZ
            // plane, lifted 0.05 above it.
            var floorNameHolder = new GameObject("FloorNameHolder") { layer = UnityLayer.Preview };
            var holderTransform = floorNameHolder.transform;
            holderTransform.localEulerAngles = new Vector3(90f, 0f, 0f);
            holderTransform.localPosition = new Vector3(0f, 0.05f, 0f);
            return floorNameHolder;
        }

        #endregion

        #region Action Function 

        public void SetFontScaleFactor(MmCamera cameraEntity)
        {
            if (viewingCamera == null)
            {
                viewingCamera = cameraEntity;
            }

            float fontSizeMax = 0f;
            float fontSizeMin = MIN_FONT_SIZE;

            // The factor steps from 1 to 2 as the view zooms out. Orthographic size 10 gives
            // int(0.5)+1 = 1 and a max font of 10/1*0.5 = 5; size 30 gives int(1.5)+1 = 2 and max
            // 7.5; size 100 gives 6, clamped to 2, so max 25.
            var currentSizeFactor = (float)Mathf.Clamp((int)(cameraEntity.orthographicSize / ORTHO_SIZE_FACTOR) + 1, 1, 2);
            float scale = 0.5f;
            fontSizeMax = (cameraEntity.orthographicSize / currentSizeFactor) * scale;

            textMeshPro.fontSizeMin = fontSizeMin;
            textMeshPro.fontSizeMax = fontSizeMax;
            textMeshPro.ForceMeshUpdate();

            // The trigger collider is added only once, on the first call.
            if (textMeshPro.gameObject.GetComponent<BoxCollider>() == null)
            {
                bc = textMeshPro.gameObject.AddComponent<BoxCollider>();
                bc.isTrigger = true;
            }

            SetFontSize(textMeshPro, fontSizeMin, fontSizeMax);

            var rect = transform2D as RectTransform;
            // The rect only grows, never shrinks: orthographic size 10 gives 0.5, raised to 1,
            // while size 40 doubles the saved rectSize.
            var factor = Mathf.Max(1f, (viewingCamera.orthographicSize / ORTHO_SIZE_FACTOR));
            rect.sizeDelta = new Vector2(rectSize.x * factor, rectSize.y * factor);

        }

        private void SetFontSize(TextMeshPro textMeshPro, float fontSizeMin, float fontSizeMax)
        {
            // A lerp parameter of 1 returns fontSizeMax exactly, so the start size is the maximum
            // and auto sizing may shrink it down to the minimum.
            textMeshPro.fontSize = Mathf.Lerp(fontSizeMin, fontSizeMax, 1f);
        }

        public void SetName(string newName)
        {
            if (textMeshPro == null)
            {
                return;
            }
            // Stored and shown in upper case, while the game object name keeps the original case.
            name = textMeshPro.text = newName.ToUpper();
            W2DUtils.GetGameObject(entity).name = "TMP-" + newName;
        }

        public void SetTransform(Transform parent)
        {
            transform2D.SetParent(parent);
        }

        public void SetScale(float scale)
        {
            this.scale = scale;
            transform2D.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Selected keeps only this label's new scale. Same Size rescales the labels whose scale
        /// equals originalScale. All rescales every label. Closing the popup restores this label to
        /// originalScale.
        /// </summary>
        public void ApplyResizeToOtherLabels(float originalScale, float newScalse)
        {
            PopupUtility.PopupParameters parameters = PopupUtility.CreateParameters();
            parameters.headerTitle = "Resizing room label";
            parameters.description = "Apply resized floor name label to...";

            parameters.btn1Str = "Selected";
            parameters.btn2Str = "Same Size";
            parameters.btn3Str = "All";

            parameters.button1Color = PopupUtility.PopupParameters.ButtonColor.Blue;
            parameters.button2Color = PopupUtility.PopupParameters.ButtonColor.Blue;
            parameters.button3Color = PopupUtility.PopupParameters.ButtonColor.Blue;

            parameters.btn1Method = () =>
            {
                QueuedPopupViews.CloseAll();
            };

            parameters.btn2Method = () =>
            {
                GetOtherFloorNameLabels(newScalse, originalScale);
                QueuedPopupViews.CloseAll();
            };

            parameters.btn3Method = () =>
            {
                GetOtherFloorNameLabels(newScalse);
                QueuedPopupViews.CloseAll();
            };

            parameters.btnCloseMethod = () =>
            {
                SetScale(originalScale);
                QueuedPopupViews.CloseAll();
            };

            PopupUtility.Show(parameters, false);
        }

        /// <summary>
        /// An originalScale of 0 means apply to every label; otherwise only exact float matches
        /// change. With label scales 1, 1 and 2, originalScale 1 and newScalse 1.5, the first two
        /// become 1.5.
        /// </summary>
        public void GetOtherFloorNameLabels(float newScalse, float originalScale = 0)
        {
            foreach (FloorName floorName in CameraController.self.w2dStructure.floorNames)
            {
                if (originalScale != 0f && floorName.scale == originalScale)
                {
                    floorName.SetScale(newScalse);
                }
                else if (originalScale == 0f)
                {
                    floorName.SetScale(newScalse);
                }
            }
        }

        public void SetAngle(float angle)
        {
            this.angle = angle;
            transform2D.localEulerAngles = new Vector3(0f, 0f, angle);
        }

        public void SetPosition(Vector3 position)
        {
            this.position = position;
            transform2D.position = position;
        }

        /// <summary>
        /// All three stored values being zero is treated as never having been placed.
        /// </summary>
        public void FloorNamePosition(float bottomPad)
        {
            //Floor label position not set
            if (position == Vector3.zero && angle == 0f && scale == 0f)
            {
                //Set the default position of the floor name
                var targetPosition = storey2D.targetPosition;
                targetPosition.z -= bottomPad; //Push the 3D text up so it can fit inside the storey rect
                transform2D.position = targetPosition;
                transform2D.localEulerAngles = Vector3.zero;
            }
            else
            {
                //Set the floor name position from the stored values
                transform2D.position = position;
                transform2D.localEulerAngles = new Vector3(0f, 0f, angle);
                // Stored values are applied without being written back.
                transform2D.localScale = Vector3.one * scale;
            }
        }

        public void SetRectSize(Vector3 size)
        {
            var rect = transform2D as RectTransform;
            var scaleFactor = 1f;
            // The width takes size.x and the height takes one third of size.z; a size of (12, 0,
            // 9) gives (12, 3). The result is kept as rectSize for SetFontScaleFactor to scale.
            rect.sizeDelta = new Vector2(size.x * scaleFactor, size.z * (scaleFactor / 3f));
            rectSize = rect.sizeDelta;
        }

        public void SetFloorNameValues()
        {
            // Assumes uniform scale, taking only x, and copies the transform into the storey's
            // stored values.
            scale = transform2D.localScale.x;
            position = transform2D.position;
            angle = transform2D.localEulerAngles.z;
        }

        #endregion

        #region Destroy Function
        public static void DestroyEntity(FloorName floorName)
        {
            //Need to manually destroy the game object
            floorName.Destroy();
            // The TMP game object is destroyed first, then the entity.
            BaseEntity.DestroyEntity(floorName.entity);
        }
        void Destroy()
        {
            // Null when CreateCore never ran.
            if (textMeshPro != null)
            {
                UnityEngine.Object.Destroy(textMeshPro.gameObject);
            }
        }
        #endregion
    }
}
