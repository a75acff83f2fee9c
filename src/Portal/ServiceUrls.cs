using System;
using UnityEngine;

/// <summary>
/// The one place where the outside servers' URLs can be pointed elsewhere (e.g. at this machine):
/// the setting SCRIBE_SERVER_URL (player preference, else environment variable), e.g. "http://127.0.0.1:8080",
/// takes the place of the scheme and host of every URL given to Resolve; unset, the URLs stay as the code names them.
/// </summary>
public static class ServiceUrls
{
    public const string SETTING_KEY = "SCRIBE_SERVER_URL";

    public static string Resolve(string url)
    {
        string server = PlayerPrefs.GetString(SETTING_KEY, "");
        if (string.IsNullOrEmpty(server))
            server = Environment.GetEnvironmentVariable(SETTING_KEY);
        Uri uri;
        if (string.IsNullOrEmpty(server) || !Uri.TryCreate(url, UriKind.Absolute, out uri))
            return url;
        return server.TrimEnd('/') + uri.PathAndQuery;
    }
}
