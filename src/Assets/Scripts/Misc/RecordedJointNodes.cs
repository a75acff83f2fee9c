using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Debug recorder of the joint-lock solver (JointNode): each recorded state is a set of joint positions with a
/// title. Show draws the current state; ShowNextState steps through the states; Clear forgets them.
/// </summary>
public static class RecordedJointNodes
{
	class State
	{
		public string title;
		public List<Vector3> pts = new List<Vector3>();
	}

	static List<State> states = new List<State>();
	static int current = -1;

	/** Records the positions of the joints under a title (called by the solver while it spreads locks). */
	public static void Record(string title, List<WallJoint> joints)
	{
		State state = new State() {title = title};
		foreach (WallJoint joint in joints)
			if (joint != null)
				state.pts.Add(joint.storey != null ? joint.storey.transform.TransformPoint(joint.pt) : joint.pt);
		states.Add(state);
		current = states.Count - 1;
	}

	public static void Show()
	{
		if (current < 0 || current >= states.Count)
			return;
		State state = states[current];
		for (int i = 0; i < state.pts.Count; i++)
		{
			Utils.DebugDrawCube(state.pts[i], Color.yellow);
			if (i > 0)
				Utils.DebugDrawLine(state.pts[i - 1], state.pts[i], Color.yellow);
		}
		if (state.pts.Count > 0)
			Utils.DebugDrawText(state.pts[0], (current + 1) + "/" + states.Count + ": " + state.title);
	}

	public static void ShowNextState(int step)
	{
		if (states.Count == 0)
			return;
		current = Mathf.Clamp(current + step, 0, states.Count - 1);
		Utils.Log("JointNode state " + (current + 1) + "/" + states.Count + ": " + states[current].title);
	}

	public static void Clear()
	{
		states.Clear();
		current = -1;
	}
}
