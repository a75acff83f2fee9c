/*
 * Fills typed fields of an IApexSerializable from the raw spreadsheet strings stored beside them.
 * Deserialize clears the object's asset-path map, then scans public instance string fields whose
 * names contain "gdocs". Each non-empty value other than "N/A" is parsed into the public field
 * named after the source minus its first five characters, with the first letter lowercased, and
 * OnDeserializeFinished runs after the scan. Arrays split on '|' and vector components on '_'.
 * Texture2D values are loaded from Resources paths, and each texture loaded for an array is
 * recorded against its path in objectAssetPathMap.
 */
using SimpleJSON;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CalvoNex
{
    public static class IApexSerializableExtensions
    {
        /// <summary>
        /// Only public instance fields are scanned as sources; private or static fields holding the
        /// prefix are ignored.
        /// </summary>
        private const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;

        /// <summary>
        /// Matched with a case-sensitive Contains, but ParseField always strips the first five
        /// characters, so the prefix belongs at the start of the name.
        /// </summary>
        private const string GDocs_To_Parse_Prefix = "gdocs";
        private const char Array_Delimeter = '|';
        private const char Vector_Delimeter = '_';

        /// <summary>
        /// Example: a string field gdocsScale holding "1_2_3" writes a Vector3 (1,2,3) into the
        /// public field scale. A source whose target field is missing is skipped silently, and an
        /// empty or "N/A" source leaves its target as it was. OnDeserializeFinished is called even
        /// when no field matched.
        /// </summary>
        public static void Deserialize(this IApexSerializable apexSerializable)
        {
            // Cleared first so the map holds only textures loaded by this pass.
            apexSerializable.ClearObjectAssetPathMap();
            FieldInfo[] fieldInfos = apexSerializable.GetType().GetFields(flags);

            for (int i = 0, fiLen = fieldInfos.Length; i < fiLen; i++)
            {
                FieldInfo fieldInfoToParse = fieldInfos[i];
                string fName = fieldInfoToParse.Name;

                bool canParse = fieldInfoToParse.FieldType == typeof(string) && fName.Contains(GDocs_To_Parse_Prefix);

                if (!canParse)
                    continue;

                string fValue = (string)fieldInfoToParse.GetValue(apexSerializable);

                if (string.IsNullOrEmpty(fValue) || fValue == "N/A")
                    continue;

                ParseField(apexSerializable, fieldInfoToParse);
            }

            apexSerializable.OnDeserializeFinished();
        }

        private static void ParseField(IApexSerializable apexSerializable, FieldInfo fieldInfoToParse)
        {
            var thisType = apexSerializable.GetType();
            // Example: gdocsIcons becomes Icons, then icons. The source name needs at least one
            // character after the prefix.
            string fieldNameToFind = fieldInfoToParse.Name.Remove(0, GDocs_To_Parse_Prefix.Length);
            fieldNameToFind = char.ToLowerInvariant(fieldNameToFind[0]) + fieldNameToFind.Substring(1);

            // GetField(string) is case-sensitive and finds only public fields, so the target must
            // be public and match the derived name exactly.
            FieldInfo fieldInfoToWrite = thisType.GetField(fieldNameToFind);

            if (fieldInfoToWrite == null)
                return;

            // collect value from fieldInfo here:
            string fValue = (string)fieldInfoToParse.GetValue(apexSerializable);

            Type fieldType = fieldInfoToWrite.FieldType;

            // if isArray, create a loop / foreach to write to the array, else, it's just a simple value type / string.
            if (fieldType.IsArray)
            {
                // Texture2D arrays take their own path because one segment may expand to many
                // textures, each with its asset path recorded; other arrays map one segment to one
                // element.
                if (fieldType.GetElementType() == typeof(Texture2D))
                {
                    DeserializeTexture2DArray(apexSerializable, fValue, fieldInfoToWrite);
                }
                else
                {
                    DeserializeArrayObject(apexSerializable, fValue, fieldInfoToWrite);
                }
            }
            else
            {
                ParseObjectField(apexSerializable, fValue, fieldInfoToWrite);
            }
        }

        private static void ParseObjectField(IApexSerializable apexSerializable, string fValue, FieldInfo fieldInfoToWrite)
        {
            fieldInfoToWrite.SetValue(apexSerializable, ParseObject(fieldInfoToWrite.FieldType, fValue));
        }

        /// <summary>
        /// Example: "Icons|Props/crate" loads every texture and material found under Icons plus
        /// those at Props/crate. A texture named sword from the folder is recorded as
        /// "Icons/sword", while crate keeps "Props/crate" because the path already contains its
        /// name. The result length is the total of all loaded entries, not the number of segments.
        /// </summary>
        private static void DeserializeTexture2DArray(IApexSerializable apexSerializable, string fValue, FieldInfo fieldInfoToWrite)
        {
            if (string.IsNullOrEmpty(fValue))
                return;

            string[] splitArray = fValue.Split(Array_Delimeter);

            int splitArrayLen = splitArray.Length;

            List<Texture2D> parsedTextureList = new List<Texture2D>();

            for (int i = 0; i < splitArrayLen; i++)
            {
                string splitValue = splitArray[i];
                Dictionary<string, Texture2D> parsedTexture2ds = ParseTexture2DMap(splitValue);

                foreach (var item in parsedTexture2ds)
                {
                    string parsedTexture2dName = item.Key;
                    Texture2D parsedTexture2d = item.Value;

                    string assetPath = splitValue;

                    if (!assetPath.Contains(parsedTexture2dName))
                        assetPath = assetPath + "/" + parsedTexture2dName;

                    apexSerializable.AddObjectAssetPath(parsedTexture2d, assetPath);

                    parsedTextureList.Add(parsedTexture2d);
                }
            }

            fieldInfoToWrite.SetValue(apexSerializable, parsedTextureList.ToArray());
        }

        private static void DeserializeArrayObject(IApexSerializable apexSerializable, string fValue, FieldInfo fieldInfoToWrite)
        {
            // Example: "3|5|8" into an int[] gives {3,5,8}; the array length equals the number of
            // '|' segments, and each segment goes through ParseObject on its own.
            string[] splitArray = fValue.Split(Array_Delimeter);

            int splitArrayLen = splitArray.Length;

            Type arrayElementType = fieldInfoToWrite.FieldType.GetElementType();
            var objArray = Array.CreateInstance(arrayElementType, splitArrayLen);

            for (int i = 0; i < splitArrayLen; i++)
            {
                objArray.SetValue(ParseObject(arrayElementType, splitArray[i]), i);
            }

            fieldInfoToWrite.SetValue(apexSerializable, objArray);
        }

        #region Parse Methods

        /// <summary>
        /// Accepts what ColorUtility.TryParseHtmlString accepts, such as "#FF8800" or a named
        /// colour; its success flag is not checked, so the output value is returned either way.
        /// </summary>
        private static Color ParseColor(string valueToParse)
        {

            ColorUtility.TryParseHtmlString(valueToParse, out Color result);
            return result;
        }

        /// <summary>
        /// Goes through ParseVector4 and the implicit conversion, which drops z and w, so "1_2_3"
        /// becomes (1,2).
        /// </summary>
        private static Vector2 ParseVector2(string valueToParse)
        {
            return ParseVector4(valueToParse);

        }

        /// <summary>
        /// Same as above but keeps z; a fourth component is dropped.
        /// </summary>
        private static Vector3 ParseVector3(string valueToParse)
        {
            return ParseVector4(valueToParse);
        }

        /// <summary>
        /// Components are separated by '_' and parsed with the invariant culture, so '.' is the
        /// decimal mark on every machine. Two to four parts fill x, y and optionally z and w,
        /// leaving the unused ones 0. More than four parts give Vector4.zero, and a string without
        /// '_' is handed to CastValue.
        /// </summary>
        private static Vector4 ParseVector4(string valueToParse)
        {
            string[] splitValue = valueToParse.Split(Vector_Delimeter);
            int vectorSize = splitValue.Length;

            if (vectorSize < 2)
            {
                return (Vector4)CastValue(typeof(Vector4), valueToParse);
            }
            else if (vectorSize > 4)
            {
                return Vector4.zero;
            }

            Vector4 v4;
            v4 = new Vector4();

            v4.x = float.Parse(splitValue[0], CultureInfo.InvariantCulture);
            v4.y = float.Parse(splitValue[1], CultureInfo.InvariantCulture);
            if (vectorSize >= 3)
                v4.z = float.Parse(splitValue[2], CultureInfo.InvariantCulture);
            if (vectorSize == 4)
                v4.w = float.Parse(splitValue[3], CultureInfo.InvariantCulture);

            return v4;
        }

        /// <summary>
        /// Collects textures for one Resources path, keyed by object name, from four sources in
        /// order: all textures under the path, a single texture at the path, all materials under it
        /// and a single material at it. Later sources overwrite earlier ones with the same name, so
        /// a material wins over a texture that shares its name.
        /// </summary>
        private static Dictionary<string, Texture2D> ParseTexture2DMap(string path)
        {
            Dictionary<string, Texture2D> textureMap = new Dictionary<string, Texture2D>();

            Texture2D[] parsedTextures = Resources.LoadAll<Texture2D>(path);

            if (parsedTextures != null && parsedTextures.Length > 0)
            {
                for (int i = 0, texLen = parsedTextures.Length; i < texLen; i++)
                {
                    Texture2D tex = parsedTextures[i];
                    textureMap.Add(tex.name, tex);
                }
            }

            Texture2D singleTexture = Resources.Load<Texture2D>(path);
            if (singleTexture != null)
                textureMap[singleTexture.name] = singleTexture;

            // The entry is named after the material, not its texture. When the main texture is not
            // a Texture2D and there is no _Color property, the entry holds a null texture.
            Func<Material, KeyValuePair<string, Texture2D>> parseTexture2DFromMat = (mat) => 
            {
                Texture2D resultTex = mat.mainTexture as Texture2D;

                // if the material has a "cutout" Like Ace Model or Human Adult Middle Aged Male, it's transparency will
                // inference with the logical operations involved with our conversion between sprites to 2D textures.
                // To prevent this then, we'll just create a texture determined by it's Color instead
                // if the mat does NOT have a texture, but has a color. Otherwise it'll potentially have a null value.

                //need to make all pixels of this new texture the color value.
                if (resultTex == null && mat.HasProperty("_Color"))
                {
                    Color color = mat.color; 
                    const int pixelTextureDimen = 2;

                    resultTex = new Texture2D(pixelTextureDimen, pixelTextureDimen);
                    Color[] pixels = new Color[pixelTextureDimen * pixelTextureDimen];

                    for (int i = 0; i < pixels.Length; i++)
                    {
                        pixels[i] = color;          //changes all elements to the material color
                    }

                    resultTex.SetPixels(pixels);        //implements changes	
                    resultTex.Apply();                   //commits changes to GPU so that they (visibly) take effect
                }

                return new KeyValuePair<string, Texture2D>(mat.name, resultTex);
            };

            Material[] parsedMats = Resources.LoadAll<Material>(path);
            if (parsedMats != null)
            {
                for (int i = 0, matLen = parsedMats.Length; i < matLen; i++)
                {
                    var entry = parseTexture2DFromMat(parsedMats[i]);
                    textureMap[entry.Key] = entry.Value;
                }
            }

            Material singleMat = Resources.Load<Material>(path);
            if (singleMat != null)
            {
                var singleMatEntry = parseTexture2DFromMat(singleMat);
                textureMap[singleMatEntry.Key] = singleMatEntry.Value;
            }

            return textureMap;
        }

        /// <summary>
        /// Flattens the map's textures into an array, or returns null when the path loaded nothing.
        /// </summary>
        private static Texture2D[] ParseTexture2Ds(string path)
        {
            Dictionary<string, Texture2D> map = ParseTexture2DMap(path);

            int mapSize = map.Count;

            if (map == null || mapSize == 0)
                return null;

            Texture2D[] result = new Texture2D[mapSize];

            int i = 0;
            foreach (Texture2D tex in map.Values)
            {
                result[i] = tex;
                ++i;
            }

            return result;
        }

        /// <summary>
        /// Dispatches on the target type: vectors, Texture2D and Color have dedicated parsers, and
        /// everything else goes to CastValue. For a single Texture2D field only the first texture
        /// the map yields is kept, and it is not recorded in the asset-path map.
        /// </summary>
        public static object ParseObject(Type type, string valueToParse)
        {
            if (type == typeof(Vector4))
            {
                return ParseVector4(valueToParse);
            }
            else if (type == typeof(Vector3))
            {
                return ParseVector3(valueToParse);
            }
            else if (type == typeof(Vector2))
            {
                return ParseVector2(valueToParse);
            }
            else if (type == typeof(Texture2D))
            {
                Texture2D[] result = ParseTexture2Ds(valueToParse);

                if (result != null && result.Length > 0)
                    return result[0];

                return null;
            }
            else if (type == typeof(Color))
            {
                return ParseColor(valueToParse);
            }
            else
            {
                return CastValue(type, valueToParse);
            }
        }

        /// <summary>
        /// Empty input gives null. Enums parse only when the string is a defined member name.
        /// Booleans are true only for "1", "true", "TRUE", "on" or "checked", so "True" or "yes"
        /// give false. Other types use Convert.ChangeType, which reads numbers with the current
        /// culture rather than the invariant one used for vectors.
        /// </summary>
        private static object CastValue(Type type, string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            if (type.IsEnum && Enum.IsDefined(type, value))
            {
                return Enum.Parse(type, value);
            }
            else if (type == typeof(Boolean))
            {
                return (value == "1" || value == "true" || value == "TRUE" || value == "on" || value == "checked");
            }
            else if (type == typeof(Uri))
            {
                return new Uri(Convert.ToString(value));
            }
            else
            {
                return Convert.ChangeType(value, type);
            }
        }
        #endregion
        /// <summary>
        /// Creates the map on first use. The key is the loaded object, so loading the same texture
        /// again replaces its recorded path instead of adding an entry.
        /// </summary>
        private static void AddObjectAssetPath(this IApexSerializable apexSerializable, object key, string value)
        {
            Dictionary<object, string> assetPathMap = apexSerializable.objectAssetPathMap ?? (apexSerializable.objectAssetPathMap = new Dictionary<object, string>());

            // if key is already contained, to avoid overrites, just replace the existing key with its new value
            if (assetPathMap.ContainsKey(key))
                assetPathMap[key] = value;
            else
                assetPathMap.Add(key, value);
        }

        /// <summary>
        /// Empties an existing map but keeps it allocated; a null map stays null until
        /// AddObjectAssetPath creates it.
        /// </summary>
        private static void ClearObjectAssetPathMap(this IApexSerializable apexSerializable)
        {
            Dictionary<object, string> assetPathMap = apexSerializable.objectAssetPathMap;

            if (assetPathMap != null)
            {
                assetPathMap.Clear();
            }
        }
    }
}
