/*
 * Keeps each user's local storage under the app's persistent data folder: a per-user folder tree
 * (user folder with Sketches and Profiles subfolders) and a SQLite file Scribe.db holding a Sketch
 * table and a UserProfile table. The constructors build the folders, PrepareUserDatabase creates
 * and fills both tables, and CheckUserDatabase resolves the file path and sets the connection
 * string that the query and save methods open. Those methods each open and close their own
 * connection, so the only state shared between calls is the user ID, database path and connection
 * string held by the instance. The save methods look a row up by file name, then either update
 * some columns or insert a new row whose ID is the highest existing ID plus one, and finally
 * re-read the row by ID. The IsFromServer, IsModified, IsActive and IsDeleted flags decide which
 * list each sketch appears in when the sync selectors run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Mono.Data.Sqlite;
using System.Data;
using UnityEngine;

public class ScribeLocalDBHandler
{

    /// <summary>
    /// Stays 0 when the parameterless constructor is used; then InitializedUserDirectory creates
    /// only the Users root, and the per-user paths resolve to a folder named "0".
    /// </summary>
    private int _UserID = 0;

    /// <summary>
    /// Root of all user folders; each user's files live in a subfolder named after the numeric user
    /// ID.
    /// </summary>
    private string UsersDataPath = Application.persistentDataPath + "/Users";
    /// <summary>
    /// Empty until CheckUserDatabase runs, which sets it whether or not the file exists.
    /// </summary>
    private string _DatabaseFilePath = "";
    /// <summary>
    /// Empty until CheckUserDatabase finds the database file, so the query and save methods rely on
    /// that call having succeeded first on this instance.
    /// </summary>
    private string _ConnectionString = "";

    #region constructor

    /// <summary>
    /// Without a user ID only the shared Users root folder is guaranteed to exist afterwards.
    /// </summary>
    public ScribeLocalDBHandler()
    {
        InitializedUserDirectory();
    }
    /// <summary>
    /// A positive ID makes InitializedUserDirectory create the user folder with its Sketches and
    /// Profiles subfolders.
    /// </summary>
    public ScribeLocalDBHandler(int UserID)
    {
        _UserID = UserID;
        InitializedUserDirectory();
    }

    #endregion

    #region public property
    public int CurrentUserID
    {
        get { return _UserID; }
    }

    /// <summary>
    /// Holds the path of Scribe.db computed by the last CheckUserDatabase call, even when that file
    /// was not found.
    /// </summary>
    public string UsersDatabasePath
    {
        get { return _DatabaseFilePath; }
    }

    public string UserDataPath
    {
        get { return UsersDataPath; }
    }

    /// <summary>
    /// For user 7 this is the persistent data path followed by "/Users/7"; the other per-user paths
    /// extend it.
    /// </summary>
    public string UserFilesPath
    {
        get { return UsersDataPath + "/" + _UserID; }
    }

    public string UserSketchesPath
    {
        get { return UsersDataPath + "/" + _UserID + "/Sketches"; }
    }

    public string UserProfilesPath
    {
        get { return UsersDataPath + "/" + _UserID + "/Profiles"; }
    }

    /// <summary>
    /// Per-user copy of the sketch preference file; HandleSketchPreferenceSnycing copies the
    /// root-level file here.
    /// </summary>
    public string UserSketchPreferenceFilePath
    {
        get { return UsersDataPath + "/" + _UserID + "/SketchPreference.json"; }
    }

    #endregion

    #region public functions
    /// <summary>
    /// Can be called repeatedly: each folder is created only when missing, the root first, so
    /// existing folders and their contents are left alone.
    /// </summary>
    public void InitializedUserDirectory()
    {
        if (!Directory.Exists(UsersDataPath))
        {
            Directory.CreateDirectory(UsersDataPath);
        }

        // User ID 0 or a negative ID gets no per-user folders, only the root.
        if (_UserID > 0)
        {
            if (!Directory.Exists(UserFilesPath))
            {
                Directory.CreateDirectory(UserFilesPath);
            }
            if (!Directory.Exists(UserSketchesPath))
            {
                Directory.CreateDirectory(UserSketchesPath);
            }
            if (!Directory.Exists(UserProfilesPath))
            {
                Directory.CreateDirectory(UserProfilesPath);
            }
        }
    }

    /// <summary>
    /// Looks the name up in sqlite_master with a bound parameter; no type filter is applied, so any
    /// schema object with that name (index, view or trigger as well as table) counts as existing.
    /// </summary>
    public bool IsTableExist(string tableName)
    {
        bool result = false;
        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            IDbCommand dbcmd = dbconn.CreateCommand();
            string sqlQuery = "SELECT name FROM sqlite_master WHERE name = @name";
            dbcmd.CommandText = sqlQuery;
            IDbDataParameter nameParameter = dbcmd.CreateParameter();
            nameParameter.ParameterName = "@name";
            // A null name is bound as an empty string so the parameter always carries a value.
            nameParameter.Value = (object)tableName ?? "";
            dbcmd.Parameters.Add(nameParameter);
            IDataReader reader = dbcmd.ExecuteReader();
            // One returned row is enough to answer yes; the reader is not read further.
            if (reader.Read())
            {
                result = true;
            }


            reader.Close();
            dbcmd.Dispose();
            dbconn.Close();
        }
        return result;
    }

    /// <summary>
    /// Probes for the column by selecting it from the Sketch table, whatever the table name in the
    /// database; the name is placed into the SQL text as is.
    /// </summary>
    public bool IsColumnExist(string columnName)
    {
        bool result = false;
        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            // If the column or table is missing the command fails, the exception is swallowed and
            // the method returns false; only a command that runs without error reaches the line
            // that sets true.
            try
            {
                IDbCommand dbcmd = dbconn.CreateCommand();
                string sqlQuery = "SELECT " + columnName + " FROM Sketch";
                dbcmd.CommandText = sqlQuery;
                IDataReader reader = dbcmd.ExecuteReader();
                reader.Read();

                result = true;
                reader.Close();
                dbcmd.Dispose();
            }
            catch (Exception)
            {

            }
            dbconn.Close();
        }
        return result;
    }

    /// <summary>
    /// Adds an INTEGER column that is NOT NULL with DEFAULT 1, so every existing row is filled with
    /// 1; SQLite only accepts a NOT NULL column added to a table that already has rows when it has
    /// such a non-null default.
    /// </summary>
    public void CreateColumn(string tableName, string columnName)
    {
        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            try
            {
                IDbCommand dbcmd = dbconn.CreateCommand();
                string sqlQuery = "ALTER TABLE " + tableName + " ADD " + columnName + " INTEGER NOT NULL DEFAULT 1";
                dbcmd.CommandText = sqlQuery;
                IDataReader reader = dbcmd.ExecuteReader();
                reader.Close();
                dbcmd.Dispose();

            }
            catch (Exception)
            {
                Debug.LogError("Failed to create Database Column");
            }
            dbconn.Close();
        }
    }

    /// <summary>
    /// Must run before the query and save methods. For user 7 the path becomes
    /// ".../Users/7/Scribe.db" and, if that file exists, the connection string becomes "URI=file:"
    /// followed by that path; if not, the connection string keeps its earlier value.
    /// </summary>
    public bool CheckUserDatabase()
    {

        _DatabaseFilePath = UsersDataPath + "/" + _UserID + "/Scribe.db";

        bool IsDatabaseExist = File.Exists(_DatabaseFilePath);
        if (IsDatabaseExist)
        {
            _ConnectionString = "URI=file:" + _DatabaseFilePath;
        }
        return IsDatabaseExist;
    }

    /// <summary>
    /// Scans every user folder under the root, not only the current user's, and returns true at the
    /// first one holding either a Scribe.db file or a Sketches folder.
    /// </summary>
    public bool HasUserDataPath()
    {
        bool result = false;
        // Relies on the Users root existing, which both constructors ensure.
        string[] userDirectories = Directory.GetDirectories(UsersDataPath);
        foreach (string userDirectory in userDirectories)
        {
            string scribeDatabaseFilePath = userDirectory + "/Scribe.db";
            string userSketchesPath = userDirectory + "/Sketches";

            if (File.Exists(scribeDatabaseFilePath) || Directory.Exists(userSketchesPath))
            {
                result = true;
                break;
            }
        }

        return result;

    }

    /// <summary>
    /// Clears the database file and Sketches folder of every user folder found, not just the
    /// current user's; the user folders themselves, their Profiles folders and any other files
    /// stay.
    /// </summary>
    public void DeleteUserDirectory()
    {
        // When no folder holds either item there is nothing to delete, so the second scan is
        // skipped.
        if (HasUserDataPath())
        {
            string[] userDirectories = Directory.GetDirectories(UsersDataPath);
            foreach (string userDirectory in userDirectories)
            {
                string scribeDatabaseFilePath = userDirectory + "/Scribe.db";
                string userSketchesPath = userDirectory + "/Sketches";

                if (File.Exists(scribeDatabaseFilePath))
                {
                    File.Delete(scribeDatabaseFilePath);
                }
                if (Directory.Exists(userSketchesPath))
                {
                    // The recursive flag removes the Sketches folder together with all files and
                    // subfolders inside it.
                    Directory.Delete(userSketchesPath, true);
                }
            }
        }
    }

    #endregion

    #region Database - select queries
    /// <summary>
    /// Returns the highest ID in the table, or 0 when the table is empty, and callers add 1 to get
    /// the next ID. For IDs 3, 5 and 9 it returns 9, so the next row gets 10. It opens its own
    /// connection, so when called from inside a save method a second connection to the same file is
    /// open at the same time.
    /// </summary>
    public int GetLatestID(string TableName)
    {

        int result = 0;

        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            IDbCommand dbcmd = dbconn.CreateCommand();
            IDataReader reader;
            // The table name is inserted into the SQL text, so it must be a real table name.
            string sqlQuery = "SELECT ID FROM " + TableName + " ORDER BY ID DESC LIMIT 1 ";
            dbcmd.CommandText = sqlQuery;

            reader = dbcmd.ExecuteReader();
            if (reader.Read())
            {
                result = reader.GetInt32(0);
            }

            reader.Close();
            dbcmd.Dispose();

            dbconn.Close();
        }

        return result;

    }

    /// <summary>
    /// Returns the first row whose FileName matches, or null when none does; the object created
    /// first is always replaced. Rows are turned into ScribeProfile objects by
    /// ScribeDataHelper.PopulateList.
    /// </summary>
    public ScribeProfile GetUserProfileByFilename(string profileFileName)
    {
        ScribeProfile UserProfile = new ScribeProfile();

        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            string sqlQuery = "SELECT * FROM UserProfile WHERE FileName = @fileName";
            IDbCommand dbcmd = dbconn.CreateCommand();
            dbcmd.CommandText = sqlQuery;
            IDbDataParameter fileNameParameter = dbcmd.CreateParameter();
            fileNameParameter.ParameterName = "@fileName";
            // A null file name is bound as an empty string rather than as a null parameter.
            fileNameParameter.Value = (object)profileFileName ?? "";
            dbcmd.Parameters.Add(fileNameParameter);
            IDataReader reader = dbcmd.ExecuteReader();

            List<ScribeProfile> userProfiles = ScribeDataHelper.PopulateList<ScribeProfile>(reader);
            if (userProfiles.Count > 0)
            {
                UserProfile = userProfiles[0];
            }
            else
            {
                UserProfile = null;
            }

            reader.Close();
            dbcmd.Dispose();

            dbconn.Close();
        }

        return UserProfile;


    }

    /// <summary>
    /// Same lookup keyed on ID; the integer is written straight into the SQL text and returns null
    /// when no row has that ID.
    /// </summary>
    public ScribeProfile GetUserProfileByID(int profileID)
    {
        ScribeProfile UserProfile = new ScribeProfile();

        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            string sqlQuery = "SELECT * FROM UserProfile WHERE ID = " + profileID;
            IDbCommand dbcmd = dbconn.CreateCommand();
            dbcmd.CommandText = sqlQuery;
            IDataReader reader = dbcmd.ExecuteReader();

            List<ScribeProfile> userProfiles = ScribeDataHelper.PopulateList<ScribeProfile>(reader);
            if (userProfiles.Count > 0)
            {
                UserProfile = userProfiles[0];
            }
            else
            {
                UserProfile = null;
            }

            reader.Close();
            dbcmd.Dispose();

            dbconn.Close();
        }

        return UserProfile;


    }

    /// <summary>
    /// Lists sketches that are not soft-deleted, newest first. ModifiedDate is stored as text, so
    /// the order is text order, which matches time order for values in the fixed-width format
    /// written by SaveUserSketch.
    /// </summary>
    public List<ScribeSketch> GetUserSketches()
    {

        List<ScribeSketch> sketches = new List<ScribeSketch>();

        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            IDbCommand dbcmd = dbconn.CreateCommand();
            string sqlQuery = "SELECT * FROM Sketch WHERE NOT IsDeleted ORDER BY ModifiedDate desc";
            dbcmd.CommandText = sqlQuery;
            IDataReader reader = dbcmd.ExecuteReader();
            sketches = ScribeDataHelper.PopulateList<ScribeSketch>(reader);

            reader.Close();
            dbcmd.Dispose();
            dbconn.Close();
        }

        return sketches;

    }

    /// <summary>
    /// Keeps the same newest-first order and the same exclusion of deleted rows as GetUserSketches.
    /// </summary>
    public List<string> GetUserSketchFilenames()
    {
        return GetUserSketches().Select(row => row.FileName).ToList();
    }

    /// <summary>
    /// Returns the first row with this file name, or null; the save methods use this result to
    /// decide between updating and inserting.
    /// </summary>
    public ScribeSketch GetUserSketchByFilename(string SketchFilename)
    {
        ScribeSketch UserSketch = new ScribeSketch();

        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            string sqlQuery = "SELECT * FROM Sketch WHERE FileName = @fileName";
            IDbCommand dbcmd = dbconn.CreateCommand();
            dbcmd.CommandText = sqlQuery;
            IDbDataParameter fileNameParameter = dbcmd.CreateParameter();
            fileNameParameter.ParameterName = "@fileName";
            fileNameParameter.Value = (object)SketchFilename ?? "";
            dbcmd.Parameters.Add(fileNameParameter);
            IDataReader reader = dbcmd.ExecuteReader();

            List<ScribeSketch> UserSketches = ScribeDataHelper.PopulateList<ScribeSketch>(reader);
            if (UserSketches.Count > 0)
            {
                UserSketch = UserSketches[0];
            }
            else
            {
                UserSketch = null;
            }

            reader.Close();
            dbcmd.Dispose();

            dbconn.Close();
        }

        return UserSketch;


    }

    /// <summary>
    /// Used by the save methods to re-read a row after writing it, so the caller gets the values as
    /// stored.
    /// </summary>
    public ScribeSketch GetUserSketchByID(int SketchID)
    {
        ScribeSketch UserSketch = new ScribeSketch();

        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            string sqlQuery = "SELECT * FROM Sketch WHERE ID = " + SketchID;
            IDbCommand dbcmd = dbconn.CreateCommand();
            dbcmd.CommandText = sqlQuery;
            IDataReader reader = dbcmd.ExecuteReader();

            List<ScribeSketch> UserSketches = ScribeDataHelper.PopulateList<ScribeSketch>(reader);
            if (UserSketches.Count > 0)
            {
                UserSketch = UserSketches[0];
            }
            else
            {
                UserSketch = null;
            }

            reader.Close();
            dbcmd.Dispose();

            dbconn.Close();
        }

        return UserSketch;


    }

    /// <summary>
    /// Selects sketches created on this device (IsFromServer = 0) that are still active; these are
    /// rows the server does not have yet.
    /// </summary>
    public List<ScribeSketch> GetUserNewSketches()
    {
        List<ScribeSketch> sketches = new List<ScribeSketch>();


        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            IDbCommand dbcmd = dbconn.CreateCommand();
            string sqlQuery = "SELECT * FROM Sketch WHERE IsFromServer = 0 AND IsActive = 1 ORDER BY ModifiedDate DESC";
            dbcmd.CommandText = sqlQuery;
            IDataReader reader = dbcmd.ExecuteReader();
            sketches = ScribeDataHelper.PopulateList<ScribeSketch>(reader);
            reader.Close();
            dbcmd.Dispose();

            dbconn.Close();
        }

        return sketches;

    }

    /// <summary>
    /// Selects server-origin sketches that were edited locally and are still active.
    /// </summary>
    public List<ScribeSketch> GetUserModifiedSketches()
    {
        List<ScribeSketch> sketches = new List<ScribeSketch>();

        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            IDbCommand dbcmd = dbconn.CreateCommand();
            string sqlQuery = "SELECT * FROM Sketch WHERE IsFromServer = 1 AND IsModified = 1 AND IsActive = 1 " +
                " ORDER BY ModifiedDate DESC";
            dbcmd.CommandText = sqlQuery;
            IDataReader reader = dbcmd.ExecuteReader();
            sketches = ScribeDataHelper.PopulateList<ScribeSketch>(reader);
            reader.Close();
            dbcmd.Dispose();

            dbconn.Close();
        }

        return sketches;

    }

    /// <summary>
    /// Selects server-origin sketches that were deactivated or soft-deleted locally; unlike
    /// GetUserSketches, deleted rows are included here.
    /// </summary>
    public List<ScribeSketch> GetUserRemovedSketches()
    {
        List<ScribeSketch> sketches = new List<ScribeSketch>();

        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            IDbCommand dbcmd = dbconn.CreateCommand();
            string sqlQuery = "SELECT * FROM Sketch WHERE IsFromServer = 1 " +
                " AND (IsActive = 0 OR IsDeleted = 1) " +
                " ORDER BY ModifiedDate DESC";
            dbcmd.CommandText = sqlQuery;
            IDataReader reader = dbcmd.ExecuteReader();
            sketches = ScribeDataHelper.PopulateList<ScribeSketch>(reader);
            reader.Close();
            dbcmd.Dispose();

            dbconn.Close();
        }

        return sketches;

    }
    #endregion

    #region Database - insert / update , import queries
    /// <summary>
    /// Records a local save of a sketch file. An existing row gets this device's identifier as
    /// ReferenceID, the current user as modifier, the current UTC time, and IsModified and
    /// IsDownloaded set to true. A missing row is inserted as a new local, active, undeleted
    /// sketch. The result is the re-read row, or null when nothing was written.
    /// </summary>
    public ScribeSketch SaveUserSketch(string SketchFilename)
    {

        ScribeSketch userSketch = new ScribeSketch();
        ScribePortalUser portalUser = new ScribePortalUser();
        ScribeUserDBHandler userDBHandler = new ScribeUserDBHandler();
        userDBHandler.CheckSettingsDatabase();

        int affectedRowCount = 0;
        int sketchID = 0;

        // This lookup uses its own connection and decides the update or insert branch below.
        userSketch = GetUserSketchByFilename(SketchFilename);
        userDBHandler.GetPortalUserByID(CurrentUserID);

        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            var userSketchData = new Dictionary<string, object>();
            if (userSketch != null)
            {
                userSketchData.Add("ReferenceID", SystemInfo.deviceUniqueIdentifier);
                userSketchData.Add("ModifiedBy", CurrentUserID);
                // Writes fixed-width UTC text with seconds followed by a literal ".000", so the
                // millisecond part is always zero and text ordering of these values follows time.
                userSketchData.Add("ModifiedDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.000"));
                userSketchData.Add("IsModified", true);
                userSketchData.Add("IsDownloaded", true);

                IDbCommand dbcmd;
                // The update is keyed on FileName, so every row with that name is changed.
                dbcmd = ScribeDataHelper.UpdateReferenceCommand(dbconn.CreateCommand(), "Sketch", userSketchData, "FileName", SketchFilename);
                affectedRowCount = dbcmd.ExecuteNonQuery();
                dbcmd.Dispose();

            }
            else
            {
                userSketch = new ScribeSketch();
                // The new ID is the current maximum plus one, read through a separate connection.
                // If the insert fails, for example on a duplicate primary key, the catch below
                // sets the sketch to null and the row count stays 0.
                userSketch.ID = GetLatestID("Sketch") + 1;
                userSketchData.Add("ID", userSketch.ID);
                userSketchData.Add("PortalUserID", CurrentUserID);
                userSketchData.Add("ReferenceID", SystemInfo.deviceUniqueIdentifier);
                userSketchData.Add("FileName", SketchFilename);
                userSketchData.Add("CreatedBy", CurrentUserID);
                userSketchData.Add("ModifiedBy", CurrentUserID);
                userSketchData.Add("ModifiedDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.000"));
                userSketchData.Add("CreatedDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.000"));
                userSketchData.Add("IsDeleted", false);
                userSketchData.Add("IsFromServer", false);
                userSketchData.Add("IsModified", false);
                userSketchData.Add("IsActive", true);
                userSketchData.Add("IsDownloaded", true);

                IDbCommand dbcmd = dbconn.CreateCommand();
                dbcmd = ScribeDataHelper.CreateReferenceCommand(dbcmd, "Sketch", userSketchData);
                try
                {
                    affectedRowCount = dbcmd.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    userSketch = null;
                }
                dbcmd.Dispose();

            }

            dbconn.Close();

        }

        // An update that touched no rows or a failed insert both end here with null; only a
        // positive row count leads to re-reading by the ID set above.
        if (affectedRowCount > 0)
        {
            sketchID = userSketch.ID;
            userSketch = GetUserSketchByID(sketchID);
        }
        else {
            userSketch = null;
        }
        return userSketch;
    }

    /// <summary>
    /// Stores a sketch received from the server. An existing row takes the server's ModifiedDate,
    /// clears IsModified and is marked as server-origin, with IsDownloaded left unchanged. A new
    /// row takes the server's dates and starts with IsDownloaded false, which
    /// UpdateSketchIsDownloadedStatus can change later. A null argument throws on the first line.
    /// </summary>
    public ScribeSketch SaveUserSketchFromServer(ScribeSketch sketchSrc)
    {
        string SketchFilename = sketchSrc.FileName;

        ScribeSketch userSketch = new ScribeSketch();
        ScribePortalUser portalUser = new ScribePortalUser();
        ScribeUserDBHandler userDBHandler = new ScribeUserDBHandler();
        userDBHandler.CheckSettingsDatabase();

        int affectedRowCount = 0;
        int sketchID = 0;

        userSketch = GetUserSketchByFilename(SketchFilename);
        userDBHandler.GetPortalUserByID(CurrentUserID);

        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            var userSketchData = new Dictionary<string, object>();
            if (userSketch != null)
            {
                userSketchData.Add("ModifiedBy", CurrentUserID);
                // The server's ModifiedDate is stored as given, with no reformatting, unlike the
                // local save path.
                userSketchData.Add("ModifiedDate", sketchSrc.ModifiedDate);
                userSketchData.Add("IsModified", false);
                userSketchData.Add("IsFromServer", true);

                IDbCommand dbcmd;
                dbcmd = ScribeDataHelper.UpdateReferenceCommand(dbconn.CreateCommand(), "Sketch", userSketchData, "FileName", SketchFilename);
                affectedRowCount = dbcmd.ExecuteNonQuery();
                dbcmd.Dispose();

            }
            else
            {
                userSketch = new ScribeSketch();
                userSketch.ID = GetLatestID("Sketch") + 1;
                userSketchData.Add("ID", userSketch.ID);
                userSketchData.Add("PortalUserID", CurrentUserID);
                userSketchData.Add("FileName", SketchFilename);
                userSketchData.Add("CreatedBy", CurrentUserID);
                userSketchData.Add("ModifiedBy", CurrentUserID);
                userSketchData.Add("ModifiedDate", sketchSrc.ModifiedDate);
                userSketchData.Add("CreatedDate", sketchSrc.CreatedDate);
                userSketchData.Add("IsDeleted", false);
                userSketchData.Add("IsFromServer", true);
                userSketchData.Add("IsModified", false);
                userSketchData.Add("IsActive", true);
                userSketchData.Add("IsDownloaded", false);


                IDbCommand dbcmd = dbconn.CreateCommand();
                dbcmd = ScribeDataHelper.CreateReferenceCommand(dbcmd, "Sketch", userSketchData);
                try
                {
                    affectedRowCount = dbcmd.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    userSketch = null;
                }
                dbcmd.Dispose();

            }

            dbconn.Close();

        }

        if (affectedRowCount > 0)
        {
            sketchID = userSketch.ID;
            userSketch = GetUserSketchByID(sketchID);
        }
        else
        {
            userSketch = null;
        }
        return userSketch;
    }

    /// <summary>
    /// Marks an existing sketch as synced: server-origin, not modified and active, which takes it
    /// out of the lists returned by GetUserNewSketches and GetUserModifiedSketches. No row is
    /// inserted when the file name is unknown; the method then returns null.
    /// </summary>
    public ScribeSketch SaveUserSketchAfterServer(string SketchFilename)
    {

        ScribeSketch userSketch = new ScribeSketch();
        ScribePortalUser portalUser = new ScribePortalUser();
        ScribeUserDBHandler userDBHandler = new ScribeUserDBHandler();
        userDBHandler.CheckSettingsDatabase();

        int affectedRowCount = 0;
        int sketchID = 0;

        userSketch = GetUserSketchByFilename(SketchFilename);
        userDBHandler.GetPortalUserByID(CurrentUserID);

        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            var userSketchData = new Dictionary<string, object>();
            if (userSketch != null)
            {
                userSketchData.Add("IsFromServer", true);
                userSketchData.Add("IsModified", false);
                userSketchData.Add("IsActive", true);

                IDbCommand dbcmd;
                dbcmd = ScribeDataHelper.UpdateReferenceCommand(dbconn.CreateCommand(), "Sketch", userSketchData, "FileName", SketchFilename);
                affectedRowCount = dbcmd.ExecuteNonQuery();
                dbcmd.Dispose();

            }

            dbconn.Close();

        }

        // When no row existed, affectedRowCount is still 0, so the null sketch is never
        // dereferenced here.
        if (affectedRowCount > 0)
        {
            sketchID = userSketch.ID;
            userSketch = GetUserSketchByID(sketchID);
        }
        else
        {
            userSketch = null;
        }
        return userSketch;
    }

    /// <summary>
    /// Sets IsDownloaded on every row carrying this file name; the method returns nothing and does
    /// not report how many rows changed.
    /// </summary>
    public void UpdateSketchIsDownloadedStatus(string sketchFilename, bool isDownloaded)
    {
        ScribeSketch userSketch = new ScribeSketch();
        ScribeUserDBHandler userDBHandler = new ScribeUserDBHandler();
        userDBHandler.CheckSettingsDatabase();

        userSketch = GetUserSketchByFilename(sketchFilename);

        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            var userSketchData = new Dictionary<string, object>();
            if (userSketch != null)
            {
                userSketchData.Add("IsDownloaded", isDownloaded);

                IDbCommand dbcmd;
                dbcmd = ScribeDataHelper.UpdateReferenceCommand(dbconn.CreateCommand(), "Sketch", userSketchData, "FileName", sketchFilename);
                dbcmd.ExecuteNonQuery();
                dbcmd.Dispose();

            }
            else
            {
                userSketch = new ScribeSketch();
                userSketchData.Add("IsDownloaded", isDownloaded);
                ScribeDataHelper.CreateReferenceCommand(dbconn.CreateCommand(), "Sketch", userSketchData).Dispose();
            }

            dbconn.Close();

        }
    }

    /// <summary>
    /// Builds a fresh database: the Sketch table first, then UserProfile, each filled from the
    /// given list. Both steps open Scribe.db in the user folder, which SQLite creates on first
    /// open. Neither sets the connection string, so CheckUserDatabase has to run afterwards before
    /// the query methods can reach the file.
    /// </summary>
    public void PrepareUserDatabase(List<ScribeSketch> sketches, List<ScribeProfile> userProfiles)
    {
        CreateUserSketchesTable(sketches);
        CreateUserProfilesTable(userProfiles);
    }

    /// <summary>
    /// The user folder must already exist, which the constructor ensures for a positive user ID.
    /// CREATE TABLE has no IF NOT EXISTS, so an existing Sketch table makes it throw; that
    /// exception is not caught, and the profile table is then not created either.
    /// </summary>
    private void CreateUserSketchesTable(List<ScribeSketch> sketches)
    {

        using (SqliteConnection dbconnection = new SqliteConnection("URI=file:" + UserFilesPath + "/Scribe.db"))
        {
            dbconnection.Open();
            using (SqliteCommand dbcmd = new SqliteCommand(dbconnection))
            {
                // Dates are stored as VARCHAR text and flags as INTEGER columns holding 0 or 1.
                dbcmd.CommandText = "CREATE TABLE Sketch (ID INTEGER PRIMARY KEY NOT NULL, PortalUserID INTEGER NULL, ReferenceID VARCHAR(255) NULL, FileName VARCHAR(255) NOT NULL, URL VARCHAR(255) NULL, CreatedBy VARCHAR(50) NOT NULL, CreatedDate VARCHAR(50) NOT NULL, ModifiedBy VARCHAR(50) NOT NULL, ModifiedDate VARCHAR(50) NOT NULL, IsDeleted INTEGER NOT NULL, LastSyncDate VARCHAR(50) NULL,IsFromServer INTEGER NOT NULL, IsModified INTEGER NOT NULL, IsActive INTEGER NOT NULL,IsDownloaded INTEGER NOT NULL);";
                dbcmd.ExecuteNonQuery();
            }

            foreach (ScribeSketch sketch in sketches)
            {
                var userSketchData = new Dictionary<string, object>();
                userSketchData.Add("ID", sketch.ID);
                userSketchData.Add("PortalUserID", sketch.PortalUserID);
                userSketchData.Add("ReferenceID", sketch.ReferenceID);
                userSketchData.Add("FileName", sketch.FileName);
                userSketchData.Add("URL", sketch.URL);
                userSketchData.Add("CreatedBy", sketch.CreatedBy);
                userSketchData.Add("ModifiedBy", sketch.ModifiedBy);
                userSketchData.Add("ModifiedDate", sketch.ModifiedDate);
                userSketchData.Add("CreatedDate", sketch.CreatedDate);
                // Imported rows are marked server-origin, active, downloaded, not modified and not
                // deleted, whatever flags the source objects carry.
                userSketchData.Add("IsDeleted", false);
                userSketchData.Add("LastSyncDate", null);
                userSketchData.Add("IsFromServer", true);
                userSketchData.Add("IsModified", false);
                userSketchData.Add("IsActive", true);
                userSketchData.Add("IsDownloaded", true);

                IDbCommand dbcmd = dbconnection.CreateCommand();
                dbcmd = ScribeDataHelper.CreateReferenceCommand(dbcmd, "Sketch", userSketchData);
                // An insert that fails for one row, such as a duplicate ID, is swallowed so the
                // remaining rows are still written.
                try
                {
                    dbcmd.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    ScribeSketch NewSketch = new ScribeSketch();
                }
                dbcmd.Dispose();
            }

            dbconnection.Close();
        }


    }

    /// <summary>
    /// Same pattern as the sketch table: it throws if UserProfile already exists, and row insert
    /// failures are skipped one by one.
    /// </summary>
    public void CreateUserProfilesTable(List<ScribeProfile> userProfiles)
    {
        using (SqliteConnection dbconnection = new SqliteConnection("URI=file:" + UserFilesPath + "/Scribe.db"))
        {
            dbconnection.Open();
            using (SqliteCommand dbcmd = new SqliteCommand(dbconnection))
            {
                dbcmd.CommandText = "CREATE TABLE UserProfile (ID INTEGER PRIMARY KEY NOT NULL, PortalUserID INTEGER NULL, FileName VARCHAR(255) NOT NULL, ExpandOptions VARCHAR(255) NULL, CreatedBy VARCHAR(50) NOT NULL, CreatedDate VARCHAR(50) NOT NULL, ModifiedBy VARCHAR(50) NOT NULL, ModifiedDate VARCHAR(50) NOT NULL, IsDeleted INTEGER NOT NULL, LastSyncDate VARCHAR(50) NULL);";
                dbcmd.ExecuteNonQuery();
            }

            foreach (ScribeProfile userProfile in userProfiles)
            {
                var userProfileData = new Dictionary<string, object>();
                userProfileData.Add("ID", userProfile.ID);
                userProfileData.Add("PortalUserID", userProfile.PortalUserID);
                // The profile's Name goes into the FileName column; GetUserProfileByFilename and
                // SaveUserProfileFromServer look profiles up by that same value.
                userProfileData.Add("FileName", userProfile.Name);
                userProfileData.Add("ExpandOptions", userProfile.ExpandOptions);
                userProfileData.Add("CreatedBy", userProfile.CreatedBy);
                userProfileData.Add("ModifiedBy", userProfile.ModifiedBy);
                userProfileData.Add("ModifiedDate", userProfile.ModifiedDate);
                userProfileData.Add("CreatedDate", userProfile.CreatedDate);
                userProfileData.Add("IsDeleted", false);
                userProfileData.Add("LastSyncDate", null);

                IDbCommand dbcmd = dbconnection.CreateCommand();
                dbcmd = ScribeDataHelper.CreateReferenceCommand(dbcmd, "UserProfile", userProfileData);
                try
                {
                    dbcmd.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    ScribeProfile NewProfileData = new ScribeProfile();
                }
                dbcmd.Dispose();
            }

            dbconnection.Close();
        }
    }

    /// <summary>
    /// Stores a profile received from the server, matched by its Name as the file name. An existing
    /// row gets only ModifiedBy and ModifiedDate changed, so a newer ExpandOptions from the server
    /// is not written. A new row gets ID = highest plus one and the server's dates. The result is
    /// the re-read row, or null.
    /// </summary>
    public ScribeProfile SaveUserProfileFromServer(ScribeProfile profilesSource)
    {
        string profileFilename = profilesSource.Name;
        ScribeProfile userProfile = new ScribeProfile();
        ScribePortalUser portalUser = new ScribePortalUser();
        ScribeUserDBHandler userDBHandler = new ScribeUserDBHandler();
        userDBHandler.CheckSettingsDatabase();

        int affectedRowCount = 0;
        int sketchID = 0;

        userProfile = GetUserProfileByFilename(profileFilename);
        userDBHandler.GetPortalUserByID(CurrentUserID);

        using (IDbConnection dbconn = new SqliteConnection(_ConnectionString))
        {
            dbconn.Open();

            var userSketchData = new Dictionary<string, object>();
            if (userProfile != null)
            {
                userSketchData.Add("ModifiedBy", CurrentUserID);
                userSketchData.Add("ModifiedDate", profilesSource.ModifiedDate);

                IDbCommand dbcmd;
                dbcmd = ScribeDataHelper.UpdateReferenceCommand(dbconn.CreateCommand(), "UserProfile", userSketchData, "FileName", profileFilename);
                affectedRowCount = dbcmd.ExecuteNonQuery();
                dbcmd.Dispose();

            }
            else
            {
                userProfile = new ScribeProfile();
                userProfile.ID = GetLatestID("UserProfile") + 1;
                userSketchData.Add("ID", userProfile.ID);
                userSketchData.Add("PortalUserID", CurrentUserID);
                userSketchData.Add("FileName", profileFilename);
                userSketchData.Add("ExpandOptions", profilesSource.ExpandOptions);
                userSketchData.Add("CreatedBy", CurrentUserID);
                userSketchData.Add("ModifiedBy", CurrentUserID);
                userSketchData.Add("ModifiedDate", profilesSource.ModifiedDate);
                userSketchData.Add("CreatedDate", profilesSource.CreatedDate);
                userSketchData.Add("IsDeleted", false);

                IDbCommand dbcmd = dbconn.CreateCommand();
                dbcmd = ScribeDataHelper.CreateReferenceCommand(dbcmd, "UserProfile", userSketchData);
                try
                {
                    affectedRowCount = dbcmd.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    userProfile = null;
                }
                dbcmd.Dispose();

            }

            dbconn.Close();

        }

        // Either branch can leave the row count at 0 (no row updated or a failed insert), which
        // yields null.
        if (affectedRowCount > 0)
        {
            sketchID = userProfile.ID;
            userProfile = GetUserProfileByID(sketchID);
        }
        else
        {
            userProfile = null;
        }
        return userProfile;
    }

    /// <summary>
    /// Moves the shared SketchPreference.json from the Users root into the current user's folder
    /// when syncing is enabled, overwriting any copy already there. For user 7,
    /// ".../Users/SketchPreference.json" is copied to ".../Users/7/SketchPreference.json". The root
    /// file is then deleted whether or not it was copied, so with syncing off it is discarded.
    /// </summary>
    public void HandleSketchPreferenceSnycing()
    {
        UserPreference userPreference = new UserPreference(false);
        // The enableSyncing value is read from preference data that GetDataFromJSONFile loads from
        // the Users root.
        userPreference.GetDataFromJSONFile(UserDataPath);
        bool isSyncing = userPreference.enableSyncing;
        string SketchPreferencesJSONPath = UserDataPath + "/SketchPreference.json";

        if (isSyncing && File.Exists(SketchPreferencesJSONPath))
        {
            File.Copy(SketchPreferencesJSONPath, UserSketchPreferenceFilePath, true);
        }

        // The delete runs after the copy, so a file that was copied is removed only once the
        // user's copy exists.
        if (File.Exists(SketchPreferencesJSONPath))
        {
            File.Delete(SketchPreferencesJSONPath);
        }
    }


    #endregion


}
