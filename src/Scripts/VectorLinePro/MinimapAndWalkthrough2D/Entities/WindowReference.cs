namespace Walkthrough2D
{
	using UnityEngine;
	using System.Collections.Generic;

	/// <summary>
	/// Represents a Window Reference in the core.
	/// </summary>
	public class WindowReference : BaseComponent
	{
		/// <summary>
		/// The window.
		/// </summary>
		public Window window;

		/// <summary>
		/// Gets or sets the builder2d.
		/// </summary>
		/// <value>The builder2d.</value>
		internal Window2DBuilder builder2D { get; private set; }

		/// <summary>
		/// Gets the wall.
		/// </summary>
		/// <value>The wall.</value>
		public Wall wall
		{
			get { return window.opening.wall; }
		}
		
		/// <summary>
		/// Gets the opening.
		/// </summary>
		/// <value>The opening.</value>
		public Opening opening
		{
			get { return window.opening; }
		}

		/// <summary>
		/// Gets the thickness of the Window3D.
		/// </summary>
		/// <value>The thickness.</value>
		public float thickness
		{
			get { return opening.wall.thickness; }
		}

		private static Material mSharedMaterial;

		/// <summary>
		/// Gets the transform2d.
		/// </summary>
		/// <value>The transform2d.</value>
		Transform transform2D
		{
			get { return entity.GetTransform(); }
		}

		/// <summary>
		/// The material of the window.
		/// </summary>
		/// <value>The shared material.</value>
		public static Material sharedMaterial
		{
			get
			{
				mSharedMaterial = mSharedMaterial ?? W2DUtils.CreateUnlitMaterial(new Color(255, 255, 255, 1));
				return mSharedMaterial;
			}
		}



		/// <summary>
		/// Create the specified window structure.
		/// </summary>
		/// <param name="window">Window.</param>
		/// <param name="parent">Parent.</param>
		/// <returns>The create.</returns>
		public static WindowReference Create(Window window, Transform parent, Camera camera)
		{
			var entity = BaseEntity.Create();
			var windowReference = entity.cached.windowReference = entity.AddComponent<WindowReference>();
			entity.core.SetCore(new GameObject("Window2D"));
			W2DUtils.SetParentAndFollow(windowReference.transform2D, parent);

			windowReference.window = window;
			var builder2D = windowReference.builder2D = window.Request2DBuilder(windowReference) as Window2DBuilder;

			OpeningLineList.Attach(entity, builder2D.visibleLines, window.opening);

			ProceduralView.AddOrGetProceduralView(entity).SetCreator(builder2D).SetDestroyer(builder2D).SetRefresher(new WindowView(windowReference));

			var createdView = builder2D.createdView.transform;
			WindowMould2D.CreateMoulds(window.opening, createdView, camera);
			return windowReference;
		}

		/// <summary>
		/// Creates the window holder.
		/// </summary>
		/// <returns>The window holder.</returns>
		/// <param name="windows">Windows.</param>
		public static GameObject CreateWindowHolder(ICollection<WindowReference> windows)
		{
			var holderObj = new GameObject("WindowHolder");
			holderObj.transform.position = Vector3.zero;
			Transform holderTransform = holderObj.transform;

			foreach (var window in windows)
				W2DUtils.SetParentAndFollow(window.transform2D, holderTransform);

			return holderObj;
		}

		/// <summary>
		/// WindowView: Holds the reference and updates the objects in it.
		/// </summary>
		private class WindowView : ViewRefresher
		{
			/// <summary>
			/// Gets the window.
			/// </summary>
			/// <value>The window.</value>
			public WindowReference window { get; private set; }

			/// <summary>
			/// Initializes a new instance of the <see cref="WindowView"/> class.
			/// </summary>
			/// <param name="windowReference">The window reference.</param>
			public WindowView(WindowReference windowReference)
			{
				window = windowReference;
			}

			/// <summary>
			/// Refresh this instance.
			/// </summary>
			public void Refresh()
			{
				CreateWindowRepresentations.UpdateWindowReference(window);
			}
		}
	}
}
