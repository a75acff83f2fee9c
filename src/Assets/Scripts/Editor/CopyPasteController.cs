/*
 * Copies a game object by serializing it to a byte array with ApexFormat, and pastes it by loading
 * those bytes under a parent. Copy also stores the object's tag and, for openings, a wall height
 * and an opening height. Paste picks the parent with FindProperParent, then pushes group context
 * before reading and pops it afterwards in reverse order. CheckIfPossibleToPaste pastes a trial
 * object, moves it to the click point and then removes it.
 */
using UnityEngine;

public class CopyPasteController : MonoBehaviour {
	// copied object
	private byte[] _copiedObject;
	public byte[] copiedObject { get { return _copiedObject; } }
	public string copiedTag {get; private set;}
	public bool hasCopiedObject { get { return _copiedObject != null; } }
	public bool canPasteObject = false;

	// Helper attributes for objects that are not direct attached to level
	// but attached to some component that is eventually attached to the level
	private float _copiedWallHeight = 0;
	public float copiedWallHeight { get { return _copiedWallHeight; } }
	private float _copiedOpeningHeight = 0;
	public float copiedOpeningHeight { get { return _copiedOpeningHeight; } }

	public GameObject FindProperParent(GameObject selectedParent) {
		GameObject parent = selectedParent;
		// A "Swapped" copy pasted onto a floor, floor mesh or ceiling goes into the storey holding
		// that surface instead.
		if(copiedTag == "Swapped") {
			string tag = selectedParent.tag;
			if (tag == "Floor" || tag == "FloorMesh" || tag == "Ceiling") {
				Storey storey = CameraController.self.GetStorey(selectedParent);
				if(storey != null) {
					parent = storey.gameObject;
				}
			}
		}
		return parent;
	}

	public void Copy(GameObject obj) {
		ApexFormat apex = new ApexFormat();
		if(apex.StartSave(null)) {
			// If the write fails, the earlier copy and tag are kept.
			if(!apex.WriteObject(obj)) {
				apex.Close();
				return;
			}

			_copiedObject = apex.Close();
			copiedTag = obj.tag;
			Utils.Notify("Selection copied. Please select a surface to paste.");

			// For objects that are not openings, the stored heights keep their earlier values.
			GetOpeningHeight(obj);
		}
	}

	public GameObject Paste(GameObject parent) {
		if (hasCopiedObject && parent != null) {
			Token groupToken = Token.Undefined;
			int groupIndex = -1;
			GameObject parentToUse = FindProperParent(parent);
			groupToken = ApexFormat.GetGroupToken(parentToUse, out groupIndex);
			ApexFormat apex = new ApexFormat();
			if (apex.StartLoad(ref _copiedObject, "Pasting object")) {
				// Groups are pushed outer to inner and popped in reverse, so the read sees the
				// parent group around the wall side index group.
				if (groupToken != Token.Undefined) {
					apex.PushGroup(groupToken, parentToUse);
				}
				if (groupIndex >= 0) {
					apex.PushGroup(Token.CurrentWallSideIndex, null, groupIndex);
				}
				apex.Read(ReadType.Paste);
				if (groupIndex >= 0) {
					apex.PopGroup();
				}
				if (groupToken != Token.Undefined) {
					apex.PopGroup();
				}
				apex.Close();
				return apex.firstCreatedObject;
			}
		}
		// Null results when nothing is copied, the parent is null or loading fails.
		return null;
	}

	public void CheckIfPossibleToPaste(GameObject parent, Vector3 clickPos) {
		if (!hasCopiedObject || parent == null) {
			return;
		}
		CameraController camControl = CameraController.self;
		GameObject pastedObject = Paste(parent);
		camControl.MovePastedObject(pastedObject, parent, clickPos);
		camControl.RemoveObject(pastedObject, false);
	}

	private void GetOpeningHeight(GameObject selectedObject) {
		Opening opening = CameraController.GetOpening(selectedObject);
		if(opening != null) {
			Transform cameraTransform = CameraController.self.GetCameraTransform();
			Vector3 openingCenter = opening.GetCenter();
			// Heights are measured on the wall side facing the camera; without such a side they
			// stay unchanged.
			WallSide closestSide = opening.wall.GetSide(cameraTransform.position, openingCenter);
			if(closestSide == null) {
				return;
			}
			float openingDist = closestSide.ArcDist(openingCenter);
			Vector3 halfOpeningHeight = closestSide.GetPtAtDist(openingDist);
			_copiedWallHeight = halfOpeningHeight.y;
			// The opening height is the top edge: for example, a center y of 1.5 and a height of 1
			// give 2.
			_copiedOpeningHeight = openingCenter.y + opening.Height() / 2;
		}
	}
}
