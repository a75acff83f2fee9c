using System;

/// <summary>
/// A portal user known on this device: row of the PortalUser table of the settings database
/// (the password is kept encoded, see ScribeDataHelper.SimpleEncrypt), and the Scribe API's login answer.
/// </summary>
[Serializable]
public class ScribePortalUser
{
    public int ID;
    public string Username;
    public string Password;
    public bool IsRemembered;
    public string LastLoginDate;
    public string LastSyncDate;
}
