// Geometry kind of a catalogue object (SharedObjectInfo.geomType, written as a byte).
public enum ObjectGeomType : byte { Normal, ColumnAsset, ColumnAuto, KitchenBench, Beam, Stairs }
