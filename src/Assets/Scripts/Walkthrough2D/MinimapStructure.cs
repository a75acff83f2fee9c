using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.Minimap
{
	/// <summary>
	/// W2DStructure of the minimap view: the storey plan plus the users (avatars) and swapped objects that follow their 3D targets.
	/// </summary>
	public class MinimapStructure : W2DStructure
	{
		internal GameObject objHolder;
		internal GameObject userHolder;
		internal UserReference user;

		internal List<UserReference> avatarUsers;
		internal List<ObjectReference> objs;
		internal List<View2D> followingViews;
		internal List<GameObject> minimapObjects;

		public MinimapStructure()
		{
			avatarUsers = new List<UserReference>();
			objs = new List<ObjectReference>();
			followingViews = new List<View2D>();
			minimapObjects = new List<GameObject>();
		}
	}
}
