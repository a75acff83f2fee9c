/*
 * Looks up addresses over HTTP in coroutines. Find and FindRealTime send a text query and, when
 * only containers come back, look inside one; the rows then go to an IResponse.
 * CaptureInteractiveRetrievev100 fetches the full record of one found item. Every call goes
 * through Request, and then ReadAnswer and ReadTable turn the XML table into attribute
 * dictionaries, or an error table into an ErrorResponse. Find and retrieval capture the listener
 * set by SetResponseListener when they start; FindRealTime takes its own listener and is debounced
 * through realTimeRoutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Client of the Loqate address capture web service (Capture/Interactive Find v1.10 and Retrieve v1.00, XML answers):
/// finds the addresses of a postcode and retrieves the full address of the one picked.
/// The service's URL goes through ServiceUrls (SCRIBE_SERVER_URL); the account key is the setting LOQATE_KEY
/// (player preference, else environment variable).
/// </summary>
public class LoqateUtility : MonoBehaviour
{
    /// <summary>
    /// A completed request with a target fires exactly one callback, success or error; a real-time
    /// find replaced within its delay fires none.
    /// </summary>
    public interface IResponse
    {
        void OnFindResponseSuccess(List<FindResponse> responses);
        void OnRetrieveResponseSuccess(RetrieveResponse response);
        void OnResponseError(ErrorResponse response);
    }

    public class FindResponse
    {
        public string id;
        public string type;
        public string text;
        public string description;

        /// <summary>
        /// Example: text "A" with description "B" gives "A, B"; a null or empty description gives
        /// "A" alone.
        /// </summary>
        public string shownAddress
        {
            get { return string.IsNullOrEmpty(description) ? text : text + ", " + description; }
        }
    }

    public class RetrieveResponse
    {
        public string rawXML;
        public string rawAddress;

        /// <summary>The address of a Retrieve answer (as saved in the scene file); null when there is none.</summary>
        public static RetrieveResponse ParseXML(string xml)
        {
            // Null or empty XML gives null without parsing, as do an empty table and an error
            // table.
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }

            try
            {
                List<Dictionary<string, string>> rows;
                if (!ReadTable(xml, out rows) || rows.Count == 0)
                {
                    return null;
                }

                Dictionary<string, string> row = rows[0];
                // Label is preferred; otherwise the non-empty fields are joined one per line in
                // the order below, so only Line1 and City give "Line1\nCity"; with none set the
                // address is an empty string, not null.
                string address = GetValue(row, "Label");
                if (string.IsNullOrEmpty(address))
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (string key in new[] { "Company", "Line1", "Line2", "Line3", "Line4", "Line5", "City", "PostalCode", "CountryName" })
                    {
                        string value = GetValue(row, key);
                        if (!string.IsNullOrEmpty(value))
                        {
                            if (sb.Length > 0) sb.Append('\n');
                            sb.Append(value);
                        }
                    }
                    address = sb.ToString();
                }

                return new RetrieveResponse() { rawXML = xml, rawAddress = address };
            }
            catch (Exception e)
            {
                // Malformed XML from LoadXml is logged and becomes null instead of being thrown.
                Debug.LogWarning("Unable to read address XML: " + e.Message);
                return null;
            }
        }
    }

    public class ErrorResponse
    {
        public string error;
        public string cause;
        public string description;
    }

    private const string API_URL = "https://api.addressy.com/Capture/Interactive/";
    private const string FIND_SERVICE = "Find/v1.10/xmla.ws";
    private const string RETRIEVE_SERVICE = "Retrieve/v1.00/xmla.ws";
    private const string KEY_SETTING = "LOQATE_KEY";
    /// <summary>
    /// Seconds FindRealTime waits before sending; a newer call within that time replaces the
    /// pending one.
    /// </summary>
    private const float REAL_TIME_DELAY = 0.4f;
    /// <summary>
    /// The first find is depth 0, so at most two container lookups follow it.
    /// </summary>
    private const int MAX_CONTAINER_DEPTH = 2;

    private IResponse listener;
    /// <summary>
    /// The debounced find still in its delay, or null once the delay has passed.
    /// </summary>
    private Coroutine realTimeRoutine;

    public void SetResponseListener(IResponse responseListener)
    {
        listener = responseListener;
    }

    public void Find(string postcode, CountryDatabase.Country country)
    {
        // Not debounced: overlapping calls each report to the listener, in the order their answers
        // arrive.
        StartCoroutine(FindRoutine(postcode, country, null, listener, 0));
    }

    /// Find while the user types: only the last text asked for within a short delay is sent.
    public void FindRealTime(string postcode, CountryDatabase.Country country, IResponse responseListener)
    {
        if (realTimeRoutine != null)
        {
            // Stopping the previous routine drops its query before it is sent.
            StopCoroutine(realTimeRoutine);
        }
        realTimeRoutine = StartCoroutine(DelayedFind(postcode, country, responseListener));
    }

    public void CaptureInteractiveRetrievev100(FindResponse response)
    {
        // A null response throws here, before any request starts.
        StartCoroutine(RetrieveRoutine(response.id, listener));
    }

    private IEnumerator DelayedFind(string postcode, CountryDatabase.Country country, IResponse responseListener)
    {
        yield return new WaitForSeconds(REAL_TIME_DELAY);
        // Cleared before sending, so a later FindRealTime no longer stops this request once it is
        // under way.
        realTimeRoutine = null;
        yield return FindRoutine(postcode, country, null, responseListener, 0);
    }

    private IEnumerator FindRoutine(string text, CountryDatabase.Country country, string container, IResponse target, int depth)
    {
        // Null text is sent as empty; ServiceUrl already supplies the first query parameter, so
        // these start with &.
        string url = ServiceUrl(FIND_SERVICE) + "&Text=" + UnityWebRequest.EscapeURL(text ?? "") + "&IsMiddleware=false&Limit=100";
        if (country != null)
        {
            // Without a country the parameter is left out.
            url += "&Countries=" + country.iso2;
        }
        if (!string.IsNullOrEmpty(container))
        {
            // Set only in nested calls, from the container row found one level up.
            url += "&Container=" + UnityWebRequest.EscapeURL(container);
        }

        string xml = null;
        ErrorResponse error = null;
        // The lambda copies the results out because an iterator cannot take out parameters; a
        // transport error skips parsing.
        yield return Request(url, (result, requestError) => { xml = result; error = requestError; });

        List<Dictionary<string, string>> rows = null;
        if (error == null)
        {
            // An error table or unreadable XML also becomes an ErrorResponse here.
            error = ReadAnswer(xml, out rows);
        }
        if (error != null)
        {
            // With no target, errors are dropped.
            if (target != null) target.OnResponseError(error);
            yield break;
        }

        List<FindResponse> responses = new List<FindResponse>();
        FindResponse firstContainer = null;
        foreach (Dictionary<string, string> row in rows)
        {
            FindResponse response = new FindResponse()
            {
                id = GetValue(row, "Id"),
                type = GetValue(row, "Type") ?? "",
                text = GetValue(row, "Text") ?? "",
                description = GetValue(row, "Description")
            };
            responses.Add(response);
            // The type compare ignores case; the first non-address row is remembered as the
            // container to search inside.
            if (firstContainer == null && response.type.ToLower() != "address")
            {
                firstContainer = response;
            }
        }

        // A postcode (or street) comes back as a container: its addresses are found inside it
        bool hasAddress = responses.Exists(r => r.type.ToLower() == "address");
        // Example: a query returning a single container row at depth 0 is repeated with its id at
        // depth 1, then depth 2; at depth 2 container rows are reported as they are. No rows at
        // all reports an empty list.
        if (!hasAddress && firstContainer != null && depth < MAX_CONTAINER_DEPTH)
        {
            // The nested call reports to the target itself, so this level reports nothing.
            yield return FindRoutine(text, country, firstContainer.id, target, depth + 1);
            yield break;
        }

        if (target != null) target.OnFindResponseSuccess(responses);
    }

    private IEnumerator RetrieveRoutine(string id, IResponse target)
    {
        string url = ServiceUrl(RETRIEVE_SERVICE) + "&Id=" + UnityWebRequest.EscapeURL(id ?? "");

        string xml = null;
        ErrorResponse error = null;
        yield return Request(url, (result, requestError) => { xml = result; error = requestError; });

        List<Dictionary<string, string>> rows = null;
        if (error == null)
        {
            error = ReadAnswer(xml, out rows);
        }

        // ParseXML reads the first row again from the raw XML.
        RetrieveResponse response = error == null ? RetrieveResponse.ParseXML(xml) : null;
        if (response == null && error == null)
        {
            // An answer without an address becomes an error with code -1, so the target still gets
            // exactly one callback.
            error = new ErrorResponse() { error = "-1", cause = "The address was not found", description = "No address was returned" };
        }

        if (target == null) yield break;
        if (error != null) target.OnResponseError(error);
        else target.OnRetrieveResponseSuccess(response);
    }

    private static string ServiceUrl(string service)
    {
        // The player preference wins over the environment variable; an empty key still yields a
        // URL with an empty Key.
        string key = PlayerPrefs.GetString(KEY_SETTING, "");
        if (string.IsNullOrEmpty(key))
        {
            key = Environment.GetEnvironmentVariable(KEY_SETTING) ?? "";
        }
        return ServiceUrls.Resolve(API_URL + service) + "?Key=" + UnityWebRequest.EscapeURL(key);
    }

    private static IEnumerator Request(string url, Action<string, ErrorResponse> onDone)
    {
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            // The using block disposes the request only after onDone has read its text.
            yield return request.SendWebRequest();
            // Network and HTTP failures both become an ErrorResponse carrying responseCode as
            // text.
            if (request.isNetworkError || request.isHttpError)
            {
                onDone(null, new ErrorResponse()
                {
                    error = request.responseCode.ToString(),
                    cause = request.error,
                    description = "Unable to reach the address service"
                });
            }
            else
            {
                onDone(request.downloadHandler.text, null);
            }
        }
    }

    /// Reads the rows of an answer; the error the service reported (or an unreadable answer) comes back as an ErrorResponse.
    private static ErrorResponse ReadAnswer(string xml, out List<Dictionary<string, string>> rows)
    {
        // Rows stay null when parsing throws; callers read rows only when no error is returned.
        rows = null;
        try
        {
            if (!ReadTable(xml, out rows))
            {
                // The first row of an error table gives the fields; with no rows all three are
                // null.
                Dictionary<string, string> row = rows.Count > 0 ? rows[0] : new Dictionary<string, string>();
                return new ErrorResponse()
                {
                    error = GetValue(row, "Error"),
                    cause = GetValue(row, "Cause"),
                    description = GetValue(row, "Description")
                };
            }
            return null;
        }
        catch (Exception e)
        {
            // Parse failures use code -1, as a missing address does in RetrieveRoutine.
            return new ErrorResponse() { error = "-1", cause = e.Message, description = "Unreadable answer from the address service" };
        }
    }

    /// The Row elements of a Loqate XML table, each as its attributes; false when the table is an error table.
    private static bool ReadTable(string xml, out List<Dictionary<string, string>> rows)
    {
        XmlDocument doc = new XmlDocument();
        // LoadXml throws on malformed input; every caller catches it.
        doc.LoadXml(xml);

        rows = new List<Dictionary<string, string>>();
        // Row elements are matched by tag anywhere in the document, and each attribute becomes one
        // key.
        foreach (XmlNode node in doc.GetElementsByTagName("Row"))
        {
            Dictionary<string, string> row = new Dictionary<string, string>();
            foreach (XmlAttribute attribute in node.Attributes)
            {
                row[attribute.Name] = attribute.Value;
            }
            rows.Add(row);
        }

        // Any Column named Error marks an error table; the rows are still filled so ReadAnswer can
        // read the error fields.
        foreach (XmlNode column in doc.GetElementsByTagName("Column"))
        {
            XmlAttribute name = column.Attributes["Name"];
            if (name != null && name.Value == "Error")
            {
                return false;
            }
        }
        return true;
    }

    private static string GetValue(Dictionary<string, string> row, string key)
    {
        string value;
        // A missing key gives null rather than throwing.
        return row.TryGetValue(key, out value) ? value : null;
    }
}
