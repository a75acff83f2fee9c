/*
 * Finds the empty-opening prototypes, one for doors and one for windows, by id; a single asset
 * loaded from Resources is shared through emptyOpenings.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "EmptyOpeningTypes", menuName = "Opening/Empty Opening Types")]
public sealed class ArchEmptyOpeningTypes : ScriptableObject
{
    public ArchEmptyOpeningPrototype[] all
    {
        get
        {
            // A new array of the two fields on each read; an unassigned field gives a null entry,
            // which GetType skips.
            return new ArchEmptyOpeningPrototype[]
            {
                doorOpening,
                windowOpening
            };
        }
    }

    public ArchEmptyOpeningPrototype doorOpening;
    public ArchEmptyOpeningPrototype windowOpening;

    public ArchEmptyOpeningPrototype GetType(string id)
    {
        foreach (ArchEmptyOpeningPrototype item in all)
        {
            if (item != null && item.id == id)
                return item;
        }
        Debug.Log("Unable to Get Empty Opening Type: " + id);
        return null;
    }

    /// <summary>
    /// Shared instance
    /// </summary>
    private static ArchEmptyOpeningTypes _instance;
    public static ArchEmptyOpeningTypes emptyOpenings
    {
        get
        {
            // Loaded on first use; if no asset is found, the next access tries to load it again.
            if (_instance == null)
                _instance = Resources.Load<ArchEmptyOpeningTypes>("Openings/EmptyOpeningTypes");
            return _instance;
        }
    }
}
