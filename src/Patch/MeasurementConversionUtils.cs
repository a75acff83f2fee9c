using UnityEngine;

// Metric/imperial conversions.
public static class MeasurementConversionUtils
{
	const float metresPerFoot = 0.3048f;
	const float inchesPerFoot = 12f;

	// whole feet and the remaining inches of a length in metres
	public static void MeterToFeetInches(float meters, out float feet, out float inches)
	{
		float totalInches = meters / metresPerFoot * inchesPerFoot;
		feet = Mathf.Floor(totalInches / inchesPerFoot);
		inches = totalInches - feet * inchesPerFoot;
	}

	public static float FeetInchesToMeter(float feet, float inches)
	{
		return (feet + inches / inchesPerFoot) * metresPerFoot;
	}

	public static float FeetToInches(float feet)
	{
		return feet * inchesPerFoot;
	}
}
