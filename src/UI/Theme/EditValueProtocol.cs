using System.Globalization;

// Typed-value protocol of an APEXInputField: the field shows a number with a unit; finalValue is the number
// the user typed, without the unit.
public class EditValueProtocol
{
	public readonly string unit;
	public string finalValue = string.Empty;

	public EditValueProtocol(string unit)
	{
		this.unit = unit ?? string.Empty;
	}

	public void Update(string text)
	{
		string value = (text ?? string.Empty).Trim();
		if (unit.Length > 0 && value.EndsWith(unit))
			value = value.Substring(0, value.Length - unit.Length).Trim();
		float number;
		finalValue = float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
			? number.ToString(CultureInfo.InvariantCulture) : value;
	}
}
