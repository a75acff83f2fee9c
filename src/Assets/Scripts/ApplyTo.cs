// Scope of an edit made from the selection menu.
public enum ApplyTo { SINGLE, ROOM, STOREY, BUILDING, UNDEFINED }
