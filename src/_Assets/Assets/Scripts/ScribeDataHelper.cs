/*
 * Converts objects to and from JSON and string-keyed dictionaries, turns data-reader rows into
 * dictionaries or typed objects, and builds parameterized SQLite INSERT and UPDATE commands from a
 * column-to-value dictionary. Dictionary/object conversion goes through a MiniJSON text step
 * followed by Unity's JsonUtility, so only what JsonUtility can serialize carries over. It also
 * has UTF-8 Base64 string helpers.
 */
using System.Collections.Generic;
using UnityEngine;
using MiniJSON;
using Mono.Data.Sqlite;
using System.Data;
using System.Linq;

public class ScribeDataHelper
{
    /// <summary>
    /// Serializes the dictionary to JSON text with MiniJSON and parses that text into T with
    /// JsonUtility. Keys must match T's serializable field names to be filled.
    /// </summary>
    public static T DictionaryToObject<T>(Dictionary<string, object> obj)
    {
        return JsonUtility.FromJson<T>(Json.Serialize(obj));
    }

    /// <summary>
    /// Reverse of DictionaryToObject: JsonUtility writes the object's serializable fields, and
    /// MiniJSON parses them back into a dictionary.
    /// </summary>
    public static Dictionary<string, object> ObjectToDictionary(object obj)
    {
        return Json.Deserialize(JsonUtility.ToJson(obj)) as Dictionary<string, object>;
    }

    public static T JSONToObject<T>(string jsonString)
    {
        return JsonUtility.FromJson<T>(jsonString);
    }


 


    /// <summary>
    /// Reads every remaining row into a dictionary keyed by column name. A result with two columns
    /// of the same name makes Dictionary.Add throw. The reader is closed once the loop ends, so it
    /// cannot be read again afterwards.
    /// </summary>
    public static List<Dictionary<string, object>> PopulateListAsDictionary(IDataReader datareader)
    {
        List<Dictionary<string, object>> lst = new List<Dictionary<string, object>>();

        while (datareader.Read())
        {
            Dictionary<string, object> drow = new Dictionary<string, object>();


            for (int i = 0; i < datareader.FieldCount; i++)
            {
                drow.Add(datareader.GetName(i), datareader.GetValue(i));
            }

            lst.Add(drow);
        }

        if (!datareader.IsClosed)
        {
            datareader.Close();
        }

        return lst;
    }

    /// <summary>
    /// Uses PopulateListAsDictionary, so it also drains and closes the reader; each row is then
    /// mapped to T through a JSON round trip.
    /// </summary>
    public static List<T> PopulateList<T>(IDataReader datareader)
    {
        List<Dictionary<string, object>> datavalues = PopulateListAsDictionary(datareader);

        List<T> lst = new List<T>();

        foreach (var item in datavalues)
        {
            T objItem = DictionaryToObject<T>(item);
            lst.Add(objItem);
        }
        return lst;
    }

    public static IDbCommand CreateReferenceCommand(IDbCommand cmdObj, string RefName, Dictionary<string, object> Param) // no primary keys usually
    {
        string sqlstr = "INSERT INTO " + RefName + "(" + string.Join(",", Param.Keys.Select(k => k.Replace("@", "")).ToArray()) + ") VALUES(@" + string.Join(",@", Param.Keys.Select(k => k.Replace("@", "")).ToArray()) + ")";

        cmdObj.CommandText = sqlstr;

        foreach (var itm in Param.Keys)
        {
            SqliteParameter uParam = new SqliteParameter()
            {
                ParameterName = itm.StartsWith("@") ? itm : "@" + itm,
                Value = Param[itm]
            };
            cmdObj.Parameters.Add(uParam);
        }

        return cmdObj;
    }


    public static IDbCommand UpdateReferenceCommand(IDbCommand cmdObj, string RefName, Dictionary<string, object> Param, string FieldID, string FieldValue)
    {
        string cols = "";

        foreach (var itm in Param.Keys)
        {
            cols += itm.Replace("@", "") + "=" + (itm.StartsWith("@") ? itm : "@" + itm) + ",";

        }
        // Drops the trailing comma; with an empty Param, cols is "" and Substring(0, -1) throws
        // ArgumentOutOfRangeException.
        cols = cols.Substring(0, cols.Length - 1);

        string sqlstr = "UPDATE " + RefName + " SET " + cols + " WHERE " + FieldID + "=@" + FieldID;

        cmdObj.CommandText = sqlstr;

        foreach (var itm in Param.Keys)
        {
            SqliteParameter uParam = new SqliteParameter()
            {
                ParameterName = itm.StartsWith("@") ? itm : "@" + itm,
                Value = Param[itm]
            };
            cmdObj.Parameters.Add(uParam);
        }

        SqliteParameter idParam = new SqliteParameter()
        {
            ParameterName = FieldID.StartsWith("@") ? FieldID : "@" + FieldID,
            Value = FieldValue
        };
        cmdObj.Parameters.Add(idParam);


        return cmdObj;
    }

    /// <summary>
    /// Base64 of the UTF-8 bytes; SimpleDecrypt reverses it. Example: "hi" gives "aGk=".
    /// </summary>
    public static string SimpleEncrypt(string msg)
    {
        return ToBase64String(msg);
    }

    public static string SimpleDecrypt(string encmsg)
    {
        return FromBase64String(encmsg);
    }
    public static string ToBase64String(string msg)
    {
        var bytArray = System.Text.Encoding.UTF8.GetBytes(msg);
        return System.Convert.ToBase64String(bytArray);
    }

    /// <summary>
    /// Throws FormatException when the input is not valid Base64.
    /// </summary>
    public static string FromBase64String(string msg)
    {
        var bytes = System.Convert.FromBase64String(msg);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    

    


}
