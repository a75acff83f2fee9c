/*
 * A scene singleton that maps a view key to a template builder and creates view instances from it.
 * Each builder is bound to the child of templatesHolder with the same name, so these keys are the
 * values a VariableViewData's variableView can take. The builders are made once, in Awake or on
 * first use of drawers, and CreateViewInstance picks one by key and places the result under a
 * parent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AccordionUI {
	public class AccordionViewInstanceManager : MonoBehaviour {
		private static AccordionViewInstanceManager _instance;
		public static AccordionViewInstanceManager Instance{
			get{
				// Before this object's Awake has run, the getter finds the manager in the scene
				// and runs Awake on it itself so that _instance is set.
				if(_instance == null){
					GameObject.FindObjectOfType<AccordionViewInstanceManager>().Awake();
				}

				return _instance;
			}
		}

		[SerializeField]
		RectTransform templatesHolder;

		Dictionary<string, GameObject> _templates = new Dictionary<string, GameObject>();

		Dictionary<string, ItemViewTemplate> _drawers;
		public Dictionary<string, ItemViewTemplate> drawers => _drawers == null ? _drawers = CreateDrawers() : _drawers;

		void Awake() {
			_instance = this;

			this.CreateDrawers();
		}

		void OnDestroy() {
			_instance = null;
		}

		/// <summary>
		/// Transform.Find with a plain name only searches direct children, and a missing child
		/// gives null, so the .gameObject access then throws.
		/// </summary>
		GameObject GetTemplateGameobject(string templateViewName)
		{
			return templatesHolder.Find(templateViewName).gameObject;
		}

		/// <summary>
		/// Dictionary.Add throws on a repeated key, so every name registered in CreateDrawers has
		/// to be distinct.
		/// </summary>
		void AddItemOnDrawer<T>(string templateViewName, Dictionary<string, ItemViewTemplate> drawer) where T : ItemViewTemplate, new()
		{
			var drawerTemplate = new T();
			
			drawerTemplate.template = GetTemplateGameobject(templateViewName);
			
			drawer.Add(templateViewName, drawerTemplate);
		}

		/// <summary>
		/// Returns the existing map if there is one, so calling it from both Awake and the drawers
		/// getter builds the builders only once.
		/// </summary>
		Dictionary<string, ItemViewTemplate> CreateDrawers() {
			if(_drawers != null)
            {
				return drawers;
            }

			_drawers = new Dictionary<string, ItemViewTemplate>();

			AddItemOnDrawer<SliderViewTemplate>("slider_normal", _drawers);
			AddItemOnDrawer<SliderViewTemplate>("slider_side_icon", _drawers);
			AddItemOnDrawer<SliderViewTemplate>("slider_side_text", _drawers);
			AddItemOnDrawer<InputFieldTemplate>("input_field_normal", _drawers);
			AddItemOnDrawer<ToggleViewTemplate>("toggle_normal", _drawers);
			AddItemOnDrawer<DropdownViewTemplate>("dropdown_normal", _drawers);
			AddItemOnDrawer<RadioButtonsTemplate>("radio_buttons_input_field", _drawers);
			AddItemOnDrawer<CheckBoxButtonsTemplate>("checkbox_buttons", _drawers);

			return _drawers;
		}

		public ViewInstance CreateViewInstance(RectTransform parent, VariableViewData data)
		{
			// Looks up _drawers directly, so Awake must have run, and an unregistered variableView
			// key throws KeyNotFoundException.
			ViewInstance variableView = _drawers[data.variableView].Create(data);

			// SetParent keeps the world position by default, which can change the local scale, so
			// the scale is set back to one afterwards.
			variableView.view.transform.SetParent(parent);
			variableView.view.transform.localScale = Vector3.one;

			return variableView;
		}
	}
}
