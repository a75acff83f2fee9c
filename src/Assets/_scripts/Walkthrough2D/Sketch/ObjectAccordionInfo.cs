/*
 * Holds a selection key string and a SelectionGroupType, set once in the constructor and exposed
 * only through read-only properties.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch
{
    public class ObjectAccordionInfo : IAccordionInfo
    {
        private string _selectAccordionKey;

        public string selectAccordionKey
        {
            get
            {
                return _selectAccordionKey;
            }
        }

        private SelectionGroupType _selectAccordionGroup;

        public SelectionGroupType selectAccordionGroup
        {
            get
            {
                return _selectAccordionGroup;
            }
        }

        /// <summary>
        /// Both values are stored exactly as given, with no check for a null key.
        /// </summary>
        public ObjectAccordionInfo(string key, SelectionGroupType group)
        {
            _selectAccordionKey = key;
            _selectAccordionGroup = group;
        }
    }


}
