using System;

/// <summary>
/// A user's sketch: row of the Sketch table of the user database, and item of the Scribe API's sketch lists.
/// </summary>
[Serializable]
public class ScribeSketch
{
    public int ID;
    public int PortalUserID;
    public string ReferenceID;
    public string FileName;
    public string URL;
    public int CreatedBy;
    public string CreatedDate;
    public int ModifiedBy;
    public string ModifiedDate;
    public bool IsDownloaded;
}
