/*
 * Finds window prototypes by id in the allTypes list of one asset, which is loaded from Resources
 * on first use and shared through basicWindows.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "BasicWindowTypes", menuName = "Opening/Window Types")]
public sealed class ArchWindowTypes : ScriptableObject
{
    public ArchWindowPrototype[] allTypes;

    /// <summary>
    /// The first match wins on duplicate ids; an id found nowhere, or a null allTypes, is logged
    /// and gives null.
    /// </summary>
    public ArchWindowPrototype GetType(string id)
    {
        if (allTypes != null)
        {
            foreach (ArchWindowPrototype item in allTypes)
            {
                if (item != null && item.id == id)
                    return item;
            }
        }
        Debug.Log("Unable to Get Window Type: " + id);
        return null;
    }

    /// <summary>
    /// Shared instance
    /// </summary>
    private static ArchWindowTypes _instance;
    public static ArchWindowTypes basicWindows
    {
        get
        {
            if (_instance == null)
                _instance = Resources.Load<ArchWindowTypes>("Openings/BasicWindowTypes");
            return _instance;
        }
    }
}
