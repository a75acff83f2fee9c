using UnityEngine;

namespace Tango_AR_3D_Space_Plotter
{
    /// <summary>
    /// One window pane of a window builder: its base line across the floor plan (storey space).
    /// </summary>
    public class Panel2D
    {
        public LineXZ line;

        public Panel2D(Vector3 start, Vector3 end)
        {
            line = LineXZ.Create(start, end);
        }
    }
}
