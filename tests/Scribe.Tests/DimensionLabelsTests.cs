using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using Xunit;
using static PlanSketchEditTests;

// The dimension labels of walls whose sides change at a corner that they share with a moved wall.
[Collection("Host")]
public class DimensionLabelsTests
{
    // A tap beside the room (the selection's own labels go), then every wall side's label reads its side's length.
    static void LabelsRead(CameraController cc)
    {
        // (8, 9) is clear of the room, so the tap clears the selection.
        Tap(Screen(cc, new Vector3(8f, 0f, 9f)));
        foreach (DimensionObject label in DimensionObject.pool.GetAllActiveItems())
        {
            WallSide side = ((WallsideMeasurable)label.metaData.measurable).wallSide;
            // The wall's description is put in front of both values, so a failure names the wall.
            Assert.Equal(side.wall.description + " " + side.Length().ToString("F2") + "m", side.wall.description + " " + label.unitText.text);
        }
    }

    // J33/J34: as a guest, a drawn 4 m x 3 m room's north-east corner dragged to (5, 3.5) (the south and west walls'
    // sides change at their corners with the east and north walls), the west wall curved 0.6 m out (the south and north
    // walls' sides change) and the south wall dragged 0.5 m south (the north wall's room side follows the curve's end):
    // after each, every label reads its side's length; the north wall's room side label then opens the dimension edit
    // view with that side's length, and a typed 4.5 makes it 4.5 m long.
    [Fact]
    public void LabelsOfWallsWhoseSidesChangeAtASharedCornerShowTheirNewLengths()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            // Only log text written after this point is checked for errors at the end.
            int start = log.ToString().Length;
            DrawRoom(cc);
            // A tap on the east wall shows its joint handles; the one with z above 2 is the corner
            // at (4, 3).
            Tap(Screen(cc, new Vector3(4f, 0f, 0.6f)));
            Drag(cc, cc.sketch.structure.widgets.Single(w => w.type == WidgetType.JointHandle && w.GetPos().z > 2f).GetPos(), new Vector3(5f, 0f, 3.5f));
            LabelsRead(cc);
            Tap(Screen(cc, new Vector3(0f, 0f, 1.5f)));
            SelectionMenuTests.Press("WallCurve");
            Vector3 from = cc.sketch.structure.widgets.Single(w => w.type == WidgetType.CurveHandle).GetPos();
            from.y = 0f;
            Drag(cc, from, from + new Vector3(-0.6f, 0f, 0f));
            LabelsRead(cc);
            Tap(Screen(cc, new Vector3(2f, 0f, 0f)));
            Drag(cc, new Vector3(2f, 0f, 0f), new Vector3(2f, 0f, -0.5f));
            LabelsRead(cc);

            // Of the labels north of z = 2, the lowest is the north wall's room side, which lies
            // south of its outer side.
            DimensionObject label = DimensionObject.pool.GetAllActiveItems().Where(d => d.transform.position.z > 2f).OrderBy(d => d.transform.position.z).First();
            WallSide side = ((WallsideMeasurable)label.metaData.measurable).wallSide;
            Tap(Screen(cc, label.transform.position));
            Transform view = cc.newCanvas.transform.Find("DimensionEditView(Clone)");
            UnityEngine.UI.InputField field = view.GetComponentInChildren<APEXInputField>().inputField;
            // The edit view shows the length to 3 decimals.
            Assert.Equal(side.Length().ToString("F3"), field.text);
            AppRun.Type(field, "4.5");
            // The typed length takes effect only when ToggleEnd gets a pointer click.
            ExecuteEvents.Execute(view.Find("DimensionPanel/ToggleEnd").gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            Host.Step(5);
            Assert.Equal(4.5f, side.Length(), 3);
            LabelsRead(cc);
            AppRun.NoException(log);
            Assert.DoesNotContain("[Error]", log.ToString().Substring(start));
        });
    }
}
