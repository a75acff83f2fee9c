// Write flags for ApexFormat.WriteObject.
public static class WriteHints
{
	// an object copied to the clipboard: saved with its children
	public const short CopiedObject = ApexFormat.saveChildren;
}
