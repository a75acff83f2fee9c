/*
 * Holds the data one accordion entry is drawn from. The Set methods return the same object so
 * calls can be chained. numValue keeps its value after conversion by UnitConversionController,
 * baseValue converts it back, and SetUnconvertedValue stores a value without conversion.
 */
using System;
using UnityEngine;

namespace AccordionUI
{
	[Serializable]
	public class VariableViewData
	{
		public string shownName { get; private set; }
		public VariableViewData SetShownName(string shownName) {
			this.shownName = shownName;
			return this;
		}

		public SectionViewData section { get; private set; }
		public VariableViewData SetSection(SectionViewData section)
		{
			this.section = section;
			return this;
		}

		public string variableView { get; private set; }
		public VariableViewData SetVariableViewer(string viewerKey) {
			this.variableView = viewerKey;
			return this;
		}
		
		/// <summary>
		/// numValue is written before the node check, so a false result caused by a missing
		/// FloatNode still leaves the new value stored; a non-float variable returns false before
		/// anything changes.
		/// </summary>
		public bool SetFloat(float value) {
			if (this.varData.type != VAR_TYPE.FLOAT) {
				return false;
			}
#pragma warning disable 0618
			this.numValue = value;
		
			FloatNode floatNode = dataValueNode as FloatNode;

			if (floatNode == null) {
				return false;
			}

			floatNode.SetFloat(value);
			return true;
		}
		/// <summary>
		/// Stays -1 until a value is assigned.
		/// </summary>
		float _numValue = -1;
		public float numValue {
			get {
				return _numValue;
			}
			// Each assignment goes through the unit controller, so reading the property back gives
			// the converted value, not the one passed in.
			set {
				_numValue = UnitConversionController.Instance.GetConvertedValue(value);
			}
		}

		public float baseValue {
			get {
				return UnitConversionController.Instance.GetBaseMeasurement(_numValue);
			}
		}

		public void SetUnconvertedValue(float val) {
			_numValue = val;
		}

		[HideInInspector]
		public VariableMetaData varData;
        
		[HideInInspector]
		public DataNode viewNode;
        
		[HideInInspector]
		public DataNode dataValueNode;

		[HideInInspector]
		public int intValue = -1;
        
		[HideInInspector]
		public bool boolValue;

		[HideInInspector]
		public string stringValue;

		[HideInInspector]
		public bool interactable = true;
	}
}
