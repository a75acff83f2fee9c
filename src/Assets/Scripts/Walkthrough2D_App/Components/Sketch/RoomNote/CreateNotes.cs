/*
 * Builds, removes and refreshes the 2D note views of a walkthrough structure, one view for each
 * note on its target storey, and refreshes the visible notes only while zooming.
 */
using Scribe.Notes;
using UnityEngine;
using Walkthrough2D;

public class CreateNotes : Walkthrough2D.IGenerateWalkthrough2D, Walkthrough2D.ICleanWalkthrough2D, Walkthrough2D.IUpdateWalkthrough2D {
    SceneNotes sceneNotes { get { return MainSystem.sceneNotes; } }

    public void Generate(W2DStructure structure) {
        foreach (var note in sceneNotes.GetNotesOnStorey(structure.targetStorey)) {
            note.CreateView2D(structure);
            // This must follow CreateView2D, which places the view at the origin; this call
            // restores the note's saved position, scale and angle.
            note.ApplyMetaToTransform();
        }
    }

    public void Clean(W2DStructure structure) {
        // Remove All Note in the Scene
        sceneNotes.RemoveAllVisibleNotes();
    }
    public void Update(W2DStructure structure) {
        if (structure.zoomPanState.isZooming) {
            MainSystem.sceneNotes.UpdateVisibleNotes();
        }
    }
}
