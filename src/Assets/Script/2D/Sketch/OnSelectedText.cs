/*
 * Runs each frame while a note is selected and keeps the note line pointing from the note's screen
 * position to its room. On a click release outside the UI that lands on the note's touch area, it
 * opens the sketch edit panel for that note and then removes the selection. Notes with no info, or
 * notes marked as coming from a portal, stop before the edit step.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Walkthrough2D.Sketch
{
    public class OnSelectedText : IUpdateWalkthrough2D
    {
        public void Update(W2DStructure structure)
        {

            Note selectedNote = MainSystem.sceneNotes.selectedNote;
            if (selectedNote == null)
                return;

            InputState input = structure.input;
            var noteLine = MainSystem.sceneNotes.noteLine;
            // The note line is updated before any click checks, so it follows the note on frames
            // that have no click.
            noteLine.SetRoom(selectedNote.room, structure.mainCamera);

            Vector3 screenPoint = InputStateExtension.GetScreenClickPosition(structure, selectedNote.viewContainer.position);
            noteLine.SetFrom(screenPoint);
            
            if(!input.clickEnd)
                return;

            if(input.clickCycleOverUI)
                return;

            NoteInfo info = selectedNote.info;
            if(info == null)
                return; //very rare

            if (info.isFromPortal)
                return;
            
            if (!selectedNote.GetSelectable().touch.IsTouched(input.clickCurrentWorldPosition))
                return;

            // The callback captures these locals rather than MainSystem.sceneNotes.selectedNote,
            // so it keeps referring to this note after RemoveSelectedNote.
            Note2DView notesView = selectedNote.notes2DView;

            //edit
            EditCustomNote.ShowAsSketchEdit((resultInfo) => {

                Note currentNote = selectedNote;

                if(notesView != null) {
                    notesView.UpdateFromNoteInfo();
                    if(Application.platform == RuntimePlatform.WebGLPlayer && MainSystem.shared.portalHandler != null && MainSystem.shared.portalHandler.IsPortal)
                    {
                        //this action is being applied using data from @EditCustomNote.cs
                        string callBackJson = JsonUtility.ToJson(new NoteDataExport()
                        {                            
                            action = "Edit Note Content",
                            noteType = info.type,
                            noteTitle = info.title,
                            noteContent = info.content,
                            noteStorey = currentNote.storey.ToString(),
                            associatedRoom = currentNote.room != null ? currentNote.room.ToString() : "Null",
                            transactionDateTime = DateTime.Now.ToString()
                        });
                    }
                }

            }, info);

            // This runs as soon as ShowAsSketchEdit returns, whenever the callback itself fires.
            MainSystem.sceneNotes.RemoveSelectedNote();
        }
    }

}
