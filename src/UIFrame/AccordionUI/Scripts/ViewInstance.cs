/*
 * Pairs a created view object with the VariableViewData it shows and raises one value-changed
 * event that passes the UI component and that data to each listener. Subclasses add the drawing,
 * reset, focus and interactable behaviour, and Create<T> is the factory that fills view and data.
 */
using System;
using UnityEngine;

namespace AccordionUI
{
	[Serializable]
	public abstract class ViewInstance
	{
		public GameObject view { get; private set; }
		public VariableViewData drawableVariable { get; private set; }
		
		public DataNode sceneViewNode = DataNode.Create("SceneViewNode");

		#region Listener
		public delegate void ValueChangedDelegate(Component uiElement, VariableViewData drawableVariable);
		protected event ValueChangedDelegate _onValueChanged;
		/// <summary>
		/// Removing the listener before adding it means that adding the same delegate twice still
		/// leaves one subscription.
		/// </summary>
		public void AddListener(ValueChangedDelegate listener)
		{
			this.RemoveListener(listener);
			this._onValueChanged += listener;
		}

		public void RemoveListener(ValueChangedDelegate listener)
		{
			this._onValueChanged -= listener;
		}

		public virtual void RemoveAllListeners()
		{
			this._onValueChanged = null;
		}

		/// <summary>
		/// With no subscribers the event is null and this call does nothing.
		/// </summary>
		public void SafeValueChangedInvoke(Component uiElement)
		{
			if(this._onValueChanged != null)
			{
				this._onValueChanged(uiElement, this.drawableVariable);
			}
		}

		#endregion

		public abstract void UpdateView();
        
		public abstract void ResetValue();

		/// <summary>
		/// view and data have private setters, so this factory is the only way they get set.
		/// </summary>
		public static T Create<T>(GameObject view, VariableViewData data) where T : ViewInstance, new(){
			var instance = new T();

			instance.view = view;
			instance.drawableVariable = data;

			return instance;
		}

		public virtual void SetInteractableState(bool state)
		{
			
		}

		public abstract bool IsFocused();
	}
}
