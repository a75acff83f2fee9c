using UnityEngine;

/// <summary>
/// Unit of measurement of the lengths shown to the user (metric or imperial) and their decimal places.
/// Lengths are kept in metres; GetConvertedValue shows them in the current unit, GetBaseMeasurement reads them back.
/// </summary>
public class UnitConversionController : MonoSingleton<UnitConversionController>
{
    const string ROOT_KEY = "UNIT_OF_MEASUREMENT_CONFIG", DECIMAL_ROOT_KEY = "DECIMAL_PLACES_CONFIG", ID_KEY = "ID";

    // index = the UNIT_OF_MEASUREMENT setting
    static readonly string[] unitNames = { "Metres", "Centimetres", "Millimetres", "Feet", "Inches" };
    static readonly string[] unitSymbols = { "m", "cm", "mm", "ft", "in" };
    static readonly float[] unitsPerMetre = { 1f, 100f, 1000f, 1f / 0.3048f, 1f / 0.0254f };
    const int MAX_DECIMAL_PLACES = 4;

    int unitIndex = 0;
    public int decimalPlaces = 2;

    public float GetConvertedValue(float metres)
    {
        return metres * unitsPerMetre[unitIndex];
    }

    public float GetBaseMeasurement(float value)
    {
        return value / unitsPerMetre[unitIndex];
    }

    public string GetCurrentUnit()
    {
        return unitSymbols[unitIndex];
    }

    public static void AssignUnitOFMeasurement(int index)
    {
        Instance.unitIndex = Mathf.Clamp(index, 0, unitSymbols.Length - 1);
    }

    public static void AssignDecimalPlaces(int index)
    {
        Instance.decimalPlaces = Mathf.Clamp(index, 0, MAX_DECIMAL_PLACES);
    }

    /// Options of the unit dropdown: a child per unit, named after it, with its "ID"
    public static DataNode UnitOfMeasurementData()
    {
        DataNode data = DataNode.Create(ROOT_KEY);
        for (int i = 0; i < unitNames.Length; i++)
        {
            DataNode option = DataNode.Create(unitNames[i] + " (" + unitSymbols[i] + ")");
            option.AddChild(IntNode.CreateIntNode(ID_KEY, i));
            data.AddChild(option);
        }
        return data;
    }

    /// Options of the decimal places dropdown: 0 to 4
    public static DataNode DecimalPlacesData()
    {
        DataNode data = DataNode.Create(DECIMAL_ROOT_KEY);
        for (int i = 0; i <= MAX_DECIMAL_PLACES; i++)
        {
            DataNode option = DataNode.Create(i.ToString());
            option.AddChild(IntNode.CreateIntNode(ID_KEY, i));
            data.AddChild(option);
        }
        return data;
    }
}
