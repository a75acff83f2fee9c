using UnityEngine;

	// One edge of an opening as a snap line in the parametric space of its wall (x = distance along the wall, y = height).
	// It follows the opening: its position is read from the opening's current start, end, bottom and top.
	public class ParametricSnapLine
	{
		public enum Edge { Start, End, Bottom, Top }

		public readonly Opening opening;
		public readonly Edge edge;

		public ParametricSnapLine( Opening opening, Edge edge )
		{
			this.opening = opening;
			this.edge = edge;
		}

		public bool isVertical => edge == Edge.Start || edge == Edge.End;

		public Wall wall => opening.wall;

		// first point of the line: a vertical line runs up from the bottom, a horizontal line runs along from the start
		public Vector2 start {
			get {
				switch( edge ) {
					case Edge.Start:	return new Vector2( opening.startDist, opening.bottom );
					case Edge.End:		return new Vector2( opening.endDist, opening.bottom );
					case Edge.Top:		return new Vector2( opening.startDist, opening.top );
					default:			return new Vector2( opening.startDist, opening.bottom );
				}
			}
		}

		public Vector2 end {
			get {
				switch( edge ) {
					case Edge.Start:	return new Vector2( opening.startDist, opening.top );
					case Edge.End:		return new Vector2( opening.endDist, opening.top );
					case Edge.Top:		return new Vector2( opening.endDist, opening.top );
					default:			return new Vector2( opening.endDist, opening.bottom );
				}
			}
		}

		public bool IsOnSameWall( ParametricSnapLine other )
		{
			return other != null && opening.wall != null && opening.wall == other.opening.wall;
		}
	}
