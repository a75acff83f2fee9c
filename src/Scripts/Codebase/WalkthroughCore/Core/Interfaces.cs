/*
 * Defines small contracts for walkthrough components. They cover moving and touch-testing items by
 * world position, and generate, update, late-update and clean passes that each take a
 * W2DStructure. Others cover view creation, refresh, destruction and visibility, a boolean state
 * check, and tracking of added or removed items. W2DLayer holds fixed float offsets for room names
 * and for wall, window, opening and door placement.
 */
using UnityEngine;

namespace Walkthrough2D
{
	public interface IMovable
	{
		bool multi { get; set; }
		Vector3 center { get; }

        Vector3 initialWorldClickPosition { get; set; }

		/// <summary>Declaring *where* to start moving before actually using IMovable.Move.</summary>
        void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher = null);

        /// <summary>
        /// Callers may omit sketcher, in which case implementations receive null.
        /// </summary>
        void Move(Vector3 position, W2DStructure sketcher = null);
        void OnStop(Vector3 position, W2DStructure sketcher = null);
	}

	public interface ITouchable
	{
		/// <summary>Distance from ITouchable to world click</summary>
		float distance { get; }
		
		/// <summary>Determining if ITouchable was touched considering a world click</summary>
		bool IsTouched(Vector3 worldClick);
	}

	public interface IGenerateWalkthrough2D
	{
		void Generate(W2DStructure structure);
	}

	public interface IUpdateWalkthrough2D
	{
		void Update(W2DStructure structure);
	}

    public interface ICleanWalkthrough2D
    {
        void Clean(W2DStructure structure);
    }

	public interface ILateUpdateWalkthrough2D
	{
		void LateUpdate(W2DStructure structure);
	}

	public interface StateChecker
	{
		bool IsTrue();
	}

	public interface ViewCreator
	{
		GameObject createdView { get; }

		void Create();
	}

	public interface ViewDestroyer
	{
		void Destroy();
	}

	public interface ViewRefresher
	{
		void Refresh();
	}

	public interface ViewVisibility
	{
		bool isVisible { get; }
		void Show(bool state);
	}

    public interface IComponentTracker
    {
        bool HasNewItem();
        bool HasRemovedItem();
        void Clean();
        void ClearState();
    }

	public interface WalkthroughMeasurable
	{
		void Create();
		void Refresh();
		void Destroy();
	}

	/// <summary>
	/// The values are const, so each is copied into calling code at compile time.
	/// </summary>
	public static class W2DLayer
	{
		public const float ROOM_NAMES = 0.05f;

		//Used while in 3D mode
		public const float ROOM_NAMES_3D = 2.4f;

		/// <summary>
		/// The offsets rank walls (0) below windows and openings (0.05), with doors highest at
		/// 0.10.
		/// </summary>
		public const float WALL_Y_OFFSET = 0.00f;
		public const float WINDOW_Y_OFFSET = 0.05f;
		public const float OPENING_Y_OFFSET = 0.05f;
		public const float DOOR_Y_OFFSET = 0.10f;
	}
}
