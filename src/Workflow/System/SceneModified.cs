/*
 * Tracks changes with two flags: Set raises both, while Clear and ClearAutoSave each lower only
 * their own flag, so the two can be cleared separately.
 */
using Walkthrough2D;

public static class SceneModified
{
    public static bool isModified
    {
        get; private set;
    }
    public static bool isModifiedAutoSave
    {
        get; private set;
    }

    public static void Set()
    {
        isModified = true;
        isModifiedAutoSave = true;
    }

    public static void Clear()
    {
        isModified = false;
    }

    public static void ClearAutoSave()
    {
        isModifiedAutoSave = false;
    }
}
