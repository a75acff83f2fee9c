using UnityEngine;
using UnityEngine.UI;

// Grid content of a selection-menu section (a GridLayoutGroup that holds the cells of a view handler).
public class SelectElementGrid : MonoBehaviour
{
	private GridLayoutGroup _layout;

	public GridLayoutGroup layout
	{
		get { return _layout ?? (_layout = UIHelper.AddOrGet<GridLayoutGroup>(gameObject)); }
	}

	public static SelectElementGrid CreateGrid()
	{
		GameObject go = new GameObject("SelectElementGrid");
		go.AddComponent<RectTransform>();
		SelectElementGrid grid = go.AddComponent<SelectElementGrid>();
		grid._layout = go.AddComponent<GridLayoutGroup>();
		return grid;
	}

	public void DestroyGrid()
	{
		transform.SetParent(null);
		Destroy(gameObject);
	}
}
