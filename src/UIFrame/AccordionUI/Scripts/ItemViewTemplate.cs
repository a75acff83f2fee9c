/*
 * Base for builders that hold a template object and make a ViewInstance from VariableViewData.
 */
using UnityEngine;

namespace AccordionUI {
	public abstract class ItemViewTemplate
	{
		public GameObject template;

		public abstract bool IsValidTemplate();

		public abstract ViewInstance Create(VariableViewData drawableItem);
	}
}
