/*
 * Highlights a room label by setting its main, metric and imperial TextMeshPro texts to the shared
 * highlight colour. Show saves each text's original colour, and Hide puts those colours back.
 */
using UnityEngine;
using TMPro;

namespace Walkthrough2D
{
    internal class HighlightRoomLabel : IHighlight
    {
        public bool isHighlighted { get; private set; }

        private RoomLabel label;
        private Color32[] colors;
        private const int SIZE = 3;
        /// <summary>
        /// Index 0 holds the main text, index 1 the metric text and index 2 the imperial text. The
        /// colors array uses the same order.
        /// </summary>
        private TextMeshPro[] tmps;

        public HighlightRoomLabel(RoomLabel labels)
        {
            colors = new Color32[SIZE];
            tmps = new TextMeshPro[SIZE];

            label = labels;
            tmps[0] = label.labelTMP;
            tmps[1] = label.metricLabel.labelTMP;
            tmps[2] = label.imperialLabel.labelTMP;

            isHighlighted = false;
        }

        public void Hide()
        {
            // Colours are restored only after a Show. Calling Hide without a Show leaves the texts
            // unchanged.
            if (isHighlighted)
            {
                for (int i = 0; i < SIZE; i++)
                {
                    tmps[i].color = colors[i];
                }
            }

            isHighlighted = false;
        }

        public void Show()
        {
            // Returning early stops a second Show from overwriting the saved originals with the
            // highlight colour.
            if (isHighlighted) return;
            isHighlighted = true;

            for (int i = 0; i < SIZE; i++)
            {
                colors[i] = (Color32)tmps[i].color;
                tmps[i].color = HighlightFinalize.sharedColor;
            }
        }
    }
}
