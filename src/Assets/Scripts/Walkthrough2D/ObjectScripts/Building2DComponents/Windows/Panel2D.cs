namespace Tango_AR_3D_Space_Plotter { public class Panel2D { } }
