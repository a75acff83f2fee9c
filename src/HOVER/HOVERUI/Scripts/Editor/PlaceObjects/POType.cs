/// <summary>
/// Category of the place-object catalogue (a tab of the place-objects menu).
/// </summary>
public enum POType
{
    NONE,
    DOOR,
    WINDOW,
    TOOLS,
    ROOMLABEL,
    PREVIEWSETUP,
    BATHROOM,
    KITCHEN,
    STAIRS,
    PILLARS,
    BED,
    ELECTRICAL,
    FURNITURE,
    LIVINGROOM,
    MADE
}
