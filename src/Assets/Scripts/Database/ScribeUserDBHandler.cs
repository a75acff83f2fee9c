/*
 * Keeps the PortalUser table in a SQLite file under Application.persistentDataPath. Each call
 * opens a new connection for its one statement and closes it again. _ConnectionString stays empty
 * until CheckSettingsDatabase sets it, and EnsureOpened runs that on first use, which also creates
 * the table. LoginAsync looks up the local row by name; when BackgroundRoutines reports the device
 * online, it asks ScribeServerSyncHandler and writes the answer back, keeping IsRemembered and
 * LastSyncDate from the stored row of the same ID. Reads go through SelectUsers with a single
 * @value parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Mono.Data.Sqlite;
using System.Data;
using UnityEngine;

/// <summary>
/// The device's settings database (SQLite): the portal users who logged in here, so that a user can log in
/// again offline and be remembered. Counterpart of ScribeLocalDBHandler, which holds each user's sketches.
/// </summary>
public class ScribeUserDBHandler
{
    /// <summary>
    /// Dates written here are UTC and fixed-width from year down to seconds, so they sort as text
    /// in time order.
    /// </summary>
    private const string DATE_FORMAT = "yyyy-MM-ddTHH:mm:ss.000";

    private string _DatabaseFilePath = Application.persistentDataPath + "/Settings.db";
    /// <summary>
    /// An empty string means the database has not been opened yet; EnsureOpened tests for that.
    /// </summary>
    private string _ConnectionString = "";

    /// Opens the settings database, creating it when missing: "CREATED" or "ACCESSED".
    public string CheckSettingsDatabase()
    {
        // Existence is read before the connection opens, because opening a SQLite file creates it.
        bool exists = File.Exists(_DatabaseFilePath);
        _ConnectionString = "URI=file:" + _DatabaseFilePath;

        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();
            IDbCommand dbcmd = dbconn.CreateCommand();
            // IF NOT EXISTS lets this run on every call without touching rows already stored.
            dbcmd.CommandText = "CREATE TABLE IF NOT EXISTS PortalUser (ID INTEGER PRIMARY KEY, Username TEXT, Password TEXT, "
                + "IsRemembered INTEGER NOT NULL DEFAULT 0, LastLoginDate TEXT, LastSyncDate TEXT)";
            dbcmd.ExecuteNonQuery();
            dbcmd.Dispose();
            dbconn.Close();
        }
        return exists ? "ACCESSED" : "CREATED";
    }

    public bool HasSettingsDataExist()
    {
        return File.Exists(_DatabaseFilePath);
    }

    public void DeleteSettingsDB()
    {
        if (File.Exists(_DatabaseFilePath))
        {
            // Pooled connections are released first so that none still holds the file when it is
            // deleted.
            SqliteConnection.ClearAllPools();
            File.Delete(_DatabaseFilePath);
        }
    }

    public ScribePortalUser GetPortalUserByID(int userID)
    {
        List<ScribePortalUser> users = SelectUsers("SELECT * FROM PortalUser WHERE ID = @value", userID);
        return users.Count > 0 ? users[0] : null;
    }

    public ScribePortalUser GetPortalUserIsRemembered()
    {
        // With several remembered users, the latest LastLoginDate wins; rows with a NULL date sort
        // last under DESC.
        List<ScribePortalUser> users = SelectUsers("SELECT * FROM PortalUser WHERE IsRemembered = @value ORDER BY LastLoginDate DESC", 1);
        return users.Count > 0 ? users[0] : null;
    }

    /// Inserts the user, or updates the row of its ID.
    public void SaveEditNewPortalUser(ScribePortalUser user)
    {
        if (user == null)
            return;
        EnsureOpened();
        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();
            IDbCommand dbcmd = dbconn.CreateCommand();
            // The ID primary key decides the row: an existing row of that ID is replaced as a
            // whole, so every column is taken from user.
            dbcmd.CommandText = "INSERT OR REPLACE INTO PortalUser (ID, Username, Password, IsRemembered, LastLoginDate, LastSyncDate) "
                + "VALUES (@ID, @Username, @Password, @IsRemembered, @LastLoginDate, @LastSyncDate)";
            AddParameter(dbcmd, "@ID", user.ID);
            AddParameter(dbcmd, "@Username", user.Username);
            AddParameter(dbcmd, "@Password", user.Password);
            // Stored as 1 or 0; SelectUsers reads any nonzero value as true.
            AddParameter(dbcmd, "@IsRemembered", user.IsRemembered ? 1 : 0);
            AddParameter(dbcmd, "@LastLoginDate", user.LastLoginDate);
            AddParameter(dbcmd, "@LastSyncDate", user.LastSyncDate);
            dbcmd.ExecuteNonQuery();
            dbcmd.Dispose();
            dbconn.Close();
        }
    }

    public void UpdatePortalUserLastSyncDate(int userID)
    {
        EnsureOpened();
        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();
            IDbCommand dbcmd = dbconn.CreateCommand();
            dbcmd.CommandText = "UPDATE PortalUser SET LastSyncDate = @date WHERE ID = @ID";
            // Stamps the current UTC time; an unknown ID updates no row.
            AddParameter(dbcmd, "@date", DateTime.UtcNow.ToString(DATE_FORMAT));
            AddParameter(dbcmd, "@ID", userID);
            dbcmd.ExecuteNonQuery();
            dbcmd.Dispose();
            dbconn.Close();
        }
    }

    /// The user of these credentials: checked by the Scribe API when online (and then kept here),
    /// else the user kept here under that name (the caller compares the password). Null when unknown.
    public async Task<ScribePortalUser> LoginAsync(string username, string password)
    {
        EnsureOpened();
        // The local lookup comes first so it is ready for the offline path and for a failed server
        // call.
        ScribePortalUser local = FindPortalUserByName(username);

        BackgroundRoutines connection = BackgroundRoutines.instance;
        // A missing BackgroundRoutines instance is treated as offline.
        if (connection != null && connection.isConnectedOnline)
        {
            ScribePortalUser online = null;
            try
            {
                online = await new ScribeServerSyncHandler().AuthorizeAsync(username, password);
            }
            catch (Exception e)
            {
                // A failed server call falls back to the local user, which may be null.
                Debug.LogWarning("ScribeUserDBHandler.LoginAsync: server login failed, using the local users: " + e.Message);
                return local;
            }
            // If the server answers with no user, null is returned even when a local row exists.
            if (online == null)
                return null;

            // Name and encoded password are stored with the server's user so that a later offline
            // login finds the row by name.
            online.Username = username;
            online.Password = ScribeDataHelper.SimpleEncrypt(password);
            // The server's answer does not carry these two local fields, so they are copied from
            // the stored row and a new login does not reset them.
            ScribePortalUser known = GetPortalUserByID(online.ID);
            if (known != null)
            {
                online.IsRemembered = known.IsRemembered;
                online.LastSyncDate = known.LastSyncDate;
            }
            online.LastLoginDate = DateTime.UtcNow.ToString(DATE_FORMAT);
            SaveEditNewPortalUser(online);
            return online;
        }
        return local;
    }

    private ScribePortalUser FindPortalUserByName(string username)
    {
        // A null name is searched as an empty string. If several rows share a name, the first row
        // SQLite returns is used.
        List<ScribePortalUser> users = SelectUsers("SELECT * FROM PortalUser WHERE Username = @value", username ?? "");
        return users.Count > 0 ? users[0] : null;
    }

    private void EnsureOpened()
    {
        if (string.IsNullOrEmpty(_ConnectionString))
            CheckSettingsDatabase();
    }

    private List<ScribePortalUser> SelectUsers(string sqlQuery, object value)
    {
        EnsureOpened();
        List<ScribePortalUser> users = new List<ScribePortalUser>();
        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();
            IDbCommand dbcmd = dbconn.CreateCommand();
            dbcmd.CommandText = sqlQuery;
            AddParameter(dbcmd, "@value", value);
            IDataReader reader = dbcmd.ExecuteReader();
            while (reader.Read())
            {
                users.Add(new ScribePortalUser
                {
                    ID = Convert.ToInt32(reader["ID"]),
                    Username = ReadString(reader, "Username"),
                    Password = ReadString(reader, "Password"),
                    IsRemembered = Convert.ToInt64(reader["IsRemembered"]) != 0,
                    LastLoginDate = ReadString(reader, "LastLoginDate"),
                    LastSyncDate = ReadString(reader, "LastSyncDate"),
                });
            }
            reader.Close();
            dbcmd.Dispose();
            dbconn.Close();
        }
        return users;
    }

    private static string ReadString(IDataReader reader, string column)
    {
        object value = reader[column];
        // A database NULL comes back as a C# null.
        return value == null || value is DBNull ? null : value.ToString();
    }

    private static void AddParameter(IDbCommand dbcmd, string name, object value)
    {
        IDbDataParameter parameter = dbcmd.CreateParameter();
        parameter.ParameterName = name;
        // A C# null is sent as DBNull.Value, the ADO.NET form of SQL NULL.
        parameter.Value = value ?? DBNull.Value;
        dbcmd.Parameters.Add(parameter);
    }
}
