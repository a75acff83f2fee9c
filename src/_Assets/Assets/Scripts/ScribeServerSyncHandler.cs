/*
 * Syncs one user's sketches and profiles between the device and a web API using WebClient, storing
 * files under per-user folders and recording state through ScribeLocalDBHandler. AuthorizeAsync
 * posts the credentials, then calls UserProfileBuildAsync to fetch both lists and download every
 * file whenever CheckUserProfile finds a folder missing or empty. UserSynchronize uploads new
 * sketches, then modified ones, then downloads sketches changed since the user's LastSyncDate, and
 * moves that date forward only when no step reports " - ERROR:". Server lists arrive as bare JSON
 * arrays and are wrapped before parsing, and file downloads pass through IsInsideFolder. The
 * _onlineSketches list is the only state kept between calls.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Net;
using System.IO;
using System.Linq;
using static System.Net.WebRequestMethods;
using System.Threading.Tasks;


public class ScribeServerSyncHandler
{
    /// <summary>
    /// Base address; every endpoint below is appended to it.
    /// </summary>
    private string API_URL = ServiceUrls.Resolve("https://scribe.example/API");

    /// <summary>
    /// Replaced only by GetUserOnlineModifiedSketches and read through the onlineSketches property.
    /// </summary>
    List<ScribeSketch> _onlineSketches = new List<ScribeSketch>();

    public ScribeServerSyncHandler()
    {

    }

    /// <summary>
    /// Returns false at the first failing check: user files folder missing, sketches folder missing
    /// or empty, profiles folder missing or empty. It returns true only when all of these exist and
    /// both file folders hold at least one file.
    /// </summary>
    public bool CheckUserProfile(int UserID)
    {
        bool ret = true;
        ScribeLocalDBHandler sdbHandler = new ScribeLocalDBHandler(UserID);

        if (!Directory.Exists(sdbHandler.UserFilesPath))
        {
            ret = false;
        }
        else if (!Directory.Exists(sdbHandler.UserSketchesPath))
        {
            ret = false;
        }
        else if (Directory.GetFiles(sdbHandler.UserSketchesPath).Length==0)
        {
            ret = false;
        }
        else if (!Directory.Exists(sdbHandler.UserProfilesPath))
        {
            ret = false;
        }
        else if (Directory.GetFiles(sdbHandler.UserProfilesPath).Length == 0)
        {
            ret = false;
        }

        return ret;
    }

    /// <summary>
    /// The server's array is wrapped as {"Items":[...]} so ScribeJsonHelper.FromJson can read it.
    /// An empty body or empty array gives an empty list. Network errors are not caught here and
    /// reach the caller.
    /// </summary>
    public async Task<List<ScribeProfile>> GetUserOnlineProfilesAsync(int UserID)
    {
        List<ScribeProfile> resp = new List<ScribeProfile>();

        WebClient wc = new WebClient();
        wc.Headers[HttpRequestHeader.ContentType] = "application/json";


        var sresp = await wc.DownloadStringTaskAsync(API_URL + "/v1/Users/Profiles" + "?PortalUserID=" + UserID);

        if (sresp.Length > 0)
        {
            var pResult = ScribeJsonHelper.FromJson<ScribeProfile>("{\"Items\":"+sresp+"}");

            if (pResult.Length > 0)
            {
                resp = pResult.ToList();
            }


        }

        return resp;
    }

    /// <summary>
    /// LastSyncDate goes into the query string exactly as passed, with no URL encoding, together
    /// with this device's unique identifier.
    /// </summary>
    public async Task<List<ScribeProfile>> GetUserOnlineModifiedProfilesAsync(int UserID, string LastSyncDate)
    {
        List<ScribeProfile> resp = new List<ScribeProfile>();

        WebClient wc = new WebClient();
        wc.Headers[HttpRequestHeader.ContentType] = "application/json";


        var sresp = await wc.DownloadStringTaskAsync(API_URL + "/v1/Users/ModifiedProfiles" + "?UserID=" + UserID+"&LastSyncDate="+LastSyncDate + "&DeviceID=" + SystemInfo.deviceUniqueIdentifier);

        if (sresp.Length > 0)
        {
            var pResult = ScribeJsonHelper.FromJson<ScribeProfile>("{\"Items\":" + sresp + "}");

            if (pResult.Length > 0)
            {
                resp = pResult.ToList();
            }


        }

        return resp;
    }

    /// <summary>
    /// Saves to the profiles folder as "&lt;Filename&gt;.json". Every exception, including a
    /// rejected path, becomes the result "error", so callers only see "done" or "error".
    /// </summary>
    public async Task<string> DownloadProfileFileAsync(int UserID, string Filename)
    {

        string resp = "downloading";

        string profile_url = API_URL + "/Users/{0}/SketchPreference.json?Profile={1}";
        try
        {
            ScribeLocalDBHandler sdbHandler = new ScribeLocalDBHandler(UserID);
            WebClient wc1 = new WebClient();

            string localPath = sdbHandler.UserProfilesPath + "/" + Filename + ".json";
            // Names such as "../x" that resolve outside the profiles folder are rejected before
            // any request is made.
            if (!IsInsideFolder(sdbHandler.UserProfilesPath, localPath))
            {
                throw new IOException("Invalid profile name: " + Filename);
            }

            await wc1.DownloadFileTaskAsync(string.Format("{0}", string.Format(profile_url, UserID, Filename)), localPath);

            resp = "done";


        }
        catch (System.Exception)
        {
            resp = "error";
        }

        return resp;

    }

    /// <summary>
    /// Full sketch list for the user, parsed with the same {"Items":...} wrapping as the profile
    /// list.
    /// </summary>
    public async Task<List<ScribeSketch>> GetUserOnlineSketchesAsync(int UserID)
    {
        List<ScribeSketch> resp = new List<ScribeSketch>();

        WebClient wc = new WebClient();
        wc.Headers[HttpRequestHeader.ContentType] = "application/json";


        var sresp = await wc.DownloadStringTaskAsync(API_URL + "/v1/Users/Sketches" + "?UserID=" + UserID);

        if (sresp.Length > 0)
        {
            var pResult = ScribeJsonHelper.FromJson<ScribeSketch>("{\"Items\":" + sresp + "}");

            if (pResult.Length > 0)
            {
                resp = pResult.ToList();
            }


        }

        return resp;
    }

    public async Task<List<ScribeSketch>> GetUserOnlineModifiedSketchesAsync(int UserID, string LastSyncDate)
    {
        List<ScribeSketch> resp = new List<ScribeSketch>();

        WebClient wc = new WebClient();
        wc.Headers[HttpRequestHeader.ContentType] = "application/json";

       
        var sresp = await wc.DownloadStringTaskAsync(API_URL + "/v1/Users/ModifiedSketches" + "?UserID=" + UserID + "&LastSyncDate=" + LastSyncDate + "&DeviceID=" + SystemInfo.deviceUniqueIdentifier);

        if (sresp.Length > 0)
        {
            var pResult = ScribeJsonHelper.FromJson<ScribeSketch>("{\"Items\":" + sresp + "}");

            if (pResult.Length > 0)
            {
                resp = pResult.ToList();
            }


        }

        return resp;
    }

    /// <summary>
    /// Works like DownloadProfileFileAsync, but Filename is used as given with no extension added,
    /// and the exception is logged before returning "error".
    /// </summary>
    public async Task<string> DownloadSketchFileAsync(int UserID, string Filename)
    {

        string resp = "downloading";

        string sketch_url = API_URL + "/Users/{0}/Sketches/{1}";
        try
        {
            ScribeLocalDBHandler sdbHandler = new ScribeLocalDBHandler(UserID);
            WebClient wc1 = new WebClient();

            string localPath = sdbHandler.UserSketchesPath + "/" + Filename;
            if (!IsInsideFolder(sdbHandler.UserSketchesPath, localPath))
            {
                throw new IOException("Invalid sketch file name: " + Filename);
            }

            await wc1.DownloadFileTaskAsync(string.Format("{0}", string.Format(sketch_url, UserID, Filename)), localPath);

            resp = "done";


        }
        catch (System.Exception ex)
        {
            resp = "error";
            Debug.LogError("Error "+ ex);
        }

        return resp;

    }

    /// <summary>
    /// Always returns 0; a null user does nothing. Both lists are fetched first so
    /// PrepareUserDatabase can seed a new database with them. Files then download one at a time,
    /// and a file's "error" result is ignored, so one failure does not stop the rest.
    /// </summary>
    public async Task<int> UserProfileBuildAsync(ScribePortalUser User)
    {
        int resp = 0;

        if (User != null)
        {
            var onlineSketches = await GetUserOnlineSketchesAsync(User.ID);
            var onlineProfiles = await GetUserOnlineProfilesAsync(User.ID);

            ScribeLocalDBHandler sdbHandler = new ScribeLocalDBHandler(User.ID);

            if (!sdbHandler.CheckUserDatabase())
            {
               sdbHandler.PrepareUserDatabase(onlineSketches, onlineProfiles);
            }

            foreach (var s in onlineSketches)
            {
                // sometimes server has these kind of filenames with special character (=>)
                // so this below if condition will prevent those filenames from downloading and making further issues
                if (!s.FileName.HasSpecialCharacters())
                {
                    await DownloadSketchFileAsync(User.ID, s.FileName);
                }
            }


            foreach (var p in onlineProfiles)
            {
                

                // sometimes server has these kind of filenames with special character (=>)
                // so this below if condition will prevent those filenames from downloading and making further issues
                if (!p.Name.HasSpecialCharacters())
                {
                    await DownloadProfileFileAsync(User.ID, p.Name);
                }
            }
        }

        return resp;
    }

    /// <summary>
    /// Posts {"Username","Password"} as JSON to the login endpoint. A literal "null" reply means
    /// the login failed, and the method returns null. On success it builds the local profile if
    /// CheckUserProfile fails; otherwise it adds the IsDownloaded column to an existing Sketch
    /// table that lacks it.
    /// </summary>
    public async Task<ScribePortalUser> AuthorizeAsync(string _Username, string _Password)
    {
        ScribePortalUser resp = null;

        Dictionary<string, string> option = new Dictionary<string, string>
        {
            { "Username", _Username },
            { "Password", _Password }

        };

        string json_msg = MiniJSON.Json.Serialize(option);

        WebClient wc = new WebClient();
        wc.Headers[HttpRequestHeader.ContentType] = "application/json";


        var sresp = await wc.UploadStringTaskAsync(API_URL + "/v1/Users/Login", json_msg);

        if (sresp != "null")
        {
            resp = ScribeDataHelper.JSONToObject<ScribePortalUser>(sresp);
        }


        if (resp != null)
        {
            if (!CheckUserProfile(resp.ID))
            {
                // NotifyAsync is not awaited, so the profile build starts without waiting for it.
                ScribeSharedSpace.NotifyAsync("User Profile created.");
                await UserProfileBuildAsync(resp);
            }
            else
            {
                // this is done as we are adding IsDownloaded feature for sketch entires for existing users who have downloaded the app

                ScribeLocalDBHandler sdbHandler = new ScribeLocalDBHandler(resp.ID);

                if (sdbHandler.CheckUserDatabase())
                {
                    if (!sdbHandler.IsColumnExist("IsDownloaded"))
                    {
                        sdbHandler.CreateColumn("Sketch", "IsDownloaded");
                    }
                }
            }
        }





        return resp;
    }

    public async Task<string> UserSynchronizeProfile(ScribePortalUser User)
    {
        string resp = "DONE";


        // The sync result is only logged with Time.time; the method returns "DONE" whatever
        // happened.
        Debug.Log(await SyncDownModifiedProfiles(User.ID, User.LastSyncDate) + " time " + Time.time);




        return resp;
    }
    public async Task<string> UserSynchronize(ScribePortalUser User)
    {
        // The three steps run in sequence: uploads come before the download, so local changes
        // reach the server before server changes are pulled.
        string resp ="DONE";

        
        string upNew = await SyncUpNewSketches(User.ID);
        Debug.Log(upNew);
        string upMod = await SyncUpModifiedSketches(User.ID);
        Debug.Log(upMod);
        string downMod = await SyncDownModifiedSketches(User.ID, User.LastSyncDate);
        Debug.Log(downMod);

        // Steps put " - ERROR:" in their result when a WebException is caught, or for a failed
        // file in SyncDownModifiedSketches. Then LastSyncDate is left as it was, so the next run
        // asks for the same window again.
        if (upNew.Contains(" - ERROR:") || upMod.Contains(" - ERROR:") || downMod.Contains(" - ERROR:"))
        {
            resp = "ERROR";
        }
        else
        {
            // update the db to database with latest date
            ScribeUserDBHandler sdbHandler = new ScribeUserDBHandler();
            sdbHandler.CheckSettingsDatabase();
            sdbHandler.UpdatePortalUserLastSyncDate(User.ID);
            ScribeSharedSpace.NotifyAsync("User Sync successfully");
        }


        // Runs on both the success and the error path.
        PopupUtility.HideLoaderAfterLogin();

        return resp;
    }

    /// <summary>
    /// Always returns "done"; upload failures throw to the caller. The device's unique identifier
    /// is sent as ReferenceID, and the file is read from the user's sketches folder.
    /// </summary>
    public async Task<string> UploadSketchAsync(int UserID, string Filename)
    {
        string resp = "done";

        string sketch_url = API_URL + "/v1/Users/UserUploadSketch?PortalUserID={0}&FileName={1}&ReferenceID={2}";

        ScribeLocalDBHandler sdbHandler = new ScribeLocalDBHandler(UserID);

        await new WebClient().UploadFileTaskAsync(string.Format(sketch_url, UserID, Filename, SystemInfo.deviceUniqueIdentifier), sdbHandler.UserSketchesPath + "/" + Filename);

        return resp;


    }

    /// <summary>
    /// Each sketch is marked with SaveUserSketchAfterServer only after its own upload finishes. A
    /// WebException partway through leaves the remaining sketches unmarked for the next run. Only
    /// WebException is caught; other exceptions reach the caller. With no new sketches the starting
    /// message is returned unchanged.
    /// </summary>
    public async Task<string> SyncUpNewSketches(int UserID)
    {
        string resp = "Syncing up new sketches.";

        try
        {

           
                ScribeLocalDBHandler sdbHandler = new ScribeLocalDBHandler(UserID);

                sdbHandler.CheckUserDatabase();

                List<ScribeSketch> newSketches = sdbHandler.GetUserNewSketches();
                foreach (var sitm in newSketches)
                {
                   await UploadSketchAsync(UserID, sitm.FileName);

                   sdbHandler.SaveUserSketchAfterServer(sitm.FileName);

                }

                if (newSketches.Count > 0)
                {
                    resp = "SyncUpNewSketches - DONE";
                }
           
        

        }
        catch (WebException e)
        {
            Utils.LogError("SyncUpNewSketches - ERROR:" + e.Message);
            resp = "SyncUpNewSketches - ERROR:" + e.Message;
        }


        return resp;


    }

    /// <summary>
    /// Same flow as SyncUpNewSketches, but over the sketches the local database lists as modified.
    /// </summary>
    public async Task<string> SyncUpModifiedSketches(int UserID)
    {
        string resp ="Syncing up modified sketches";

        try
        {

        
            ScribeLocalDBHandler sdbHandler = new ScribeLocalDBHandler(UserID);

            sdbHandler.CheckUserDatabase();

            List<ScribeSketch> modSketches = sdbHandler.GetUserModifiedSketches();
            foreach (var sitm in modSketches)
            {
               await UploadSketchAsync(UserID, sitm.FileName);

               sdbHandler.SaveUserSketchAfterServer(sitm.FileName);

            }

            if (modSketches.Count > 0)
            {
                resp = "SyncUpModifiedSketches - DONE";
            }
         


        }
        catch (WebException e)
        {
            Utils.LogError("SyncUpModifiedSketches - ERROR:" + e.Message);
            resp = "SyncUpModifiedSketches - ERROR:" + e.Message;
        }

        return resp;


    }

    //download only those modified or new sketches that were modified after last sync date

    public async Task<string> SyncDownModifiedSketches(int UserID, string LastSyncDate)
    {
        // For each server sketch: save its row, then download the file only when the stored row
        // has IsDownloaded false. A failed download sets an error message, but the loop goes on,
        // and a later success does not clear that message.
        string resp = "Syncing down modified sketches.";

        try
        {
            var onlineSketches = await GetUserOnlineModifiedSketchesAsync(UserID, LastSyncDate);


          
                ScribeLocalDBHandler sdbHandler = new ScribeLocalDBHandler(UserID);
                sdbHandler.CheckUserDatabase();

                foreach (var s in onlineSketches)
                {
                    // any filename with special character will stop the sketch syncing process, causing operations to terminate and also making db sync down query to give an error
                    if (!s.FileName.HasSpecialCharacters())
                    {

                        sdbHandler.SaveUserSketchFromServer(s);

                        // do not download sketch which has been downloaded
                        var StateForSketch = sdbHandler.GetUserSketchByFilename(s.FileName);
                        // Starts true, so a sketch already downloaded, or one with no row after
                        // saving, is marked downloaded again without a request.
                        bool downloadOk = true;
                        if (StateForSketch != null)
                        {
                            if (!StateForSketch.IsDownloaded)
                            {
                                downloadOk = await DownloadSketchFileAsync(UserID, s.FileName) == "done";

                            }

                        }

                        if (downloadOk)
                        {
                            sdbHandler.UpdateSketchIsDownloadedStatus(s.FileName, true);
                        }
                        else
                        {
                            resp = "SyncDownModifiedSketches - ERROR: " + s.FileName + " not downloaded";
                        }
                    }

                }

                // Reports DONE only when something came back and no file failed; otherwise any
                // error message stays.
                if (onlineSketches.Count > 0 && !resp.Contains(" - ERROR:"))
                {
                    resp = "SyncDownModifiedSketches - DONE";
                }
            
        }
        catch (WebException e)
        {
            Utils.LogError("SyncDownModifiedSketches - ERROR:" + e.Message);
            resp = "SyncDownModifiedSketches - ERROR:" + e.Message;
        }


        return resp;
    }

    //download only those modified or new profiles that were modified after last sync date

    public async Task<string> SyncDownModifiedProfiles(int UserID, string LastSyncDate)
    {
        // If the UserProfile table does not exist, it fetches every profile, creates the table
        // from them and downloads each file. Otherwise it fetches only the profiles changed since
        // LastSyncDate, saving each row before its file. DownloadProfileFileAsync turns its own
        // failures into a result that is ignored here, so only list requests can produce an error
        // result.
        string resp = "Syncing down modified profiles.";

        try
        {
           
                ScribeLocalDBHandler sdbHandler = new ScribeLocalDBHandler(UserID);

               sdbHandler.CheckUserDatabase();

                if (!sdbHandler.IsTableExist("UserProfile"))
                {
                var onlineUserProfiles1 = await GetUserOnlineProfilesAsync(UserID);
                sdbHandler.CreateUserProfilesTable(onlineUserProfiles1);

                foreach (var p in onlineUserProfiles1)
                {
                    // sometimes server has these kind of filenames with special character (=>)
                    // so this below if condition will prevent those filenames from downloading and making further issues
                    if (!p.Name.HasSpecialCharacters())
                    {
                        await DownloadProfileFileAsync(UserID, p.Name);
                    }
                }

                if (onlineUserProfiles1.Count > 0)
                {
                    resp = "SyncDownModifiedProfiles - DONE";
                }

            }
            else
                {
                    var onlineUserProfiles2 = await GetUserOnlineModifiedProfilesAsync(UserID, LastSyncDate);
                    foreach (var p in onlineUserProfiles2)
                    {

                        if (!p.Name.HasSpecialCharacters())
                        {
                            sdbHandler.SaveUserProfileFromServer(p);

                            await DownloadProfileFileAsync(UserID, p.Name);
                        }

                    }

                    if (onlineUserProfiles2.Count > 0)
                    {
                        resp = "SyncDownModifiedProfiles - DONE";
                    }
                }
            
        }
        catch (WebException e)
        {
            Utils.LogError("SyncDownModifiedProfiles - ERROR:" + e.Message);
            resp = "SyncDownModifiedProfiles - ERROR:" + e.Message;
        }


        return resp;
    }

    /// <summary>
    /// Downloads the base SketchPreference.json, with no Profile query, into the user's data
    /// folder. It returns "error" only on WebException.
    /// </summary>
    public async Task<string> SyncDownSketchPref(int UserID)
    {

        ScribeLocalDBHandler sdbHandler = new ScribeLocalDBHandler(UserID);

        WebClient wc = new WebClient();

        try
        {
          
            string sketch_pref_url = API_URL + "/Users/{0}/SketchPreference.json";
            await wc.DownloadFileTaskAsync(string.Format("{0}", string.Format(sketch_pref_url, UserID)), sdbHandler.UserDataPath + "/SketchPreference.json");

        }
        catch (WebException e)
        {
            Debug.LogError("Something went wrong in syncing down the profiles, A server error occured: " + e.Message);
            return "error";
        }


        return "done";


    }

    public List<ScribeSketch> onlineSketches
    {
        get { return _onlineSketches; }
    }

    /// <summary>
    /// Adding "/" before GetFullPath makes basePath end at a separator, so a sibling such as
    /// "ProfilesX/a" does not match "Profiles". The length test rejects the folder itself. Example:
    /// base "/d/P" and file "/d/P/../Q/a" resolve to "/d/Q/a", which does not start with "/d/P/",
    /// so the result is false. The comparison is ordinal and case-sensitive.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string filePath)
    {
        string basePath = Path.GetFullPath(baseFolder + "/");
        string fullPath = Path.GetFullPath(filePath);
        return fullPath.Length > basePath.Length && fullPath.StartsWith(basePath, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Refreshes _onlineSketches with sketches changed since LastSyncDate and updates local rows
    /// without downloading any files. The list is cleared before the request, so it stays empty if
    /// the request throws.
    /// </summary>
    public async Task<string> GetUserOnlineModifiedSketches(int UserID, string LastSyncDate)
    {

        _onlineSketches.Clear();

        string resp = "Check modified sketches.";

        try
        {

            _onlineSketches =  await GetUserOnlineModifiedSketchesAsync(UserID, LastSyncDate);

            ScribeLocalDBHandler sdbHandler = new ScribeLocalDBHandler(UserID);
            sdbHandler.CheckUserDatabase();

            foreach (var s in onlineSketches)
            {
                // any filename with special character will stop the sketch syncing process, causing operations to terminate and also making db sync down query to give an error
                if (!s.FileName.HasSpecialCharacters())
                {
                    // Known sketch: compared by ModifiedDate. Unknown sketch: saved as a new row.
                    var oSketch = sdbHandler.GetUserSketchByFilename(s.FileName);
                   if (oSketch != null)
                    {
                        // Do not provide download option for files that exists on the local device
                        if (!oSketch.ModifiedDate.Equals(s.ModifiedDate))
                        {

                            sdbHandler.UpdateSketchIsDownloadedStatus(s.FileName, false);
                        }

                    }
                    else
                    {
                        sdbHandler.SaveUserSketchFromServer(s);

                    }
                }

            }

            // The result text only signals whether anything came back.
            if (onlineSketches.Count > 0)
            {
                resp = "Chec kModifiedSketches - DONE";
            }

        }
        catch (WebException e)
        {
            Utils.LogError("Check ModifiedSketches - ERROR:" + e.Message);
            resp = "Check ModifiedSketches - ERROR:" + e.Message;
        }


        return resp;
    }



}
