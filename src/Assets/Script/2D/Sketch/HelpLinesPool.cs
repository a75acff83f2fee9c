/*
 * Holds a list of Vectrosity lines and redraws all of them in 3D through one camera, with one
 * color and one width. Lines are added and removed by reference. Changes made with SetProperties
 * show up only at the next Redraw.
 */
using System.Collections.Generic;
using Vectrosity;
using UnityEngine;
using System;

namespace Walkthrough2D.Sketch
{
    public class HelpLinesPool
    {
        /// <summary>
        /// Static, so SetProperties on any pool changes the width that every pool uses at its next
        /// Redraw.
        /// </summary>
        public static float refWidth = 1.0f;

        private List<VectorLine> _lines;
        private Camera _cam;
        private Color _color = UITheme.help_lines.color;

        public HelpLinesPool(Camera cam)
        {
            _lines = new List<VectorLine>();
            _cam = cam;
        }

        public void SetProperties(Color color, float width)
        {
            _color = color;
            refWidth = width;
        }

        public void AddLine(VectorLine line)
        {
            _lines.Add(line);
        }

        public void RemoveLine(VectorLine line)
        {
            _lines.Remove(line);
        }

        public void RemoveLines(List<VectorLine> lines)
        {
            foreach(var al in lines) {
                RemoveLine(al);
            }
        }

        public void ClearLines()
        {
            _lines.Clear();
        }

        public void Redraw()
        {
            if (_lines.Count < 0) return;
            // Vectrosity must have its 3D camera set before Draw3D is called.
            VectorLine.SetCamera3D(_cam);
            foreach(var line in _lines){
                line.SetWidth(refWidth);
                line.SetColor(_color);
                line.Draw3D();
            }
        }
    }
}
