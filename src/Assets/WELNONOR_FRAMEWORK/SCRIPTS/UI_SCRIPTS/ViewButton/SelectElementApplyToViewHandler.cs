/*
 * Builds a grid for the main content and one for sub content 1, with a button cell per texture,
 * each holding a hidden "Selected" overlay. Clicking a cell hands its grid's ApplyType and its
 * texture's asset path to the click listener, then UpdateAllSelected asks the selected-cell
 * listener for the id now in use and the tint listener for a colour, and marks and tints the cell
 * whose texture name matches. The three listeners come from SetListeners, are not serialized with
 * the asset and are cleared by RemoveAllListeners.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// Selection-menu section that applies assets (materials, profiles...) to the selected object and what the apply-to
// scope covers: a grid of cells for the main content and one for sub content 1, each with its ApplyType. The textures
// come from the spreadsheet fields (gdocs*) through Deserialize, which also records each texture's asset path.
[CreateAssetMenu(fileName = "SelectElementApplyToViewHandler", menuName = "Select Elements/Apply To", order = 101)]
[Serializable] public class SelectElementApplyToViewHandler : SelectElementViewHandler
{
	/// <summary>
	/// assetPath comes from GetAssetPath, fixed when the cell is built.
	/// </summary>
	public delegate void GridCellClickedDelegate(SelectElementApplyToViewHandler viewHandler, ApplyType applyType, string assetPath);
	public delegate Color GetTintsMethod(SelectElementApplyToViewHandler viewHandler, ApplyType applyType);
	/// <summary>
	/// Returns the id to compare with texture names; null marks no cell.
	/// </summary>
	public delegate string UpdateSelectedGridCellDelegate(SelectElementApplyToViewHandler viewHandler, ApplyType applyType);

	/// <summary>
	/// UpdateSelected finds the overlay by this child name, so both uses must match.
	/// </summary>
	private const string SELECTED_MARK = "Selected";

	public ApplyType mcApplyType;
	public ApplyType sc1ApplyType;
	public Texture2D[] mcTextures;
	public Texture2D[] sc1Textures;

	public string gdocsMcApplyType;
	public string gdocsSc1ApplyType;
	public string gdocsMcTextures;
	public string gdocsSc1Textures;

	[NonSerialized] private GridCellClickedDelegate _onGridCellClicked;
	[NonSerialized] private GetTintsMethod _getTints;
	[NonSerialized] private UpdateSelectedGridCellDelegate _updateSelectedGridCell;

	/// <summary>
	/// The bitwise OR of both grids' types.
	/// </summary>
	public ApplyType combinedApplyType
	{
		get { return mcApplyType | sc1ApplyType; }
	}

	public void SetListeners(GridCellClickedDelegate cellClickedDelegate, GetTintsMethod getTintsMethod, UpdateSelectedGridCellDelegate updateSelectedGridCellDelegate)
	{
		_onGridCellClicked = cellClickedDelegate;
		_getTints = getTintsMethod;
		_updateSelectedGridCell = updateSelectedGridCellDelegate;
	}

	// Marks, in each grid, the cell of the asset the selected object uses now.
	public void UpdateAllSelected()
	{
		UpdateSelected(GridType.Main, mcApplyType, mcTextures);
		UpdateSelected(GridType.SubContent1, sc1ApplyType, sc1Textures);
	}

	private void UpdateSelected(GridType gridType, ApplyType applyType, Texture2D[] textures)
	{
		// deployedContents is indexed by GridType and filled by GenerateCells; a grid not yet
		// built, no textures or ApplyType.NONE leaves it unchanged.
		SelectElementGrid grid = deployedContents[(int)gridType];
		if (grid == null || textures == null || applyType == ApplyType.NONE)
			return;
		// Without listeners no cell is marked and the tint is white.
		string selectedId = _updateSelectedGridCell != null ? _updateSelectedGridCell(this, applyType) : null;
		Color tint = _getTints != null ? _getTints(this, applyType) : Color.white;
		Transform gridTransform = grid.transform;
		// Children pair with textures by index, as GenerateCells adds one child per texture in
		// order; extra children or textures are ignored.
		for (int i = 0, count = Mathf.Min(gridTransform.childCount, textures.Length); i < count; i++)
		{
			Transform cell = gridTransform.GetChild(i);
			// A null texture is never selected.
			bool selected = textures[i] != null && selectedId != null && Utils.StrSame(textures[i].name, selectedId);
			Transform mark = cell.Find(SELECTED_MARK);
			if (mark != null)
				mark.gameObject.SetActive(selected);
			RawImage image = cell.GetComponent<RawImage>();
			// Unselected cells go back to white, clearing an earlier tint.
			if (image != null)
				image.color = selected ? tint : Color.white;
		}
	}

	protected override RectTransform GenerateMainContent()
	{
		return GenerateCells(GridType.Main, mcApplyType, mcTextures, mcCellSize, mcCellSpacing, mcPadding);
	}

	protected override RectTransform GenerateSubContent1()
	{
		return GenerateCells(GridType.SubContent1, sc1ApplyType, sc1Textures, sc1CellSize, sc1CellSpacing, sc1Padding);
	}

	private RectTransform GenerateCells(GridType gridType, ApplyType applyType, Texture2D[] textures, Vector2 cellSize, Vector2 cellSpacing, Vector4 padding)
	{
		SelectElementGrid grid = GenerateGrid(cellSize, cellSpacing, padding);
		// Stored before the null check, so UpdateSelected finds even an empty grid.
		deployedContents[(int)gridType] = grid;
		if (textures == null)
			return grid.transform as RectTransform;

		for (int i = 0; i < textures.Length; i++)
		{
			Texture2D texture = textures[i];
			// Null textures still get a cell, so child indexes stay aligned with the texture
			// array.
			GameObject cell = new GameObject(texture != null ? texture.name : "Cell");
			cell.AddComponent<RectTransform>().SetParent(grid.transform);
			// SetParent keeps world transforms by default, which can change local scale; reset it
			// to one.
			cell.transform.localScale = Vector3.one;
			RawImage image = cell.AddComponent<RawImage>();
			image.texture = texture;
			Button button = cell.AddComponent<Button>();
			button.targetGraphic = image;

			GameObject mark = new GameObject(SELECTED_MARK);
			RectTransform markRect = mark.AddComponent<RectTransform>();
			markRect.SetParent(cell.transform);
			// Anchors from zero to one stretch the overlay over the cell.
			markRect.anchorMin = Vector2.zero;
			markRect.anchorMax = Vector2.one;
			Color markColor = UIThemeBindExtension.Get_SELECTION_BackgroundNormal();
			// Partly transparent so the texture shows through.
			markColor.a = 0.4f;
			mark.AddComponent<Image>().color = markColor;
			mark.SetActive(false);

			// Computed once and captured with applyType; later changes to objectAssetPathMap do
			// not reach cells already built.
			string assetPath = GetAssetPath(texture);
			button.onClick.AddListener(() =>
			{
				if (_onGridCellClicked != null)
					_onGridCellClicked(this, applyType, assetPath);
				// Refreshes the marks in both grids after the click listener has applied the
				// asset.
				UpdateAllSelected();
			});
		}
		return grid.transform as RectTransform;
	}

	private string GetAssetPath(Texture2D texture)
	{
		string path;
		if (texture != null && objectAssetPathMap != null && objectAssetPathMap.TryGetValue(texture, out path))
			return path;
		// Falls back to the texture name, or null for an empty slot.
		return texture != null ? texture.name : null;
	}

	public override void RemoveAllListeners()
	{
		base.RemoveAllListeners();
		// Also drops the three delegates, which the base call does not reach.
		SetListeners(null, null, null);
	}
}
