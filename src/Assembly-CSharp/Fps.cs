/*
 * Shows a frame rate averaged over up to the last second, plus screen, DPI, device and canvas
 * scale data, in a Text label each frame. Timestamps of the last 20 frames sit in a ring buffer.
 * Each Update advances the index to the oldest slot, skips stored times older than one second and
 * divides the remaining span by the number of frame intervals it covers. While Time.timeScale is
 * not 1, "Pause" replaces the figure and no timestamp is stored. A second line adds multiplayer
 * state when logging is on and a connection exists.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class Fps : MonoBehaviour {
    public Text text;
    private DateTime[] prevTimes = new DateTime[20];
    private int timeIndex = 0;
    /// <summary>
    /// 1000 * 10000 ticks of 100 ns is 10,000,000 ticks, one second, the averaging window.
    /// </summary>
    readonly TimeSpan maxDuration = new TimeSpan(1000 * 10000 * 1);

    void Start() {
        prevTimes[0] = DateTime.Now;
        // Tick 0 is far in the past, so these unfilled slots are always skipped by the window
        // test.
        for (int i = 1; i < prevTimes.Length; i++)
            prevTimes[i] = new DateTime(0);
    }

    void Update() {
        if (Time.timeScale == 1) {

            DateTime   now = DateTime.Now;
            DateTime   earliest = now - maxDuration;
            // After this step timeIndex names the oldest slot, which is overwritten with now
            // further down.
            timeIndex = Utils.IncMod(timeIndex, prevTimes.Length);

            int     i = timeIndex;
            int     n = prevTimes.Length;
            // Starting at the oldest slot, the span to now covers n intervals (20 at first). Each
            // stale entry skipped drops one interval. With n at 1, i is the previous frame and the
            // span is a single frame.
            for (; n > 1; n--) {
                if (prevTimes[i] >= earliest)
                    break;
                i = Utils.IncMod(i, prevTimes.Length);
            }

            TimeSpan   span = now - prevTimes[i];
            // For example, at 60 frames per second all 20 entries are within one second, span is
            // about 0.333 s, 0.333 / 20 = 1/60 s, and fps is 60.
            float   timeSpan = (float) span.TotalSeconds / n;

            prevTimes[timeIndex] = now;

            float   fps = 1f / timeSpan;

            string  listFormat;
            if (fps >= 10)
                listFormat = "f0";
            else if (fps > 1)
                listFormat = "f1";
            else
                listFormat = "f2";

			text.text = "FPS: " + fps.ToString(listFormat);
		} else {
			text.text = "Pause";
		}

		text.text += ", " + Screen.width + "x" + Screen.height + ", DPI " + Screen.dpi + "->" + UIHelper.dpi + ", " + SystemInfo.deviceModel + ", SF: " + UIHelper.canvasScaleFactor;

        var myCameraController = CameraController.self;
        text.text += "\n";
        if (myCameraController.logMultiplayer != LogMultiplayer.OFF && Multiplayer.isConnected)
        {
            text.text += ", player " + PhotonNetwork.player.ID + " " + (Multiplayer.isMaster ? "master" : "slave") + ", stateId " + UndoAction.stateId + ", nextId " + Multiplayer.nextNetId;

            if (Multiplayer.isMaster)
            {
                text.text += ", activePlayer " + Multiplayer.self.activePlayerId;
            }
        }
    }
}
