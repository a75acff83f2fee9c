	// The four snap lines of an opening: its start and end (vertical) and its bottom and top (horizontal)
	public class OpeningSnapLineGroup
	{
		public ParametricSnapLine start { get; private set; }
		public ParametricSnapLine end { get; private set; }
		public ParametricSnapLine bottom { get; private set; }
		public ParametricSnapLine top { get; private set; }

		public OpeningSnapLineGroup( Opening opening )
		{
			start = new ParametricSnapLine( opening, ParametricSnapLine.Edge.Start );
			end = new ParametricSnapLine( opening, ParametricSnapLine.Edge.End );
			bottom = new ParametricSnapLine( opening, ParametricSnapLine.Edge.Bottom );
			top = new ParametricSnapLine( opening, ParametricSnapLine.Edge.Top );
		}

		public bool IsLineOnGroup( ParametricSnapLine line )
		{
			return line != null && ( line == start || line == end || line == bottom || line == top );
		}
	}
