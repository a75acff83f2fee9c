/*
 * Holds the geometry of one measured dimension between two world points, and merges dimensions
 * into combined ones. Initialize sets every field and clears the cached length. The length
 * property measures the start-to-end distance once and passes it through the unit conversion
 * controller on each read. MergeDimensionData builds a new dimension spanning two inputs and
 * records the pieces it was made from, while SetPosition later moves position to the on-screen
 * midpoint, so position is in world space only until that call.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Walkthrough2D
{
    /// <summary>
    /// DimensionData contains all information that is required to create a dimension for a structure
    /// </summary>
    public sealed class DimensionMetaData
    {
        /// <summary>
        /// Position in world space
        /// </summary>
        public Vector3 position { get; private set; }

        public Camera camera;

        /// <summary>
        /// World space of start and end point to calculate 
        /// dimension length
        /// </summary>
        private Vector3 startPt, endPt;
        public Vector3 direction { get { return endPt - startPt; } }

        /// <summary>
        /// Diminsion Angle in world space
        /// </summary>
        public float angle { get; private set; }

        /// <summary>
        /// Length in meters
        /// </summary>
        public float length
        {
            // The raw distance is cached until the next Initialize, but unit conversion runs on
            // every read, so a unit change shows without recomputing; e.g. start (0,0,0) and end
            // (3,4,0) cache 5 before conversion.
            get
            {
                _length = _length ?? (endPt - startPt).magnitude;
                return MonoSingleton<UnitConversionController>.Instance.GetConvertedValue(_length.Value);
            }
        }
        private float? _length;

        public DimensionState state;

        public WalkthroughMeasurable measurable { get; private set; }

        public bool isMerged;
        public List<DimensionMetaData> mergedDimensionData;


        /// <summary>
        /// Leaves every field at its default; Initialize must run before length or direction mean
        /// anything.
        /// </summary>
        internal DimensionMetaData(){}

        public DimensionMetaData(Vector3 _pos, Vector3 _startPt, Vector3 _endPt, float _angle, WalkthroughMeasurable _measurable, Camera _camera, DimensionState _state)
        {
            Initialize(_pos, _startPt, _endPt, _angle, _measurable, _camera, _state);
        }

        public void Initialize(DimensionMetaData data)
        {
            Initialize(data.position, data.startPt, data.endPt, data.angle, data.measurable, data.camera, data.state);
        }

        public void Initialize(Vector3 position, Vector3 startPt, Vector3 endPt, float angle, WalkthroughMeasurable measurable, Camera camera, DimensionState state )
        {
            // A list that already holds entries is kept, so re-initializing a merged dimension
            // does not drop its pieces.
            if(mergedDimensionData == null || mergedDimensionData.Count == 0)
            {
                this.mergedDimensionData = new List<DimensionMetaData>();
            }

            this.startPt = startPt;
            this.endPt = endPt;
            this.position = position;
            this.angle = ConvertToReadableAngle(angle);
            this.measurable = measurable;
            this.camera = camera;
            this.state = state;

            //Making _length null, so that it gets recalculated everytime
            _length = null;

        }

        /// <summary>
        /// The result runs from source's start to other's end and keeps source's angle, measurable,
        /// camera and state; its position is the length-weighted mean of both positions, e.g.
        /// lengths 2 and 6 weight them 1/4 and 3/4.
        /// </summary>
        public static DimensionMetaData MergeDimensionData(DimensionMetaData sourceDimension, DimensionMetaData otherDimension)
        {
            float totalLength = sourceDimension.length + otherDimension.length;

            Vector3 pos = ((sourceDimension.position * sourceDimension.length) + (otherDimension.position * otherDimension.length)) / totalLength;
            Vector3 startPt = sourceDimension.startPt;
            Vector3 endPt = otherDimension.endPt;
            float angle = sourceDimension.angle;
            WalkthroughMeasurable measurable = sourceDimension.measurable;
            DimensionMetaData newDimetaData = new DimensionMetaData(pos, startPt, endPt, angle, measurable, sourceDimension.camera, sourceDimension.state);
            
 
           // An input that is already merged contributes its pieces rather than itself, so the
           // list stays flat; other's pieces go in before source's.
           if(otherDimension.isMerged)
            {
                newDimetaData.mergedDimensionData.AddRange(otherDimension.mergedDimensionData);
            }
            else
            {
                newDimetaData.mergedDimensionData.Add(otherDimension);
            }


            if (sourceDimension.isMerged)
            {
                newDimetaData.mergedDimensionData.AddRange(sourceDimension.mergedDimensionData);
            }
            else
            {
                newDimetaData.mergedDimensionData.Add(sourceDimension);
            }

            return newDimetaData;
        }

        public void SetPosition(Camera cam)
        {
            Vector3 centerDir = direction;
            float mag = centerDir.magnitude / 2;
            centerDir.Normalize();

            // Half the direction's length along the normalized direction from startPt is the
            // midpoint; a zero-length dimension normalizes to zero and lands on startPt.
            position = ((centerDir) * mag) + startPt;
            position = cam.WorldToScreenPoint(position);
        }

        public static float ConvertToReadableAngle(float angle)
        {
            angle = angle.StandardAngle();
            // After StandardAngle, magnitudes from 91 to 271 are turned by a half turn, e.g. 120
            // becomes 300 and -100 becomes 80, while 45 stays.
            if (Mathf.Abs(angle) >= 91f && Mathf.Abs(angle) <= 271f)
            {
                angle = angle + 180f;
            }

            return angle;
        }
    }
}
