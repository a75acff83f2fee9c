using System;

/// <summary>
/// A user's profile (sketch preference file): row of the UserProfile table, and item of the Scribe API's profile lists.
/// </summary>
[Serializable]
public class ScribeProfile
{
    public int ID;
    public int PortalUserID;
    public string Name;
    public string ExpandOptions;
    public int CreatedBy;
    public string CreatedDate;
    public int ModifiedBy;
    public string ModifiedDate;
}
