using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Walkthrough2D.Sketch;

namespace Walkthrough2D
{
    public sealed class DimensionGroup
    {
        private HashSet<DimensionMetaData> _dimensionSet = new HashSet<DimensionMetaData>();
        private DimensionMetaData[] _dimensionArray;
        public DimensionMetaData[] dimensions
        {
            get
            {
                if(_dimensionArray == null)
                {
                    _dimensionArray = new DimensionMetaData[_dimensionSet.Count];
                    _dimensionSet.CopyTo(_dimensionArray, 0);
                }
                return _dimensionArray;
            }
        }

        /// <summary>
        /// Coordinates how the Dimensions are being displayed
        /// </summary>
        private DimensionViewPool pool = new DimensionViewPool();

        /// <summary>
        /// Allows us to track what is a dimension and what isn't, useful for raycasting 
        /// we can determine which object in particular is being interacted with
        /// </summary>
        private HashSet<GameObject> activeDimensionObjects = new HashSet<GameObject>();

        public DimensionMetaData GenerateData()
        {
            DimensionMetaData data = new DimensionMetaData();
            Add(data);
            return data;
        }

        public void Remove(DimensionMetaData data)
        {
            _dimensionSet.Remove(data);
            RequestArrayRefresh();

        }

        public void Add(DimensionMetaData data)
        {
            _dimensionSet.Add(data);
            RequestArrayRefresh();

        }

		public void Clear ()
		{
			_dimensionSet.Clear();
            RequestArrayRefresh();
        }

		private void RequestArrayRefresh()
        {
            _dimensionArray = null;
        }

        #region Scene Objects

        public Dimension2D[] views
        {
            get
            {
                return pool.RequestViews();
            }
        }


        /// <summary>
        /// Gets the container made to hold related dimensions
        /// </summary>
        /// <value>The container.</value>
        public Transform container
        {
            get
            {
                return pool.viewContainer;
            }
        }


        public Dimension2D RequestObject()
        {
            Dimension2D obj = pool.Create();
            AddRemoveChildObject(obj.transform, true);
            return obj;
        }
        public void DestroyObject(Dimension2D view)
        {
            AddRemoveChildObject(view.transform, false);
            pool.Destroy(view);
        }

        private void AddRemoveChildObject(Transform parent, bool add)
        {
            int count = parent.childCount;
            for (int i = 0; i < count; i++)
            {
                GameObject child = parent.GetChild(i).gameObject;
                if (add)
                {
                    activeDimensionObjects.Add(child);
                }
                else
                {
                    activeDimensionObjects.Remove(child);
                }
            }

        }

        /// <summary>
        /// Determines whether this object is Dimension
        /// </summary>
        /// <returns><c>true</c> if this instance is dimension the specified go; otherwise, <c>false</c>.</returns>
        /// <param name="go">Go.</param>
        public bool IsDimension(GameObject go)
        {
            return activeDimensionObjects.Contains(go);
        }

        #endregion
    }

}
