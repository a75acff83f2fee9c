using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// J44: the site menu's Invite Friends joins the session of the open property (the Photon stand-in's local room, this
// client alone); a door dragged along its wall in the sketch and the undo of that move are then relayed to the room.
[Collection("Host")]
public class MultiplayerTests
{
    /// <summary>
    /// Counts the log lines of one RPC sent to the other players; Multiline makes ^ match at every
    /// line start, so each send counts once.
    /// </summary>
    static int Relayed(System.IO.StringWriter log, string rpc) =>
        Regex.Matches(log.ToString(), "^\\[Log\\] Photon: RPC \"" + rpc + "\" of view \\d+ sent to Others", RegexOptions.Multiline).Count;

    [Fact]
    public void InviteFriendsJoinsTheSessionAndADoorMoveAndItsUndoAreRelayed()
    {
        AppRun.Started((cc, log) =>
        {
          // The connection is static and the Host collection's tests run one after another, so a
          // failed assert must not leave the next test connected.
          try
          {
            AppRun.Room(0f, 0f, 4f, 3f);
            // The south wall: level in z and lying along z 0.
            Wall south = Object.FindObjectsOfType<Wall>().First(w => Mathf.Abs(w.startPt.z - w.endPt.z) < 0.01f && w.startPt.z < 1f);
            Opening opening = OpeningsCatalogueTests.Insert(cc, south, POType.DOOR, "!res-doors/single");
            Host.Step(10);

            Toolbar.siteMenu.menuScroll.content.Find("Invite Friends").GetComponent<APEXButton>().onClick.Invoke();
            Host.Step(3);
            Assert.True(Multiplayer.isConnected);
            Assert.True(Multiplayer.isInRoom);
            Assert.Contains("You are in a multiplayer session as player 1", Object.FindObjectsOfType<Text>(true).Single(t => t.name == "Status" && t.transform.parent.name == "Invite Friends").text);
            Assert.Contains("[Log] Multiplayer: joined the session of \"" + cc.sceneName + "\" as player 1", log.ToString());

            // the door pressed and held in the sketch, then dragged towards 1 m along the wall
            Camera cam = cc.sketch.structure.mainCamera;
            float start = opening.startDist;
            Vector3 from = cam.WorldToScreenPoint(opening.GetCenter());
            Vector3 to = cam.WorldToScreenPoint(opening.GetCenter() + Vector3.right);
            Input.SetMousePosition(from);
            Input.SetMouseButton(0, true);
            // Held 20 frames before moving, then dragged in five even steps to the target.
            Host.Step(20);
            for (int i = 1; i <= 5; i++)
            {
                Input.SetMousePosition(Vector3.Lerp(from, to, i / 5f));
                Host.Step(1);
            }
            Input.SetMouseButton(0, false);
            Host.Step(5);
            Assert.InRange(opening.startDist, start + 0.5f, start + 1.01f);     // moved along the wall (less the drag's start)
            // Exactly one of each over the whole drag: these RPCs go out once, not every frame.
            Assert.Equal(1, Relayed(log, "OnObjectOwnershipLost"));
            Assert.Equal(1, Relayed(log, "OnMultiplayerEvent"));        // the move's undo step

            // Ctrl+Z: the door back, and the undo relayed
            Input.SetKey(KeyCode.LeftControl, true);
            Input.SetKey(KeyCode.Z, true);
            Host.Step(1);
            Input.SetKey(KeyCode.Z, false);
            Input.SetKey(KeyCode.LeftControl, false);
            Host.Step(5);
            Assert.Equal(start, opening.startDist, 2);
            // The undo adds one more OnMultiplayerEvent, making two.
            Assert.Equal(2, Relayed(log, "OnMultiplayerEvent"));

            // Invite Friends again: the panel's Leave ends the session
            Toolbar.siteMenu.menuScroll.content.Find("Invite Friends").GetComponent<APEXButton>().onClick.Invoke();
            Host.Step(2);
            Object.FindObjectsOfType<APEXButton>().Single(b => b.name == "Leave").onClick.Invoke();
            Host.Step(2);
            Assert.False(Multiplayer.isConnected);
            AppRun.NoException(log);
          }
          finally { PhotonNetwork.Disconnect(); }
        }, newScene: true);
    }
    // J44: Shift+F5 plays the Walkthrough scene's recorded Pozyx track (FPS 10, one tag walking 2 m along x at y 1.5 m):
    // the avatar (the scene's player prefab) walks along it; F5 stops the tracking and removes the avatar.
    [Fact]
    public void ShiftF5PlaysTheRecordedTrackWithTheAvatar()
    {
        AppRun.Started((cc, log) =>
        {
            Input.SetKey(KeyCode.LeftShift, true);
            Input.SetKey(KeyCode.F5, true);
            Host.Step(1);
            Input.SetKey(KeyCode.F5, false);
            Input.SetKey(KeyCode.LeftShift, false);
            Host.Step(6);
            // Unity names an instantiated copy with the suffix "(Clone)".
            Transform avatar = Pozyx.self.transform.Find("Avatar(Clone)");
            Assert.NotNull(avatar);
            Assert.True(Pozyx.self.isTracking);
            float x = avatar.position.x;
            for (int i = 0; i < 3; i++)
            {
                Host.Step(6);
                // Worked: the track runs 2 m along x, and each 6-frame step must add more than 5
                // mm.
                Assert.InRange(avatar.position.x, x + 0.005f, 3f);     // on along the track (eased: SmoothDamp), at most to its end
                // The track's y of 1.5 m becomes the scene's z; the avatar keeps height 0.
                Assert.Equal(1.5f, avatar.position.z, 2);
                Assert.Equal(0f, avatar.position.y, 3);
                x = avatar.position.x;
            }

            // F5 without Shift stops the tracking.
            Input.SetKey(KeyCode.F5, true);
            Host.Step(1);
            Input.SetKey(KeyCode.F5, false);
            Host.Step(2);
            Assert.False(Pozyx.self.isTracking);
            Assert.Null(Pozyx.self.transform.Find("Avatar(Clone)"));
            AppRun.NoException(log);
        });
    }
}
