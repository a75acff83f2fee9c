/*
 * Asset holding one door prototype for each door kind. It is loaded once from Resources and
 * cached, and GetType finds a prototype by id.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "BasicDoorTypes", menuName = "Opening/Door Types")]
public sealed class ArchDoorTypes : ScriptableObject
{
    public ArchDoorPrototype[] all
    {
        get
        {
            // A new array is built on each access; its order is the search order, so with
            // duplicate ids the first one wins.
            return new ArchDoorPrototype[]
            {
                singleSwing,
                doubleSwing,
                bifold,
                bifoldCentral,
                slide,
                slideCavity,
                garage
            };
        }
    }

    public ArchDoorPrototype singleSwing;
    public ArchDoorPrototype doubleSwing;
    public ArchDoorPrototype bifold;
    public ArchDoorPrototype bifoldCentral;
    public ArchDoorPrototype slide;
    public ArchDoorPrototype slideCavity;
    public ArchDoorPrototype garage;

    public ArchDoorPrototype GetType(string id)
    {
        foreach (ArchDoorPrototype item in all)
        {
            if (item.id == id)
                return item;
        }
        // Callers get null for an unknown id and must handle it.
        Debug.Log("Unable to Get Door Type: " + id);
        return null;
    }

    /// <summary>
    /// Shared instance
    /// </summary>
    private static ArchDoorTypes _instance;
    public static ArchDoorTypes basicDoors
    {
        get
        {
            // Loaded on first use; if the asset is not found, null is cached and the load is tried
            // again on the next access.
            if (_instance == null)
                _instance = Resources.Load<ArchDoorTypes>("Openings/BasicDoorTypes");
            return _instance;
        }
    }
}
