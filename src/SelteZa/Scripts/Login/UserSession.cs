/// <summary>
/// Holded Container for STATIC Username, password and ID
/// This replaced the static settings for user
/// </summary>
public sealed class UserSession {

    public UserSession(string username, string password) {
        this.username = username;
        this.password = password;
    }

    public UserSession(string username, string password, int userid) {
        this.username = username;
        this.password = password;
        this.userid = userid;
    }

    /// <param name="session">session to compare</param>
    /// <returns>True if passed session is equal</returns>
    public bool IsEqual(UserSession session) {
        return this.username == session.username && this.password == session.password;
    }

    /// <summary>
    /// Copies data to this class.
    /// </summary>
    public void Copy(UserSession session) {
        
        userid = session.userid;
        username = session.username;
        password = session.password;
        isRemembered = session.isRemembered;

    }

    /// <summary>
    /// Scribe ID
    /// </summary>
    public int userid { get; private set; }
    public string username { get; private set; }
    public string password { get; private set; }
    public bool isRemembered = false;

}
