using UnityEngine;

// A 3D object that the selection menu (SelectElementViewHandler) can highlight and select. By default the object's
// selection GameObject is highlighted with the scene's highlight colour, and selected in the CameraController.
public interface ISelectionObject
{
	GameObject selectionObjectGO { get; }

	void Highlight(SelectElementViewHandler viewHandler, bool flag)
	{
		if (selectionObjectGO == null || CameraController.self == null)
			return;
		new ShaderHighlight(selectionObjectGO, flag, CameraController.self.highlightColor, true).Execute();
	}

	void Select(SelectElementViewHandler viewHandler, bool flag)
	{
		ISelectionObjectExtensions.SelectGameObject(selectionObjectGO, flag);
	}
}
