namespace Walkthrough2D
{
	using UnityEngine;
	using System.Collections.Generic;

	/// <summary>
	/// Represents a Minimap view.
	/// </summary>
	public sealed class View2D : BaseComponent
	{
		/// <summary>
		/// The is following.
		/// </summary>
		public bool isFollowing;

		/// <summary>
		/// The is dirty.
		/// </summary>
		public bool isDirty;

		/// <summary>
		/// Condition for a minimap view.
		/// </summary>
		delegate bool EntityCondition(View2D minimapView);

		/// <summary>
		/// Gets the visible.
		/// </summary>
		/// <value>The visible.</value>
		public VisibleComponent visible
		{
			get
			{
				return entity.cached.visible;
			}
		}

		/// <summary>
		/// Gets or sets the reference.
		/// </summary>
		/// <value> <see cref="BaseEntity"/> The target this views representing.</value>
		public BaseEntity reference { get; private set; }

		/// <summary>
		/// Create the minimap view.
		/// </summary>
		/// <param name="renderer">Renderer.</param>
		static View2D Create(MeshRenderer renderer)
		{
			var entity = BaseEntity.Create();

			var view2D = entity.AddComponent<View2D>();
			entity.cached.visible = entity.AddComponent<VisibleComponent>();

			var gameObject = renderer.gameObject;
			gameObject.layer = UnityLayer.Minimap;

			entity.core.SetCore(gameObject);
			entity.cached.visible.SetVisible(renderer);

			view2D.isFollowing = false;
			view2D.isDirty = false;
			return view2D;
		}

		/// <summary>
		/// Create the minimap entity with the renderer, reference and scene element parent.
		/// </summary>
		/// <returns>The new instance of <see cref="View2D"></see></returns>
		/// <param name="renderer">Renderer.</param>
		/// <param name="parent">Parent.</param>
		/// <param name="reference">Reference.</param>
		static public View2D CreateAndSetup(MeshRenderer renderer, Transform parent, BaseEntity reference, Material material)
		{
			var minimapProperty = View2D.Create(renderer);
			minimapProperty.reference = reference;

			if (reference.core.gameObject != null)
			{
				minimapProperty.entity.core.gameObject.name = reference.core.gameObject.name;
			}

			if (parent != null)
			{
				minimapProperty.entity.core.transform.SetParent(parent);
			}

			if (material != null)
			{
				minimapProperty.visible.meshRenderer.sharedMaterial = material;
			}

			return minimapProperty;
		}

		/// <summary>
		/// Create and add a new minimap view.
		/// </summary>
		/// <returns>The new.</returns>
		/// <param name="parent">Parent.</param>
		/// <param name="reference">Reference point to look up.</param>
		/// <param name="material">Material.</param>
		public static View2D CreateNew(Transform parent, BaseEntity reference, Material material)
		{
			var viewGameObject = new GameObject();
			viewGameObject.AddComponent<MeshFilter>();
			var renderer = viewGameObject.AddComponent<MeshRenderer>();
			return View2D.CreateAndSetup(renderer, parent, reference, material);
		}

		#region Minimap Entity Finding

		/// <summary>
		/// Finds the minimap entities.
		/// </summary>
		/// <returns>The minimap entities.</returns>
		/// <param name="predicate">Condition to check.</param>
		private static List<View2D> FindMinimapEntities(EntityCondition predicate)
		{
			var minimapViewEntities = BaseEntity.FindEntitiesWithComponent<View2D>();
			var minimapViews = new List<View2D>();

			for (int i = 0; i < minimapViewEntities.Count; i++)
			{
				var minimapView = minimapViewEntities[i];

				if (predicate.Invoke(minimapView))
				{
					minimapViews.Add(minimapView);
				}
			}

			return minimapViews;
		}

		/// <summary>
		/// Gets all following minimap view.
		/// </summary>
		/// <returns>The following.</returns>
		public static List<View2D> GetAllFollowing()
		{
			return FindMinimapEntities((minimapView) =>
			{
				return minimapView.isFollowing;
			});
		}
		
		/// <summary>
		/// Gets all.
		/// </summary>
		/// <returns>All.</returns>
		public static List<View2D> GetAll()
		{
			return FindMinimapEntities((minimapView) =>
			{
				return true;
			});
		}

		#endregion
	}
}
