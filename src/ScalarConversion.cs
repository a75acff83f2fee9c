/*
 * Formats floats as text with a unit suffix and converts between centimetres, inches, screen
 * pixels and world units. Pixel conversions go through UIHelper.dpi. World conversions go through
 * WorldToPixel, which gives a camera's pixels per world unit. The unit suffix and the default
 * decimal places come from the UnitConversionController singleton.
 */
using UnityEngine;

internal static class ScalarConversion
{
    private const float INCH_TO_CM = 2.54f;
    private const float INCH_TO_MM = 25.4f;
    private const float CM_TO_INCH = 1 / INCH_TO_CM;

    public const string decimalFormat = "f2";
    public const float decimalEps = 0.01f;
    private const int DEFAULT_UNIT = 2;

    public static string ShowAsUnitSq(this float scalar)
    {
        // This resolves to the parameterless ShowAsUnit, because C# prefers the overload that
        // needs no omitted optional arguments, so the controller's decimal places apply.
        return scalar.ShowAsUnit() + "²";
    }

    public static string ShowAsUnit(this float scalar)
    {
        return scalar.ShowAsDecimal() + MonoSingleton<UnitConversionController>.Instance.GetCurrentUnit();
    }

    public static string ShowAsDecimal(this float scalar)
    {
        int decimalPlaces = MonoSingleton<UnitConversionController>.Instance.decimalPlaces;
        return scalar.ToString("f" + decimalPlaces);
    }

    /// <summary>
    /// Here unit is used as the decimal count of the f format; for example, 3.14159 with unit 2
    /// gives "3.14" followed by the current unit suffix.
    /// </summary>
    public static string ShowAsUnit(this float scalar, int unit = DEFAULT_UNIT)
    {
        return scalar.ShowAsDecimal(unit) + MonoSingleton<UnitConversionController>.Instance.GetCurrentUnit();
    }

    public static string ShowAsDecimal(this float scalar, int unit = DEFAULT_UNIT)
    {
        string format = "f" + unit;
        return scalar.ToString(format);
    }

    public static string ShowAsUnitRealValue(this float scalar)
    {
        // Uses the default ToString, so the value isn't rounded to a fixed number of decimals.
        return scalar.ToString() + MonoSingleton<UnitConversionController>.Instance.GetCurrentUnit();
    }

    public static float CentimeterToPixels(float cm)
    {
        // For example, 2.54 cm is 1 inch, which at 96 dpi gives 96 pixels.
        return InchesToPixels(cm * CM_TO_INCH);
    }

    public static float InchesToPixels(float inches)
    {
        return (inches * UIHelper.dpi);
    }

    public static float InchesToUnityDistance(this Walkthrough2D.MmCamera camera, float inches)
    {
        // Inches times dpi give pixels, and dividing by pixels per world unit gives world units.
        // Dividing by WorldToPixel first gives the same product.
        return InchesToPixels(inches / camera.unityCamera.WorldToPixel());
    }

    public static float CentimeterToUnityDistance(this Walkthrough2D.MmCamera camera, float centimetres)
    {
        return InchesToUnityDistance(camera, centimetres * CM_TO_INCH);
    }

    public static float UnityDistanceToCentimeter(this Walkthrough2D.MmCamera camera, float worldDistance)
    {
        return camera.unityCamera.UnityDistanceToCentimeter(worldDistance);
    }

    public static float UnityDistanceToCentimeter(this Camera camera, float worldDistance)
    {
        return camera.UnityDistanceToInches(worldDistance) * INCH_TO_CM;
    }

    public static float UnityDistanceToMillimeter(this Camera camera, float worldDistance)
    {
        return camera.UnityDistanceToInches(worldDistance) * INCH_TO_MM;
    }

    public static float UnityDistanceToInches(this Camera camera, float worldDistance)
    {
        // WorldToPixel is called without a distance, so a perspective camera throws here.
        return PixelsToInches(worldDistance * camera.WorldToPixel());
    }

    public static float PixelsToInches(float pixels)
    {
        return pixels / UIHelper.dpi;
    }

    public static float PixelsToCentimeters(float pixels)
    {
        return PixelsToInches(pixels) * INCH_TO_CM;
    }

    public static float WorldToPixel(this Camera camera, float? distanceFromCam = null)
    {
        float pixelHeight = Screen.height / 2.0f;
        // orthographicSize is half the view height in world units, so half the screen height
        // divided by it gives pixels per unit, which is then scaled by the viewport's height
        // fraction. For example, a 1080 px screen with size 5 and a full rect gives 108.
        if (camera.orthographic)
            return pixelHeight / camera.orthographicSize * camera.rect.height;

        // For a perspective camera, the view height at distance d is 2·d·tan(fov/2), so the screen
        // height divided by it gives pixels per unit at that depth.
        if (distanceFromCam.HasValue)
            return Screen.height / (2.0f * distanceFromCam.Value * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad)) * camera.rect.height;

        throw new System.Exception("No Supported state of Camera World to Pixel");
    }

    public static float UnitsPerPixel(this Camera cam)
    {
        // This is the world distance between screen points (0,0) and (1,0), which lie one pixel
        // apart horizontally.
        Vector3 origin = cam.ScreenToWorldPoint(Vector3.zero);
        Vector3 imgOneUnit = cam.ScreenToWorldPoint(Vector3.right);
        return Vector3.Distance(origin, imgOneUnit);
    }

    public static float PixelsPerUnit(this Camera cam)
    {
        return 1.0f / cam.UnitsPerPixel();
    }
}
