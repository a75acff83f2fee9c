using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AccordionUI
{
	// Draws an int setting as a dropdown. Its view data holds one child per option: the child's key is the shown
	// text and its IntNode "ID" the value stored when it is chosen.
	public class DropdownViewTemplate : ItemViewTemplate
	{
		internal const string IdKey = "ID";

		// View data of the options of a source node laid out the same way (e.g. SkyboxHandler.SkyboxData).
		public static DataNode CreateViewDataFromDataNode(DataNode source)
		{
			DataNode viewData = DataNode.Create("DropdownViewData");
			foreach (DataNode child in source.ChildrenEnumberable())
			{
				if (!child.HasChild<IntNode>(IdKey))
					continue;
				DataNode option = DataNode.Create(child.key);
				option.AddChild(IntNode.CreateIntNode(IdKey, child.FindChild<IntNode>(IdKey).IntValue));
				viewData.AddChild(option);
			}
			return viewData;
		}

		internal static List<KeyValuePair<string, int>> GetOptions(DataNode viewData)
		{
			List<KeyValuePair<string, int>> options = new List<KeyValuePair<string, int>>();
			if (viewData == null)
				return options;
			foreach (DataNode child in viewData.ChildrenEnumberable())
				if (child.HasChild<IntNode>(IdKey))
					options.Add(new KeyValuePair<string, int>(child.key, child.FindChild<IntNode>(IdKey).IntValue));
			return options;
		}

		// The int value of the variable as stored in its data node.
		internal static int GetValue(VariableViewData data)
		{
			IntNode node = data.dataValueNode as IntNode;
			return node != null ? node.IntValue : data.intValue;
		}

		internal static void SetValue(VariableViewData data, int value)
		{
			data.intValue = value;
			IntNode node = data.dataValueNode as IntNode;
			if (node != null)
				node.IntValue = value;
			data.SetUnconvertedValue(value);
		}

		class DropdownViewInstance : ViewInstance
		{
			internal Dropdown dropdown;
			List<KeyValuePair<string, int>> options;

			internal void Bind(Dropdown dropdown)
			{
				this.dropdown = dropdown;
				options = GetOptions(drawableVariable.viewNode);
				List<string> texts = new List<string>();
				foreach (KeyValuePair<string, int> option in options)
					texts.Add(option.Key);
				dropdown.ClearOptions();
				dropdown.AddOptions(texts);
				dropdown.onValueChanged.AddListener(index =>
				{
					if (index < 0 || index >= options.Count)
						return;
					SetValue(drawableVariable, options[index].Value);
					SafeValueChangedInvoke(dropdown);
				});
				UpdateView();
			}

			public override void UpdateView()
			{
				int value = GetValue(drawableVariable);
				int index = options.FindIndex(o => o.Value == value);
				dropdown.SetValueWithoutNotify(Mathf.Max(0, index));
				dropdown.interactable = drawableVariable.interactable;
			}

			public override void ResetValue()
			{
				int value = GetValue(drawableVariable);
				int index = options.FindIndex(o => o.Value == value);
				dropdown.value = Mathf.Max(0, index);     // the option shown changes (and applies) only when the setting's value is another
			}

			public override void SetInteractableState(bool state)
			{
				drawableVariable.interactable = state;
				dropdown.interactable = state;
			}

			public override bool IsFocused() { return false; }
		}

		public override bool IsValidTemplate()
		{
			return template != null && template.GetComponentInChildren<Dropdown>(true) != null;
		}

		public override ViewInstance Create(VariableViewData data)
		{
			GameObject view = Object.Instantiate(template);
			view.SetActive(true);
			DropdownViewInstance instance = ViewInstance.Create<DropdownViewInstance>(view, data);
			Text label = view.transform.FindObject<Text>("Name");
			if (label != null)
				label.text = data.shownName;
			instance.Bind(view.GetComponentInChildren<Dropdown>(true));
			return instance;
		}
	}
}
