// Selection state of the APEX controls: the states of a UnityEngine.UI.Selectable, in the same order.
public enum APEXSelectState
{
	Normal,
	Highlighted,
	Pressed,
	Selected,
	Disabled
}
