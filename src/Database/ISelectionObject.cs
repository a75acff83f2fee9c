using UnityEngine;

// A 3D object that the selection menu (SelectElementViewHandler) can highlight and select.
public interface ISelectionObject
{
	GameObject selectionObjectGO { get; }
	void Highlight(SelectElementViewHandler viewHandler, bool flag);
	void Select(SelectElementViewHandler viewHandler, bool flag);
}
