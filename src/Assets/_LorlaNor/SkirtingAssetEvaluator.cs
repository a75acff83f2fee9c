using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// Reads the profile of a skirting, cornice or architrave from its asset: one point a line, "x y" (or "x,y") in the
// asset's units, from the wall outwards; lines starting with '#' or "//" are comments. The points are scaled by the
// profile scale; with capBase the profile is closed back to the wall (x = 0) at its base. Results are cached per asset.
public class SkirtingAssetEvaluator
{
    readonly Dictionary<string, Vector2[]> cache = new Dictionary<string, Vector2[]>();

    public Vector2[] GetPoints(TextAsset asset, bool capBase, float scale)
    {
        if (asset == null)
            return null;
        string key = asset.name + "|" + capBase + "|" + scale.ToString(CultureInfo.InvariantCulture) + "|" + asset.text.GetHashCode();
        if (cache.TryGetValue(key, out Vector2[] cached))
            return cached == null ? null : (Vector2[])cached.Clone();

        var points = new List<Vector2>();
        foreach (string rawLine in asset.text.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//"))
                continue;
            string[] parts = line.Split(new[] { ' ', '\t', ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                continue;
            points.Add(new Vector2(x * scale, y * scale));
        }

        Vector2[] result = null;
        if (points.Count >= 2)
        {
            if (capBase && points[0].x != 0f)
                points.Insert(0, new Vector2(0f, points[0].y));
            result = points.ToArray();
        }
        else
        {
            Debug.LogError("SkirtingAssetEvaluator: no profile points in " + asset.name);
        }
        cache[key] = result;
        return result == null ? null : (Vector2[])result.Clone();
    }
}
