namespace Tango_AR_3D_Space_Plotter { public abstract class Window3DBuilder { } }
