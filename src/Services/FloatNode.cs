using System;

/// <summary>
/// DataNode holding a float setting. Lengths are held in metres, the base unit (UnitConversionController shows them).
/// </summary>
[Serializable]
public class FloatNode : DataNode {
    public float FloatValue;

    public static FloatNode CreateFloatNode(string key, float value) {
        return new FloatNode() { key = key, FloatValue = value };
    }

    public void SetFloat(float value) {
        FloatValue = value;
    }

    /// The value in metres
    public float GetBaseUnitValue() {
        return FloatValue;
    }

    /// The value (metres) in the unit shown to the user
    public float GetConvertedUnitValue() {
        return UnitConversionController.Instance.GetConvertedValue(FloatValue);
    }

    public override string ToString() {
        return key + " = " + FloatValue;
    }
}
