/*
 * Groups the labels for a room's horizontal and vertical measuring lines. Create makes one
 * LineWidgetMeasurable for each line widget that exists and then creates each label. Destroy and
 * Refresh pass the call to every child held in the list.
 */
using UnityEngine;
using System.Collections.Generic;
using Walkthrough2D.Sketch;

namespace Walkthrough2D {
    public class RoomDimensionsMeasurable : WalkthroughMeasurable {

        private SketchStructure _sketcher;
        private RoomDimensions _roomDimensions;
        /// <summary>
        /// Holds the children that Create, Destroy and Refresh walk through; empty until Create
        /// runs.
        /// </summary>
        private List<LineWidgetMeasurable> _measurables;
        public LineWidgetMeasurable verticalLineMeasurable;
        public LineWidgetMeasurable horizontalLineMeasurable;

        public RoomDimensionsMeasurable(SketchStructure sketcher, RoomDimensions roomDimensions) {
            _sketcher = sketcher;
            _roomDimensions = roomDimensions;

            _measurables = new List<LineWidgetMeasurable>();
        }

        public void Create() {
            // Children are built only here, so the widgets' state at Create decides which labels
            // exist.
            CreateLineWidgetMearuables();

            foreach (LineWidgetMeasurable measure in _measurables) {
                measure.Create();
            }
        }

        public void Destroy() {
            foreach (LineWidgetMeasurable measure in _measurables) {
                measure.Destroy();
            }
            // Clearing the list makes later Refresh calls do nothing until Create runs again.
            _measurables.Clear();
        }

        public void Refresh() {
            foreach (LineWidgetMeasurable measure in _measurables) {
                measure.Refresh();
            }
        }

        void CreateLineWidgetMearuables() {
            // A removed line widget is null, so a room with only its vertical line gets one label,
            // not two.
            if (_roomDimensions.verticalLineWidget != null) {
                verticalLineMeasurable = new LineWidgetMeasurable(_sketcher, _roomDimensions, _roomDimensions.verticalLineWidget);
                _measurables.Add(verticalLineMeasurable);
            }
            if (_roomDimensions.horizontalLineWidget != null) {
                horizontalLineMeasurable = new LineWidgetMeasurable(_sketcher, _roomDimensions, _roomDimensions.horizontalLineWidget);
                _measurables.Add(horizontalLineMeasurable);
            }
        }
    }
}
