/// <summary>
/// A Collection of Note Meta, Aka the Spinning Bubbles 
/// Static non-technical side of Info - Designer Function
/// </summary>
public sealed class NoteInfo {
    /// <summary>
    /// Every field is set only through the constructor, except title and content, which SetTitle
    /// and SetContent can change.
    /// </summary>
    public bool isFromPortal { get; private set; }
    public string type { get; private set; }
    public string title { get; private set; }
    public void SetTitle(string _title) {
        title = _title;
    }
    public string content { get; private set; }
    public void SetContent(string _content) {
        content = _content;
    }
    /// <summary>
    /// Colours are held as HTML colour strings, which Note2DView.UpdateFromNoteInfo parses.
    /// </summary>
    public string textColour { get; private set; }
    public string backgroundColor { get; private set; }

    public NoteInfo(
        bool isFromPortal,
        string type,
        string title,
        string content,
        string textColour,
        string backgroundColor
    ) {
        this.isFromPortal = isFromPortal;
        this.type = type;
        this.title = title;
        this.content = content;
        this.textColour = textColour;
        this.backgroundColor = backgroundColor;
    }

    /// <summary>
    /// Returns a new NoteInfo with the same values, so a later SetTitle or SetContent on either one
    /// leaves the other unchanged.
    /// </summary>
    public NoteInfo Copy() {
        return new NoteInfo(
            this.isFromPortal,
            this.type,
            this.title,
            this.content,
            this.textColour,
            this.backgroundColor
        );
    }
}
