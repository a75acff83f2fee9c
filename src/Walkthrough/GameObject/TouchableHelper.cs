/*
 * Hit tests for a world-space click against windows, walls and plain colliders, each behind the
 * ITouchable interface. Most tests turn the world point into a ray from the given camera through
 * that point's screen position and raycast against the object. The fallbacks are geometric: window
 * bounds for windows that are not on a curved wall, and a distance tolerance for walls too thin to
 * click precisely.
 */
using Vectrosity;
using UnityEngine;
using TMPro;

namespace Walkthrough2D
{
    public sealed class TouchWindow : ITouchable
    {
        TouchBounds touchBounds;
        WindowReference windowReference;
        private GameObject windowRefGO { get { return W2DUtils.GetGameObject(windowReference); } }
        bool isWallCurved;
        Camera camera;
        /// <summary>
        /// Raycast hit buffer, allocated only for curved walls; RaycastNonAlloc reports at most
        /// five hits into it, so when more colliders lie on the ray some are not reported.
        /// </summary>
        RaycastHit[] hits;

        bool canUsedCurveCheck
        {
            get
            {
                return windowReference.window.bayWindow == null;
            }
        }

        internal TouchWindow(WindowReference windowReference, Camera camera)
        {
            this.windowReference = windowReference;
            this.camera = camera;
            // Curved-wall raycasting is used only when the window is not a bay window; bay windows
            // and windows on straight walls use the bounds test.
            isWallCurved = windowReference.wall.IsCurved() && canUsedCurveCheck;

            if (isWallCurved)
            {
                var max = 5;
                hits = new RaycastHit[max];
            }
            // Bounds are taken from the window object once, at construction.
            touchBounds = new TouchBounds(windowRefGO);
        }

        public float distance { get; private set; }

        public bool IsTouched(Vector3 worldPosition)
        {
            if (isWallCurved)
            {
                Ray ray = camera.ScreenPointToRay(camera.WorldToScreenPoint(worldPosition));
                Debug.DrawRay(ray.origin, ray.origin + ray.direction * 20, Color.yellow);

                float distance = 1000;
                // The local 1000 caps the ray length; only the first hitCount buffer entries are
                // valid, and the rest may be left over from earlier calls.
                int hitCount = Physics.RaycastNonAlloc(ray, hits, distance);
                for (int i = 0; i < hitCount; i++)
                {
                    if (IsChildOfWindorReferenceGO(hits[i].transform))
                        return true;
                }
                return false;
            }
            else
            {
                return touchBounds.IsTouched(worldPosition);
            }
        }

        private bool IsChildOfWindorReferenceGO(Transform transform)
        {
            // The child list is rebuilt for every hit checked. It includes the window's own
            // RectTransform, and a hit on an object without a RectTransform never matches.
            var windowChildrenTransforms = W2DUtils.GetTransform(windowReference).GetComponentsInChildren<RectTransform>();
            foreach (var child in windowChildrenTransforms)
            {
                if (child == transform)
                    return true;
            }

            return false;
        }
    }

    public sealed class TouchWall : ITouchable
    {
        Wall wall;
        const float MAX_DIST = 1f, MIN_DIST = .25f;
        const float CLICKABLE_CM_THICKNESS = .25f; //in centimeters;
        Camera camera;
        Collider collider2D;
        public TouchWall(Wall targetWall, Camera usedCamera, Collider collider)
        {
            wall = targetWall;
            camera = usedCamera;
            collider2D = collider;
        }

        public float distance { get; private set; }
        public bool IsTouched(Vector3 position)
        {
            bool isTouched = false;
            // Thickness is converted to centimetres with the camera. Walls thicker than 0.25 cm
            // get an exact collider raycast; thinner ones get a distance tolerance that grows as
            // the wall gets thinner.
            var wallThickness = ScalarConversion.UnityDistanceToCentimeter(camera, wall.thickness);
            if (wallThickness > CLICKABLE_CM_THICKNESS)
            {
                var screenPoint = camera.WorldToScreenPoint(position);
                var ray = camera.ScreenPointToRay(screenPoint);
                RaycastHit hit;
                if (collider2D.Raycast(ray, out hit, Mathf.Infinity))
                {
                    return true;
                }

            }
            else
            {
                // Example: thickness 0.1 gives (0.25 - 0.1) / 0.25 = 0.6, which stays 0.6 after
                // clamping to [0.25, 1]; thickness 0.2 gives 0.2, raised to 0.25; thickness 0
                // gives 1. The wall counts as touched when the click is closer to it than that
                // value.
                var calcDist = (CLICKABLE_CM_THICKNESS - wallThickness) / CLICKABLE_CM_THICKNESS;
                var dist = Mathf.Clamp(calcDist, MIN_DIST, MAX_DIST);
                // distance is updated only on this branch; after a raycast test it keeps its
                // previous value.
                distance = wall.GetDistanceFromWall(position, true);
                isTouched = distance < dist;
            }
            return isTouched;
        }
    }

    public sealed class TouchCollider : ITouchable
    {
        Camera _cam;
        Collider _collider;
        public TouchCollider(Camera cam, Collider collider)
        {
            _cam = cam;
            _collider = collider;
        }

        public float distance { get; private set; }

        public bool IsTouched(Vector3 worldClick)
        {
            // A missing collider means not touched. Otherwise only this collider is raycast, with
            // unlimited length, so objects in front of it cannot block the hit.
            if (_collider != null)
            {
                var screenPosition = _cam.WorldToScreenPoint(worldClick);
                Ray ray = _cam.ScreenPointToRay(screenPosition);
                RaycastHit hit;
                if (_collider.Raycast(ray, out hit, Mathf.Infinity))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
