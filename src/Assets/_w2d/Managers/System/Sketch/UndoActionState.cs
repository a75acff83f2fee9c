// Undo flags (the short flags of UndoAction.Add) of object changes in the sketch.
public static class UndoActionState
{
	public const short SetParent = 0;                        // state of an existing object, restored as it was
	public const short SetPosition = ApexFormat.isCreating;   // a newly placed object: undo removes it
}
