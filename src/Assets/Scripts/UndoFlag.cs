// Flags of an undo record (the short flags of UndoAction.Add): ElementCreation marks a created element (ApexFormat.isCreating).
public enum UndoFlag : short
{
	ElementCreation = ApexFormat.isCreating,
}
