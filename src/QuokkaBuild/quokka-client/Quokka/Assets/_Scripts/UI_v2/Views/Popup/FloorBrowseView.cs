/*
 * Lists the building's storeys as reorderable rows in a scroll view. Rows are built top to bottom
 * by walking from Storey.highest through nextBelow. The FloorView list is shared through
 * CameraController.self.Views, so other code sees the same rows. Button clicks are re-raised as
 * events carrying the row's FloorView. GetStoreyOrder reads the storeys back in the order the user
 * has dragged them into. hasGrabbedItem is true while a row is being dragged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

public class FloorBrowseView : MonoBehaviour
{
	[SerializeField] private GameObject floorView;
	[SerializeField] private ScrollRect floorContent;
	/// <summary>
	/// Static and settable from anywhere. It is not read in this class.
	/// </summary>
	public static float FLOOR_ELEMENT_WIDTH = 70;

	public event Action<FloorView> onEditClicked;
	public event Action<FloorView> onDeleteClicked;
	public event Action<FloorView> onEditDoneClicked;
	public event Action onShowUpdatedFloorList;

	public ReorderableList reorderableList
	{
		// Fetched with GetComponent on each access rather than cached.
		get => floorContent.GetComponent<ReorderableList>();
	}

	public HashSet<GameObject> reorderableIcons { get; private set; }

	public bool hasGrabbedItem { get; private set; }

	private List<FloorView> Views => CameraController.self.Views;
	
	public FloorView CreateFloorView()
	{
		FloorView floorView = new FloorView();
		var template = this.floorView;
		GameObject instance = Instantiate(template);
		// The added component links the row GameObject back to its FloorView, which GetStoreyOrder
		// relies on.
		FloorViewObj script = instance.AddComponent<FloorViewObj>();
		instance.transform.SetParent(floorContent.content);
		instance.transform.localScale = Vector3.one;

		floorView.gameobject = instance;
		
		var main = instance.transform.GetChild(0);
		main.FindObject<Image>("OutlineImage").Bind_Get_MAIN_Miscellaneous();
		
		// The edit button and the name text are both looked up under "MainName".
		floorView.editButton = main.FindObject<APEXButton>("MainName");
		floorView.deleteButton = main.FindObject<APEXButton>("Delete");
		floorView.doneButton = main.FindObject<APEXButton>("Done");
		floorView.inputText = main.FindObject<InputField>("InputEditName");
		floorView.mainText = main.FindObject<Text>("MainName");
		floorView.mainText.ApplyH2();

		RectTransform reorder = main.FindObject<RectTransform>("Icon");
		if (reorder == null)
		{
			Debug.LogError("No order Icon");
		}
		else
		{
			// The set is created in Awake, so rows can only be built after Awake has run.
			reorderableIcons.Add(reorder.gameObject);
		}

		floorView.ShowEditField(false);

		script.floorView = floorView;
		return floorView;
	}
	private void Awake()
	{
		reorderableIcons = new HashSet<GameObject>();
		reorderableList.OnElementGrabbed.AddListener((e)=>
		{
			hasGrabbedItem = true;
		});
		reorderableList.OnElementDropped.AddListener((e)=>
		{
			hasGrabbedItem = false;
		});
	}

	public void ShowFloorView()
	{
		ClearFloorView();
		FloorView lastView = null;
		int count = 0;
		for (Storey eachStorey = Storey.highest; eachStorey != null; eachStorey = eachStorey.nextBelow)
		{
			// lastView ends as the final row. When only one storey exists it is also the only row.
			FloorView view = lastView = CreateFloorView();
			view.storey = eachStorey;
			view.SetText(eachStorey.transform.name);
			ApplyCallBacks(view);
			Views.Add(view);

			++count;
		}

		// With a single storey, its delete button is hidden.
		if (count == 1)
		{
			lastView.ShowDelete(false);
		}

		onShowUpdatedFloorList?.Invoke();
	}

	private void ClearFloorView()
	{
		foreach (FloorView view in Views)
		{
			if (view.gameobject != null)
			{
				Destroy(view.gameobject);
			}
		}
		// The rows' GameObjects are destroyed first. Clearing the shared list then drops their
		// FloorView entries.
		Views.Clear();
		reorderableIcons.Clear();
	}

	private void ApplyCallBacks(FloorView view)
	{
		view.deleteButton.onClick.AddListener(()=>
		{
			onDeleteClicked?.Invoke(view);
		});
		
		view.editButton.onClick.AddListener(()=>
		{
			onEditClicked?.Invoke(view);
		});

		view.doneButton.onClick.AddListener(()=>
		{
			onEditDoneClicked?.Invoke(view);
		});
	}

	public void OnDestroy()
	{
		// Drops the subscribers of the three click events when the view is destroyed.
		onEditClicked = null;
		onDeleteClicked = null;
		onEditDoneClicked = null;
	}

	public List<Storey> GetStoreyOrder()
	{
		List<Storey> order = new List<Storey>();

		// Walks the content's children in their current order, which dragging changes. Children
		// without a FloorViewObj or FloorView are skipped.
		foreach (Transform eachView in floorContent.content)
		{
			var floorViewObj = eachView.GetComponent<FloorViewObj>();
			if (floorViewObj != null && floorViewObj.floorView != null)
			{
				order.Add(floorViewObj.floorView.storey);
			}
		}

		return order;
	}
}
