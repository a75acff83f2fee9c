/*
 * Cleans up scene elements listed as destroyed: openings have their sides destroyed and lose any
 * float-bay entry, and selected elements are deselected.
 */
using Walkthrough2D.AreaModule;

public class SceneTrackerController
{
    AreaGroupController areaGroups => MainSystem.areaGroups;

    public void OnPreLate()
    {
        foreach (SceneElement sceneElem in SceneTrackers.destroyed)
        {
            if (sceneElem.IsOpening)
                CleanupOpening(sceneElem.opening);

            if (SceneTrackers.IsSelected(sceneElem))
                SceneTrackers.Deselect(sceneElem);
        }
    }

    public void CleanupOpening(Opening opening)
    {
        opening.DestroySides();

        // The check comes first, so removal only runs for openings that have a float bay.
        if (areaGroups.HasFloatBay(opening))
            areaGroups.RemoveFloatBay(opening);
    }
}
