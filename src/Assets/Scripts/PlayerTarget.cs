using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Avatar marker of a player in a multiplayer session; the local player's one is the target whose PhotonView is ours.
/// The local avatar shows only from the air and stays on the current storey.
/// </summary>
public class PlayerTarget : Photon.MonoBehaviour
{
	public static readonly List<PlayerTarget> all = new List<PlayerTarget>();

	public static PlayerTarget local
	{
		get
		{
			foreach (PlayerTarget target in all)
			{
				PhotonView view = target == null ? null : target.photonView;
				if (view != null && view.isMine)
					return target;
			}
			return null;
		}
	}

	void Awake()
	{
		all.Add(this);
	}

	void OnDestroy()
	{
		all.Remove(this);
	}

	public static void LocalAvatarAerialMode(bool aerial)
	{
		PlayerTarget target = local;
		if (target != null)
			target.gameObject.SetActive(aerial);
	}

	public static void LocalAvatarStorey(Storey storey)
	{
		PlayerTarget target = local;
		if (target != null && storey != null)
			target.transform.SetParent(storey.transform, true);
	}
}
