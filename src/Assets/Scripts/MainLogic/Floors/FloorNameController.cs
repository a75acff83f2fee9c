using System;
using UnityEngine;

/// <summary>
/// Names of new floors, taken from the floor names of the user preferences (their "FloorNames", in their order of creation).
/// </summary>
public class FloorNameController : MonoBehaviour
{
    private static FloorName[] floorNames
    {
        get { return MainSystem.userPrefs != null ? MainSystem.userPrefs.floorNames : null; }
    }

    /// The name of the first floor of a scene; null when the preferences name no floors.
    public FloorName GetDefaultFloor()
    {
        FloorName[] names = floorNames;
        return names != null && names.Length > 0 ? names[0] : null;
    }

    /// The name of a floor added above this one: the name after its own in the list (or, when it is not named from the
    /// list, the one after as many names as there are floors), skipping names that floors already have; null when none is left.
    public FloorName GetNextFloorName(Storey storey)
    {
        FloorName[] names = floorNames;
        if (names == null || names.Length == 0)
        {
            return null;
        }

        int start = 0;
        if (storey != null)
        {
            start = Array.FindIndex(names, each => IsSameName(each.name, storey.name)) + 1;
            if (start == 0)
            {
                start = Storey.GetNumStoreys();
            }
        }

        for (int i = start; i < names.Length; i++)
        {
            if (!IsNameInUse(names[i].name))
            {
                return names[i];
            }
        }
        return null;
    }

    private static bool IsNameInUse(string name)
    {
        for (Storey each = Storey.lowest; each != null; each = each.nextAbove)
        {
            if (IsSameName(each.name, name))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsSameName(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
