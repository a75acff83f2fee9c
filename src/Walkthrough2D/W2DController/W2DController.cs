/*
 * Drives one 2D walkthrough view that owns a W2DStructure, a list of generators that build the
 * view and a list of runners that update it. Show sets the target and storey, cleans earlier
 * output and runs the generators. After that, Update runs the runners each frame and then clears
 * the structure's per-frame additions, tracker state and events. Controllers register in a shared
 * static list on Start, so LateUpdateAll can give a late pass to runners that also implement
 * ILateUpdateWalkthrough2D. Subclasses supply the generator and runner arrays.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D
{
	public abstract class W2DController : MonoBehaviour
	{
		/// <summary>
		/// Added to in Start and removed from in OnDestroy; LateUpdateAll walks it in registration
		/// order.
		/// </summary>
		private static List<W2DController> w2dList = new List<W2DController>();

		private W2DStructure _structure;
		// List of calls in order from top to bottom
		private List<IGenerateWalkthrough2D> _generators = new List<IGenerateWalkthrough2D>();
		// same list but updated every time there's an update
		private List<IUpdateWalkthrough2D> _runners = new List<IUpdateWalkthrough2D>();

		private NearWallEvaluator nearWallEvaluator = new NearWallEvaluator();

		/// <summary>
		/// SetOriginalSystems caches the result, so later resets reuse the same generator instances
		/// instead of calling this again.
		/// </summary>
		protected abstract IGenerateWalkthrough2D[] OnAdditionalGenerators();

		protected abstract IUpdateWalkthrough2D[] OnAdditionalRunners();

		/// <summary>
		/// Set by ExecuteGenerators and cleared by CleanGenerators and Generate; runners only run
		/// while it is true.
		/// </summary>
		protected bool _isGenerated = false;

		private IGenerateWalkthrough2D[] _originalGeneratorsRef = null;
		private IUpdateWalkthrough2D[] _originalRunnersRef = null;

		public W2DStructure structure { get { return _structure; } set { _structure = value; } }

		public bool isGenerated { get { return _isGenerated; } }

		public bool isActive { get { return _structure.isActive; } }

		public void AddModifiedObjects(GameObject go)
		{
			if (structure != null && structure.isActive)
				_structure.modified3Ds.Add(go);
		}

		/// <summary>
		/// Entities are recorded only while the view is active. This set, like the added stairs,
		/// opening and room sets, is cleared at the end of each Update after the runners have read
		/// it.
		/// </summary>
		public void AddNewObject2D(ObjectInfo info)
		{
			if (structure.isActive)
				_structure.addedObject2D.Add(info);
		}

		public void AddNewStairs(Stairs stairs)
		{
			if (structure.isActive)
				_structure.addedStairs.Add(stairs);
		}

		public void AddNewOpening(Opening opening)
		{
			if (structure.isActive)
				_structure.addedOpening.Add(opening);
		}

		public void AddNewRoom(ArchRoom room)
		{
			if (structure.isActive)
				_structure.addedRooms.Add(room);
		}

		public void StartCoroutineFromMono(IEnumerator coroutineMethod)
		{
			this.StartCoroutine(coroutineMethod);
		}

		public void AddNewWall(Wall wall)
		{
			if (structure.isActive)
				_structure.addedWalls.Add(wall);
		}

		/// <summary>
		/// Queues the wall's reference for removal and stops at the first match; nothing is queued
		/// if no reference holds the wall.
		/// </summary>
		public void RemoveWall(Wall wall)
		{
			foreach (WallReference wr in _structure.walls)
			{
				if (wr.wall == wall)
				{
					_structure.removedWalls.Add(wr);
					break;
				}
			}
		}

		public float scaleFactor { get { return _structure.scaleFactor; } }

		protected virtual void InitializeStructure()
		{
			_structure = new W2DStructure();
		}

		private void Awake()
		{
			InitializeStructure();
			_structure.controller = this;
			SetOriginalSystems();
		}

		void Start()
		{
			w2dList.Add(this);
		}

		public static void EnableLights(bool state)
		{
			CameraController.self.UpdateDownlights();
		}

		static public void LateUpdateAll()
		{
			for (int i = 0; i < w2dList.Count; i++)
			{
				w2dList[i].LateUpdateThis();
			}
		}

		void LateUpdateThis()
		{
			int runnerCount = _runners.Count;
			for (int runnerIter = 0; runnerIter < runnerCount; runnerIter++)
			{
				// Runners that don't also implement ILateUpdateWalkthrough2D are skipped in the
				// late pass.
				var runner = (_runners[runnerIter] as ILateUpdateWalkthrough2D);
				if (runner != null)
					runner.LateUpdate(structure);
			}
		}

		void Update()
		{
			Profile.Start("W2DController.Update");
			UpdateRunners();
			Profile.Record("UpdateRunners");

			// Cleared after the runners, so each addition is seen by one round of runners and then
			// dropped.
			_structure.addedRooms.Clear();
			_structure.addedStairs.Clear();
			_structure.addedObject2D.Clear();
			_structure.addedOpening.Clear();
			_structure.modified3Ds.Clear();

			_structure.selectedTracker.ClearState();
			_structure.resizedTracker.ClearState();
			_structure.movedTracker.ClearState();
			_structure.openingTracker.ClearState();
			_structure.events.Clear();

			Profile.End();
		}

		void OnApplicationQuit()
		{
			// Quitting is cancelled until the quit confirmation flag is set; only then are
			// entities purged.
			if (!FullScreenModeButtons.quitConfirmation)
			{
				Application.CancelQuit();
				return;
			}
			BaseEntity.Purge();
		}

		void OnDestroy()
		{
			w2dList.Remove(this);
		}

		// Helper method to return default values
		internal void SetOriginalSystems()
		{
			// The ?? assignment calls the abstract factories only the first time; later calls
			// restore the cached arrays.
			SetGenerators(_originalGeneratorsRef ?? (_originalGeneratorsRef = OnAdditionalGenerators()));
			SetRunners(_originalRunnersRef ?? (_originalRunnersRef = OnAdditionalRunners()));
		}

		protected void SetRunners(params IUpdateWalkthrough2D[] runnerArray)
		{
			_runners.Clear();
			_runners.AddRange(runnerArray);
		}

		protected void SetGenerators(params IGenerateWalkthrough2D[] generatorArray)
		{
			_generators.Clear();
			_generators.AddRange(generatorArray);
		}

		private void ExecuteGenerators()
		{
			int runnerCount = _generators.Count;
			for (int runnerIter = 0; runnerIter < runnerCount; runnerIter++)
				_generators[runnerIter].Generate(structure);
			_isGenerated = true;
		}

		private void CleanGenerators()
		{
			_isGenerated = false;

			// Remove all BaseEntities so that BaseComponents can be cleared too
			BaseEntity.Purge();

			int runnerCount = _generators.Count;
			for (int runnerIter = 0; runnerIter < runnerCount; runnerIter++)
			{
				// Only generators that also implement ICleanWalkthrough2D are asked to clean.
				var runner = (_generators[runnerIter] as ICleanWalkthrough2D);
				if (runner != null)
					runner.Clean(structure);
			}
		}

		private void UpdateRunners()
		{
			if (_isGenerated == false)
				return;
			if (_runners == null)
				return;
			int runnerCount = _runners.Count;
			for (int runnerIter = 0; runnerIter < runnerCount; runnerIter++)
			{
				_runners[runnerIter].Update(structure);
			}
		}

		protected void Generate(bool autoClean = true)
		{
			// Show passes autoClean false because it has already cleaned.
			if (autoClean)
				CleanGenerators();
			_isGenerated = false;

			ExecuteGenerators();
		}

		public void Show(Transform target, bool flag)
		{
			// Disabling the component stops Unity calling Update, so runners pause while hidden;
			// earlier output is cleaned either way.
			this.enabled = flag;
			CleanGenerators();
			if (flag)
			{
				structure.target = target;
				structure.targetStorey = target.GetComponent<Storey>();
				if (structure.targetStorey == null)
				{
					// Generation goes on without a storey, but GetNearestWall then returns null.
					Utils.LogWarning("Storey is not set, target might be unsupported");
				}
				Generate(autoClean: false);
			}
		}

		#region NOT TESTED

		internal Wall GetNearestWallFromWallReferenceList(Vector3 worldPosition)
		{
			var wallRefs = structure.walls;
			int wallCount = wallRefs.Count;
			// The shared evaluator is reset before each search, so its nearestWall reflects only
			// this call.
			nearWallEvaluator.Reset(worldPosition, float.MaxValue);
			for (int j = 0; j < wallCount; j++)
			{
				var go = wallRefs[j].GetGameObject();
				if (go == null)
					continue;
				var wall = go.GetComponent<Wall>();
				nearWallEvaluator.Check(wall);
			}

			return nearWallEvaluator.nearestWall;
		}

		#endregion NOT TESTED

		// SLOW
		internal Wall GetNearestWall(Vector3 worldPosition, float near = float.MaxValue)
		{
			if (structure.targetStorey == null)
				return null;

			nearWallEvaluator.Reset(worldPosition, near);
			// Walks the storey's walls as a linked list from firstWall through nextWall, checking
			// each against the distance limit near.
			for (var wall = structure.targetStorey.firstWall; wall != null; wall = wall.nextWall)
			{
				nearWallEvaluator.Check(wall);
			}

			return nearWallEvaluator.nearestWall;
		}

		// Converts the screen coordinates to world coordinates using the W2D structure's camera
		internal Vector3 GetWorldPositionFromScreenPosition(Vector3 screenPosition)
		{
			// Unity reads the z of screenPosition as the distance in front of the camera.
			return structure.camera.unityCamera.ScreenToWorldPoint(screenPosition);
		}
	}
}
