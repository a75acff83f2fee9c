/*
 * Fetches rows from a web service that fronts a Google Sheets spreadsheet and turns the JSON reply
 * into typed arrays, and posts single key/value pairs to a log sheet. Public requests start Unity
 * coroutines that build a GET URL from webServiceUrl, spreadsheetId, the sheet name and password.
 * Each coroutine polls its WWW request once per frame until it finishes or maxWaitTime passes,
 * then parses the text and hands the array, or null on any failure, to a callback. The multi-sheet
 * path runs the single-sheet coroutine once per name in turn and stops at the first success.
 * _currentStatus is shared by every request, so while requests overlap it shows whichever one
 * wrote last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CalvoNex
{
    public class GoogleSpreadSheetConnector : MonoBehaviour
    {
        public string webServiceUrl = "https://script.google.com/macros/s/YOUR_SCRIPT_ID/exec";
        public string spreadsheetId = "YOUR_SPREADSHEET_ID";
        public string password = "YOUR_PASSWORD";

        //This is a lot bigger than normally needed given the complexity of some of our data up on google drive. I doubt we would need even close to this. Change it as you see fit.
        public float maxWaitTime = 30f;

        /// <summary>
        /// Target sheet for SendData only; read requests take their sheet name per call instead.
        /// </summary>
        public string dataLogSheetName = "DataLog";


        /// <summary>
        /// Gates the extra connection and error logging; the raw reply on the success path is
        /// logged whether or not this is set.
        /// </summary>
        public bool debugMode = false;

        private bool _updating;
        /// <summary>
        /// Human-readable progress text, rewritten at each stage of a fetch.
        /// </summary>
        private string _currentStatus;

        private void Start()
        {
            _updating = false;
            _currentStatus = "Offline";
        }

        /// <summary>
        /// Receives the parsed rows, or null when the connection, the password check or the JSON
        /// parse failed.
        /// </summary>
        public delegate void RequestCallback<T>(T[] dataArray);

        /// <summary>
        /// Simple builds a new array from the JSON; Overwrite fills the caller's dataToOverWrite
        /// array and passes back that same instance.
        /// </summary>
        public enum DeserializeType { Simple = 0, Overwrite = 1 }

        /// <summary>
        /// Tries each sheet name in order and, once a sheet yields data, runs Deserialize on every
        /// element before the caller's callback sees the array. The callback gets a single call,
        /// with null if every sheet failed or the list was empty.
        /// </summary>
        public void RequestApexData<T>(string[] sheetnames, DeserializeType dType = DeserializeType.Simple, T[] dataToOverWrite = null, RequestCallback<T> callbackRequest = null) where T : IApexSerializable
        {
            RequestData<T>(sheetnames, dType, dataToOverWrite, (dataArray) =>
            {
                if (dataArray != null)
                {
                    for (int i = 0, arrayLen = dataArray.Length; i < arrayLen; i++)
                    {
                        dataArray[i].Deserialize();
                    }
                }
                
                InvokeCallback(callbackRequest, dataArray);
            });

        }
        /// <summary>
        /// Single-sheet form of the above: the callback gets the deserialized array, or null on
        /// failure with no deserialize step.
        /// </summary>
        public void RequestApexData<T>(string sheetname, DeserializeType dType = DeserializeType.Simple, T[] dataToOverWrite = null, RequestCallback<T> callbackRequest = null) where T : IApexSerializable
        {
            RequestData<T>(sheetname, dType, dataToOverWrite, (dataArray) => 
            {
                if (dataArray != null)
                {
                    for (int i = 0, arrayLen = dataArray.Length; i < arrayLen; i++)
                    {
                        dataArray[i].Deserialize();
                    }
                }

                InvokeCallback(callbackRequest, dataArray);
            });
        }

        /// <summary>
        /// Coroutines started here stop if this component's GameObject is deactivated or destroyed,
        /// and then no callback fires.
        /// </summary>
        private void RequestData<T>(string sheetname, DeserializeType dType = DeserializeType.Simple, T[] dataToOverWrite = null, RequestCallback<T> callbackRequest = null)
        {
            StartCoroutine(GetDataCoroutine(sheetname, dType, dataToOverWrite, callbackRequest));
        }

        private void RequestData<T>(string[] sheetnames, DeserializeType dType = DeserializeType.Simple, T[] dataToOverWrite = null, RequestCallback<T> callbackRequest = null)
        {
            StartCoroutine(RequestDataWithSheetNamesCoroutine(sheetnames, dType, dataToOverWrite, callbackRequest));
        }

        /// <summary>
        /// sheetnames must be non-null. Example: with {"A","B","C"}, if A fails and B returns data,
        /// C is never requested and the callback gets B's array; if all three fail it gets C's
        /// null.
        /// </summary>
        private IEnumerator RequestDataWithSheetNamesCoroutine<T>(string[] sheetnames, DeserializeType dType = DeserializeType.Simple, T[] dataToOverWrite = null, RequestCallback<T> callbackRequest = null)
        {
            int sheetNameLen = sheetnames.Length;

            bool successful = false;
            T[] callbackResult = null;
            for (int i = 0; i < sheetNameLen; i++)
            {
                string sheetname = sheetnames[i];

                // Yielding on the nested coroutine waits until that fetch ends; its callback runs
                // inside it, so successful and callbackResult are set before the check below. In
                // Overwrite mode every attempt writes into the same dataToOverWrite array.
                yield return StartCoroutine(GetDataCoroutine(sheetname, dType, dataToOverWrite, (result) => 
                {
                    successful = result != null;
                    callbackResult = result;
                }));

                if (successful)
                    break;
            }
            InvokeCallback(callbackRequest, callbackResult);
        }

        private IEnumerator GetDataCoroutine<T>(string sheetname, DeserializeType dType = DeserializeType.Simple, T[] dataToOverWrite = null, RequestCallback<T> callbackRequest = null)
        {
            // Only the sheet name varies between reads; the service is asked for action=GetData.
            string uri = webServiceUrl + "?ssid=" + spreadsheetId + "&sheet=" + sheetname + "&pass=" + password + "&action=GetData";
            if (debugMode) { Debug.Log("Connecting to webservice on " + webServiceUrl + " (sheet: " + sheetname + ")"); }
            WWW www = new WWW(uri);

            float elapsedTime = 0.0f;

            _currentStatus = "Stablishing Connection... ";
            while (!www.isDone)
            {
                // Elapsed time is summed from scaled Time.deltaTime, so the timeout does not
                // advance while Time.timeScale is 0.
                elapsedTime += Time.deltaTime;
                if (elapsedTime >= maxWaitTime)
                {
                    _currentStatus = "Max wait time reached, connection aborted.";
                    _updating = false;
                    break;
                }
                yield return null;
            }

            if (!www.isDone || !string.IsNullOrEmpty(www.error))
            {
                _currentStatus = "Connection error after " + elapsedTime + " seconds: " + www.error;
                if (debugMode)
                {
                    Debug.LogError(_currentStatus);
                }
                _updating = false;
                InvokeCallback(callbackRequest, null);
            }
            else
            {
                string txt = www.text;
                Debug.Log(elapsedTime + " : " + txt);

                _currentStatus = "Connection stablished, parsing data...";

                // A bad password is recognised only by this exact reply, quotes included; any
                // other text, even one containing the phrase, goes on to JSON parsing.
                if (txt == @"""Incorrect Password.""")
                {
                    _currentStatus = "Connection error: Incorrect Password.";
                    if (debugMode)
                    {
                        Debug.LogError(_currentStatus);
                    }
                    _updating = false;
                    InvokeCallback(callbackRequest, null);
                }
                else
                {
                    T[] dataArray = null;

                    try
                    {
                        // Any exception from either parser lands in the catch below. The success
                        // callback is called after the try, so an exception thrown by the callback
                        // itself is not reported as a parse error.
                        if (dType == DeserializeType.Simple)
                        {
                            dataArray = JsonUtilityExtensions.FromJsonArray<T>(txt);
                            
                        }
                        else
                        {
                            JsonUtilityExtensions.FromJsonOverwriteArray(txt, dataToOverWrite);
                            dataArray = dataToOverWrite;
                        }
                    }
                    catch
                    {
                        _currentStatus = "Data error: could not parse retrieved data as json: " + www.text;
                        if (debugMode)
                        {
                            Debug.LogError(_currentStatus);
                        }
                        _updating = false;
                        InvokeCallback(callbackRequest, null);
                        yield break;
                    }

                    _currentStatus = "Data Successfully Retrieved!";
                    _updating = false;
                    InvokeCallback(callbackRequest, dataArray);
                }

            }
        }

        /// <summary>
        /// No callback or result reaches the caller; failures show only as a Debug.LogError.
        /// </summary>
        public void SendData(string key, string value)
        {
            StartCoroutine(SendDataCoroutine(key, value));
        }

        private IEnumerator SendDataCoroutine(string key, string value)
        {
            // Key and value are percent-escaped, with null sent as an empty string; the request
            // targets dataLogSheetName with action=SetData.
            string uri = webServiceUrl + "?ssid=" + spreadsheetId + "&sheet=" + dataLogSheetName + "&pass=" + password + "&key=" + Uri.EscapeDataString(key ?? string.Empty) + "&value=" + Uri.EscapeDataString(value ?? string.Empty) + "&action=SetData";
            if (debugMode) { Debug.Log("Connection String: " + webServiceUrl + " (sheet: " + dataLogSheetName + ", key: " + key + ", value: " + value + ")"); }
            WWW www = new WWW(uri);

            float elapsedTime = 0.0f;

            while (!www.isDone)
            {
                elapsedTime += Time.deltaTime;
                if (elapsedTime >= maxWaitTime)
                {
                    break;
                }
                yield return null;
            }

            // Same timeout and error rule as GetDataCoroutine, but the failure is logged
            // unconditionally and nothing else is reported.
            if (!www.isDone || !string.IsNullOrEmpty(www.error))
            {
                Debug.LogError(www.text + " " + www.error);
                yield break;
            }
            else
            {
                string txt = www.text;
                // Both recognised replies, and any other text, simply end the coroutine; these
                // checks change no state.
                if (txt.Contains("Incorrect Password"))
                {
                    yield break;
                }
                else if (txt.Contains("RCVD OK"))
                {
                    yield break;
                }
            }
        }

        /// <summary>
        /// Null-safe delegate call shared by every completion path.
        /// </summary>
        private void InvokeCallback<T>(RequestCallback<T> callbackRequest, T[] value)
        {
            if (callbackRequest != null)
            {
                callbackRequest(value);
            }
        }
    }
}
