/*
 * Exposes one room type's JSON settings as typed properties, falling back to defaults from
 * MainSystem.userPrefs or the camera settings where a key is missing or empty. Find looks a type
 * up by name among the loaded room types, and GetRoomNameMatchLength scores how well a room's name
 * matches this type's configured room names. Flag properties compare against the exact string
 * "Yes", so any other value, including different casing, reads as false.
 */
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;

public class RoomType {
    JSONNode _jNode;

    public string name {
        get {
            // Prefers RoomTypeName and falls back to Name when that reads as null.
            return (string)_jNode["RoomTypeName"] ?? (string)_jNode["Name"] ;
        }
    }

    public RoomType(JSONNode node)
    {
        _jNode = node;
    }

    public string GetValue(string key) {
        return _jNode[key];
    }

    public static RoomType Find(string _name) {
        RoomType[] roomTypes = MainSystem.userPrefs.roomTypes;
        // Linear search with exact, case-sensitive comparison; the first match wins, and null
        // means no loaded type has that name.
        for( int i = 0; i < roomTypes.Length; i++ ) {
            if( roomTypes[i].name == _name ) return roomTypes[i];
        }

        return null;
    }

	public int GetRoomNameMatchLength(string roomName){
		JSONArray roomNames = _jNode["RoomNames"].AsArray;
        // A type that lists no room names scores 0.
        if (roomNames == null) return 0;
        
        int count = 0;
        // Keeps the length of the longest configured name found case-insensitively inside
        // roomName; with names Bed and Bedroom, "Master bedroom 2" scores 7, and no match scores
        // 0.
        for (int j = 0; j < roomNames.Count; ++j)
        {
            string item = roomNames[j].Value;
            if (roomName.IndexOf(item, System.StringComparison.OrdinalIgnoreCase) >= 0 && item.Length > count)
            {
                count = item.Length;
            }
        }

        return count;
	}

    public string[] areaNames {
        get {
            string[] array = new string[] { };

            // Legacy
            var t = _jNode["AreaTypes"];

            // Current
            if (t == null) {
                // AreaTypes takes precedence; AreaName is read only when AreaTypes is absent.
                t = _jNode["AreaName"];
            }

            // When AreaName only have 1 value
            if (t != null && !t.IsArray) {
                // A single non-array value becomes a one-element array; an array value below
                // replaces it with all of its items.
                array = new string[] { t };
            }

            JSONArray areaArray = t.AsArray;
            if (areaArray != null) {
                int length = areaArray.Count;
                array = new string[length];
                for (int i = 0; i < length; i++) {
                    array[i] = areaArray[i];
                }
            }

            return array;
        }
    }

    public string[] roomNames {
        get {
            List<string> names = new List<string>();

            JSONArray roomNames = _jNode["RoomNames"].AsArray;
            // When RoomNames is not an array, an empty array is returned rather than null.
            for (int i = 0; roomNames != null && i < roomNames.Count; ++i)
            {
                names.Add(roomNames[i].Value);
            }

            return names.ToArray();
        }
    }

    public bool isOutdoor {
        get {
            return _jNode["IsOutdoor"] == "Yes";
        }
    }

    public bool showDimensionArrows {
        get {
            return _jNode["DimensionsArrows"] == "Yes";
        }
    }

    public bool hasCeiling {
        get {
            var c = (string)_jNode["HasCeiling"];
            // Without a HasCeiling value, indoor rooms get a ceiling and outdoor rooms do not.
            if (c == null) return ((!isOutdoor) ? true : false);
            else return c == "Yes";
        }
    }

    public bool inaccessibleRoomAlert {
        get {
            var alert = (string)_jNode["InaccessibleRoomAlert"];
            if (!string.IsNullOrEmpty(alert)) return alert == "Yes";
            else {
                alert = (string)_jNode["DoorWindowsMissingAlert"];
                // With both alert keys empty this alert defaults to on, whereas
                // missingExteriorWindowAlert, using the same fallback key, defaults to off.
                return string.IsNullOrEmpty(alert) || alert == "Yes";
            }
        }
    }

    public bool missingExteriorWindowAlert {
        get {
            var alert = (string)_jNode["MissingExteriorWindowAlert"];
            if (!string.IsNullOrEmpty(alert)) return alert == "Yes";
            else {
                alert = (string)_jNode["DoorWindowsMissingAlert"];
                return !string.IsNullOrEmpty(alert) && alert == "Yes";
            }
        }
    }

    public float wallThickness {
        get {
            var t = (string)_jNode["WallThickness"];
            // Values are parsed with the invariant culture, so "0.15" reads the same on any device
            // locale; a non-numeric string makes float.Parse throw.
            if (t == null) return CameraController.self.settings.innerWallThickness.GetBaseUnitValue();
            else return float.Parse(t, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public float wallHeight {
        get {
            var t = (string)_jNode["WallHeight"];
            if (t == null) return 2.4f; //Default Height
            else return float.Parse(t, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public Color roomColor {
        get {
            string hex = (string)_jNode["RoomColour"];
            if (!string.IsNullOrEmpty(hex)) {
                return ColorConverterUtils.HexToColor(hex);
            }
            // An empty or missing RoomColour falls back to white.
            return Color.white;
        }
    }

    public bool showRoomDimensions {
        get {
            return _jNode["RoomDimensions"] == "Yes";
        }
    }

    public bool displayRoomNames {
        get {
            return _jNode["DisplayRoomNames"] == "Yes";
        }
    }

    public bool shouldHideIcons {
        get {
            return _jNode["HideIcons"] == "Yes";
        }
    }

    public string floorMaterial {
        get {
            // The raw name goes through UserPreference.MapMaterial first, and an empty mapped
            // result falls back to the user's default floor material.
            var material = UserPreference.MapMaterial((string)_jNode["FloorMaterial"]);
            if (!string.IsNullOrEmpty(material)) return material;

            return MainSystem.userPrefs.defaultFloorMaterial;
        }
    }

    public Color floorMaterialColor {
        get {
            var hex = (string)_jNode["FloorMaterialColour"];
            // Each material colour follows this pattern: a non-empty hex string is converted,
            // otherwise the matching user default is used.
            if (!string.IsNullOrEmpty(hex)) return ColorConverterUtils.HexToColor(hex);
            return MainSystem.userPrefs.defaultFloorMaterialColor;
        }
    }

    public string ceilingMaterial {
        get {
            var material = UserPreference.MapMaterial((string)_jNode["CeilingMaterial"]);
            if (!string.IsNullOrEmpty(material)) return material;

            return MainSystem.userPrefs.defaultCeilingMaterial;
        }
    }

    public Color ceilingMaterialColor {
        get {
            var hex = (string)_jNode["CeilingMaterialColour"];
            if (!string.IsNullOrEmpty(hex)) return ColorConverterUtils.HexToColor(hex);
            return MainSystem.userPrefs.defaultCeilingMaterialColor;
        }
    }

    public string wallMaterial {
        get {
            var material = UserPreference.MapMaterial((string)_jNode["WallMaterial"]);
            if (!string.IsNullOrEmpty(material)) return material;

            return MainSystem.userPrefs.defaultInteriorWallMaterial;
        }
    }

    public Color wallMaterialColor {
        get {
            var hex = (string)_jNode["WallMaterialColour"];
            if (!string.IsNullOrEmpty(hex)) return ColorConverterUtils.HexToColor(hex);
            return MainSystem.userPrefs.defaultInteriorWallColor;
        }
    } 
}
