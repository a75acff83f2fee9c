/// <summary>
/// Used as reference for organizing back selection groups on accordion.
/// </summary>
public enum SelectionGroupType
{
	PLACEOBJECT,
	WALL,
	CEILING,
	FLOOR,
	DOOR,
	WINDOW,
	KITCHENBENCH,
	NONE,
	SKETCHOBJECT,
	SKETCHDOOR,
	SKETCHWALL,
	SKETCHWINDOW,
	EMPTY_OPENING,
	SKETCH_EMPTY_OPENING,
	SKETCH_STAIRS,

    STAIRS,
    COLUMN,
    BEAM,
    SKETCHFLOOR,
    SKETCH_NOTE,
}
