using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.Minimap
{
	/// <summary>
	/// The minimap: a small 2D plan of the current storey, in the corner of the 3D view, showing where the user stands.
	/// </summary>
	public class MinimapController : W2DController<MinimapStructure>
	{
		// share of the screen height the minimap camera draws into (SetScaleFactor uses the same ratio)
		private const float VIEWPORT_SIZE = 0.28f;

		private MinimapUIHandler _uiHandler;

		public MinimapUIHandler uiHandler
		{
			get
			{
				if (_uiHandler == null)
				{
					_uiHandler = FindObjectOfType<MinimapUIHandler>(true);
					if (_uiHandler != null && _uiHandler.panZoomArea == null)
					{
						_uiHandler.Initialize(CameraController.self.rectVariant, _uiHandler.GetComponentInChildren<APEXToggle>(true));
					}
				}
				return _uiHandler;
			}
		}

		protected override IGenerateWalkthrough2D[] OnAdditionalGenerators()
		{
			return new IGenerateWalkthrough2D[] {
				new CleanMinimapStructure(),
				new CleanStructure(),
				new CreateCamera("Minimap-Camera", UnityLayer.Minimap),
				new GetSurfaceReferences(),
				new CreateHolders("Minimap-Holder", true, true),
				new MinimapSetup(),
				new SetupGlobalHolderChildren(false),
				new SetScaleFactor(),
				new CreateEmptyOpeningRepresentation(),
				new CreateDoorRepresentations(),
				new CreateWindowRepresentations(true),
				new DrawStairs(true),
				new DrawObject2D(true),
				new SetAllLayers(UnityLayer.Minimap),
			};
		}

		protected override IUpdateWalkthrough2D[] OnAdditionalRunners()
		{
			return new IUpdateWalkthrough2D[] {
				new RemoveInvalidReference(),
				new SetInputState(),
				new DrawStairs(true),
				new DrawObject2D(true),
				new MinimapSetup(),
				new SetAllLayers(UnityLayer.Minimap),
				new SetScaleFactor(),
				new SetPinchZoomPanState(),
				new SetZoomPanState(),
				new ApplyPanAndZoomOnCamera(),
			};
		}

		/// <summary>
		/// After a scene was loaded: rebuilds the floor buttons, and the view when the minimap is shown.
		/// </summary>
		public void DoOnSceneLoad(Transform storeyTransform)
		{
			RefreshFloorButtons();

			if (structure.isActive && storeyTransform != null)
			{
				ShowMinimap(storeyTransform);
				SelectStorey(storeyTransform.GetComponent<Storey>());
			}
		}

		public void DoMinimapToggle(bool show)
		{
			var cc = CameraController.self;
			if (show && (cc.currentStorey == null || uiHandler == null))
			{
				show = false;
			}

			if (show)
			{
				RefreshFloorButtons();
				ShowMinimap(cc.currentStorey.transform);
				SelectStorey(cc.currentStorey);
			}
			else
			{
				HideMinimap();
			}
		}

		public void SelectStorey(Storey storey)
		{
			if (storey == null || uiHandler == null) return;
			uiHandler.SelectFloorWithName(storey.name);
		}

		/// <summary>
		/// The scene is about to change: the minimap goes down with it.
		/// </summary>
		public void InformChangeScene()
		{
			HideMinimap();
		}

		private void ShowMinimap(Transform storeyTransform)
		{
			Show(storeyTransform, true);
			structure.isActive = true;
			structure.camera.unityCamera.enabled = true;
			uiHandler.gameObject.SetActive(true);
		}

		private void HideMinimap()
		{
			// cleaning purges the 2D entities: only when the minimap really holds some
			if (isGenerated || structure.isActive)
			{
				Show(null, false);
			}
			structure.isActive = false;
			if (_uiHandler != null)
			{
				_uiHandler.gameObject.SetActive(false);
			}
		}

		private void RefreshFloorButtons()
		{
			var handler = uiHandler;
			if (handler == null) return;

			var cc = CameraController.self;
			handler.getFloorButtonVisibleState = () => Storey.GetNumStoreys() > 1;
			handler.getCurrentFloorName = () => cc.currentStorey != null ? cc.currentStorey.name : null;

			var floors = new List<MinimapUIHandler.FloorViewData>();
			for (Storey storey = Storey.highest; storey != null; storey = storey.nextBelow)
			{
				Storey target = storey;
				floors.Add(new MinimapUIHandler.FloorViewData {
					name = target.name,
					onFloorClicked = () => cc.ChangeStorey(target)
				});
			}
			handler.CreateFloorButtons(floors);
		}

		/// <summary>
		/// Places the minimap camera in its corner viewport above the storey, and keeps the local user's marker on the 3D camera.
		/// </summary>
		private class MinimapSetup : IGenerateWalkthrough2D, IUpdateWalkthrough2D
		{
			public void Generate(W2DStructure structure)
			{
				var minimap = structure as MinimapStructure;
				var camera = minimap.camera;

				Bounds bounds = MmCamera.GetStructureBounds(minimap.wallHolder.transform);
				SetupCamera.SetOrthographicSizeAndOrientation(minimap, bounds);
				SetupCamera.SetRenderProperty(camera.unityCamera, 20f);
				SetupCamera.SetInitialViewCamera(minimap.initialCam, camera, minimap.wallHolder.transform);

				float height = VIEWPORT_SIZE;
				float width = Screen.width > 0 ? VIEWPORT_SIZE * Screen.height / Screen.width : VIEWPORT_SIZE;
				camera.unityCamera.rect = new Rect(0f, 0f, width, height);

				Vector3 position = bounds.center;
				position.y = MmCamera.GetCameraYPositionFromOrthographicSize(camera.unityCamera,
					CameraController.self.currentStorey != null ? CameraController.self.currentStorey.GetCeilingElevation() : bounds.max.y);
				camera.position = position;
				structure.zoomPanState.InitializePinch(camera);

				minimap.user = UserReference.Create(CameraController.self.gameObject);
				minimap.userHolder = UserReference.CreateMinimapPlayer(minimap.user);
				minimap.userHolder.transform.SetParent(minimap.globalHolder.transform, true);
				minimap.followingViews.Add(minimap.user.view2D);
				minimap.minimapObjects.Add(minimap.userHolder);

				foreach (var view in View2D.GetAllFollowing())
				{
					if (!minimap.followingViews.Contains(view)) minimap.followingViews.Add(view);
				}
			}

			public void Update(W2DStructure structure)
			{
				var minimap = structure as MinimapStructure;
				if (minimap.user == null || minimap.userHolder == null) return;

				// the marker follows the 3D camera on the plan
				Transform camTransform = CameraController.self.transform;
				Transform marker = minimap.userHolder.transform;
				Vector3 position = camTransform.position;
				position.y = marker.position.y;
				marker.position = position;
				marker.rotation = Quaternion.Euler(0f, camTransform.eulerAngles.y, 0f);
			}
		}
	}
}
