public class PolyMesh { }
