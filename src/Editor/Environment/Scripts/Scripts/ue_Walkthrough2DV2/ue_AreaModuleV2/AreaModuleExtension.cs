/*
 * Turns free text into SideType or Inclusion values by lowercasing it and returning the value of
 * the first map key found inside it, or the enum default for null, empty or unmatched text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public static class AreaModuleExtension
    {
        static Dictionary<string, SideType> sideMap = new Dictionary<string, SideType>() {
            {"dominant", SideType.DOMINANT},
            {"inside", SideType.INSIDE},
            {"middle", SideType.MIDDLE},
            {"outside", SideType.OUTSIDE},
        };

        /// <summary>
        /// Several spellings share one value: "middle" and "outside" give INCLUDE, and "inside"
        /// gives EXCLUDE.
        /// </summary>
        public static Dictionary<string, Inclusion> inclusionMap = new Dictionary<string, Inclusion>() {
            {"include", Inclusion.INCLUDE},
            {"middle", Inclusion.INCLUDE},
            {"outside", Inclusion.INCLUDE},
            {"excludeunusablearea", Inclusion.EXCLUDE_UNUSABLE},
            {"excludeua", Inclusion.EXCLUDE_UNUSABLE},
            {"inside", Inclusion.EXCLUDE},
            {"exclude", Inclusion.EXCLUDE},
        };

        public static SideType GetSideType(this string text)
        {
            return GetEnumType(sideMap, text);
        }

        public static Inclusion GetIncludeType(this string text)
        {
            return GetEnumType(inclusionMap, text);
        }

        private static T GetEnumType<T>(Dictionary<string, T> map, string text) where T : Enum
        {
            if(string.IsNullOrEmpty(text))
            {
                return default(T);
            }
            text = text.ToLower();
            // When several keys occur, the map's enumeration order decides; for example
            // "excludeunusablearea" also contains "exclude", and "inside middle" matches both
            // "inside" and "middle".
            foreach(var kv in map)
            {
                var key = kv.Key;
                if(text.Contains(key))
                {
                    return kv.Value;
                }
            }
            return default(T);
        }
    }
}
