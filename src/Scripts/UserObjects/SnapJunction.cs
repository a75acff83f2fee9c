using System.Collections.Generic;

// A joint between SnapSockets of different shapes: all sockets of a junction are joined together
public class SnapJunction
{
	public List<SnapSocket> sockets = new List<SnapSocket>();

	public void AddSocket(SnapSocket socket)
	{
		if (socket == null || socket.junction == this)
		{
			return;
		}
		if (socket.junction != null)
		{
			socket.RemoveJunction(false);
		}
		sockets.Add(socket);
		socket.junction = this;
	}

	public SnapSocket FindSocket(SnapShape snapShape)
	{
		for (int i = 0; i < sockets.Count; i++)
		{
			if (sockets[i] != null && sockets[i].snapShape == snapShape)
			{
				return sockets[i];
			}
		}
		return null;
	}

	// the socket after the given one in this junction (the first other one, going round), or null
	public SnapSocket GetNextSocket(SnapSocket socket)
	{
		int index = sockets.IndexOf(socket);
		for (int i = 1; i <= sockets.Count; i++)
		{
			SnapSocket next = sockets[(index + i + sockets.Count) % sockets.Count];
			if (next != null && next != socket)
			{
				return next;
			}
		}
		return null;
	}
}
