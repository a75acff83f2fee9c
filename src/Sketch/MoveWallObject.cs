/*
 * Drags a whole wall. The constructor finds this wall's reference in the list and caches its
 * select and highlight. OnInitialMove seeds the previous position at the wall's midpoint plus the
 * grab offset, at the wall's height, starts the wall move and sets isMovingWall. Move hides
 * highlight and selection and calls MoveWall with the previous position, keeping any returned
 * position. OnStop ends the move, clears the flag, shows the selection and refreshes the highlight
 * on the next frame.
 */
using System.Collections.Generic;
using V3 = UnityEngine.Vector3;

namespace Walkthrough2D.Sketch
{
    public class MoveWallObject : IMovable
    {
	    private readonly Wall _wall;
	    private readonly WallReference _wallReference;
	    private readonly IHighlight _highlight;
	    private readonly ISelect _select;
	    private List<WallReference> _wallReferences;
	    private List<Selectable> _selectables;

	    public bool multi                    { get; set; }

		/// <summary>
		/// Last accepted position; each MoveWall call receives it, and a null result leaves it
		/// unchanged.
		/// </summary>
		private V3 _prevPosition; // from world
	    
	    private MoveWallObject()
		{
	    }

		public MoveWallObject(Wall wall, List<WallReference> wallReferences, List<Selectable> selectables)
		{
			_wall = wall;
            _wallReferences = wallReferences;
            _selectables = selectables;
			// Takes the first reference whose cached wall is this wall.
			_wallReference = wallReferences.Find(x => x.entity.cached.wallReference.wall == _wall);
			_select = _wallReference.GetSelectable().select;
            _highlight = _wallReference.GetSelectable().highlight;
		}


		public V3 center {
			get { return _wall.midpoint; }
		}

		public V3 initialWorldClickPosition { get; set; }

		public void Move(V3 worldClickPosition, W2DStructure structure)
        {
			if (_wall != null) {
				if (_highlight.isHighlighted) {
					_highlight.Hide();
				}
			
				(_select as SelectWall).Hide();
				
				var newPos = _wall.MoveWall(worldClickPosition, _prevPosition);
				if (newPos.HasValue) {
					_prevPosition = newPos.Value;
				}
			}
		}

		public void OnInitialMove(V3 offsetFromCenter, W2DStructure structure)
		{
			var sketcher = structure as SketchStructure;
			_prevPosition = _wall.midpoint + offsetFromCenter;
			_prevPosition.y = _wall.transform.position.y;
			// The flag passed is true only when the first selected object with a wall reference is
			// this wall's selectable.
			Wall.StartMoveWall(sketcher.selectedObjects.Find(selectable => selectable.entity.cached.wallReference != null ) == _wallReference.GetSelectable());
			(_select as SelectWall).Hide();
			sketcher.isMovingWall = true;
        }

		public void OnStop(V3 position, W2DStructure structure)
		{
			var sketcher = structure as SketchStructure;
			Wall.EndMoveWall();
			sketcher.isMovingWall = false;
			Utils.CallMethodNextFrame(() => {
				_highlight.Hide();
				_highlight.Show();
			});

			(_select as SelectWall).Show();
		}
    }
}
