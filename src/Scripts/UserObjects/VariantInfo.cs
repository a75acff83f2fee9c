using System;

// One variant of a catalogue object (element of SharedObjectInfo.variants, ObjectInfo.variants).
[Serializable]
public class VariantInfo
{
}
