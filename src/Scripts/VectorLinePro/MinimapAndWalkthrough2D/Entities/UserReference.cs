namespace Walkthrough2D
{
	using UnityEngine;

	/// <summary>
	/// Represents a User Reference entity in the core.
	/// </summary>
	internal sealed class UserReference : BaseComponent
	{
		/// <summary>
		/// Gets or sets the minimap view.
		/// </summary>
		/// <value>The minimap view.</value>
		public View2D view2D { get; private set; }

		/// <summary>
		/// The local user color.
		/// </summary>
		private static Color? mLocalUserColor;

		/// <summary>
		/// The local user color.
		/// </summary>
		public static Color localUserColor
		{
			get
			{
				if (mLocalUserColor == null)
				{
					mLocalUserColor = UIThemeBindExtension.Get_SELECTION_BackgroundFocus();
				}

				return mLocalUserColor.Value;
			}
		}

		/// <summary>
		/// The multi user color.
		/// </summary>
		private static Color? mMultiUserColor;

		/// <summary>
		/// The color of the multi user.
		/// </summary>
		/// <value>The color of the multi user.</value>
		public static Color multiUserColor
		{
			get
			{
				if (mMultiUserColor == null) mMultiUserColor = Color.gray;
				return mMultiUserColor.Value;
			}
		}
		
		/// <summary>
		/// Gets the multiplayer user object.
		/// </summary>
		/// <remarks> If this reference is targetting the local user,
		/// this will be a null value represented by <see cref="PlayerTarget"/>MissinComponent.</remarks>
		/// <value>The multiplayer user object.</value>
		public PlayerTarget multiplayerUser;

		/// <summary>
		/// Determines if this reference object is a local or multiplayer user.
		/// </summary>
		public bool isLocalUser
		{
			get { return multiplayerUser.IsMissing(); }
		}

		/// <summary>
		/// Create user reference using the specified target.
		/// </summary>
		/// <param name="target">Target.</param>
		public static UserReference Create(GameObject target)
		{
			var entity = BaseEntity.Create();

			var userRef = entity.cached.userReference = entity.AddComponent<UserReference>();
			entity.core.SetCore(target);
			return userRef;
		}

		/// <summary>
		/// Generates the user.
		/// </summary>
		/// <returns>The user.</returns>
		/// <param name="parentPlayer">Parent player.</param>
		/// <param name="prefab">Prefab.</param>
		/// <param name="color">Color.</param>
		static GameObject GenerateUser(Transform parentPlayer, GameObject prefab, Color? color)
		{
			var playerLocal = Object.Instantiate(prefab);
			foreach (var meshRenderer in playerLocal.GetComponentsInChildren<MeshRenderer>())
			{
				meshRenderer.material.color = color != null ? color.Value : localUserColor;
			}

			var playerLocalTransform = playerLocal.transform;
			playerLocalTransform.SetParent(parentPlayer);
			playerLocalTransform.localPosition = Vector3.zero;
			playerLocalTransform.localScale = Vector3.one;
			return playerLocal;
		}

		/// <summary>
		/// Creates the minimap player.
		/// </summary>
		public static GameObject CreateMinimapPlayer(UserReference userReference)
		{
			var view2D = View2D.CreateNew(null, userReference.entity, null);
			view2D.isFollowing = true;
			userReference.view2D = view2D;
			var transform2D = view2D.GetTransform();

			if (userReference.isLocalUser)
			{
				GenerateUser(transform2D, Resources.Load<GameObject>("Minimap/PlayerObject"), localUserColor);
			}
			else
			{
				GenerateUser(transform2D, Resources.Load<GameObject>("Minimap/MultiplayerUser"), multiUserColor);
			}

			return transform2D.gameObject;
		}
	}   
}
