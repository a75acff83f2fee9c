using UnityEngine;

// Carries the FloorView row that its GameObject shows (rows of the floor browser).
public class FloorViewObj : MonoBehaviour
{
	public FloorView floorView;
}
