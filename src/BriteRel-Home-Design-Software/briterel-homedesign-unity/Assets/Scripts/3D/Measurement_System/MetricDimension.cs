/*
 * Stores a width and height in metres, parses them from text like "3.50m x 2.00m max" and formats
 * them back. Each setter marks the values as changed, so GetStringEquivalent rebuilds its cached
 * string only after a change or when the irregular-room flag differs from the last call.
 */
using System;
using System.Linq;

public class MetricDimension {
    private float _width;
    public float width { 
        get { return _width; }
        set { _width = value; hasValueChange = true; }
    }
    private float _height;
    public float height {
        get { return _height; }
        set { _height = value; hasValueChange = true; }
    }

    private bool hasValueChange = false;
    private bool cachedIsIrregular = false;
    private string cachedStringEquivalent = null;

    /// <summary>
    /// Letters after the digit pattern are copied literally, so width 3.5 and height 2 format as
    /// "3.50m max x 2.00m max".
    /// </summary>
    private const string MAX_FORMAT = "{0:0.00m max} x {1:0.00m max}";
    private const string DEFAULT_FORMAT = "{0:0.00m} x {1:0.00m}";

    public MetricDimension() { 
        width = height = 0.0f;
        cachedStringEquivalent = null;
        hasValueChange = cachedIsIrregular = false;
    }

    public static MetricDimension Parse(string value) { 
        string[] splits = {"",""};
        int split_index = 0;
        char last = value.LastOrDefault();
        // Adding a closing 'm' makes sure the last number is followed by a separator and gets
        // captured by the loop below.
        if (!last.Equals('m')) { 
            value += "m";
        }
        // "max" is removed before "x"; otherwise "ma" would remain and its 'm' would split off an
        // empty number.
        value = value.Replace("max", "");
        value = value.Replace("x", "");
        value = value.Replace(" ", "");
        value = value.Trim();
        int start_index = 0;
        // Each 'm' ends one number, so "3.5m2m" yields "3.5" and "2".
        for (int i = 0; i < value.Length; i++) {
            char current = value[i];
            if(current.Equals('m')) { 
                splits[split_index] = value.Substring(start_index, (i - start_index));
                split_index++;
                start_index = i + 1;
            }
        }

        if (string.IsNullOrEmpty(splits[0])) { 
            splits[0] = "0";
        }
        if (string.IsNullOrEmpty(splits[1])) { 
            splits[1] = "0";
        }
        return new MetricDimension() {
            width = (float)Convert.ToDecimal(splits[0]), 
            height = (float)Convert.ToDecimal(splits[1])
        };
    }

    public bool Equals(MetricDimension dimension) { 
        return width == dimension.width && height == dimension.height;
    }

    public string GetStringEquivalent(bool isIrregularRoom=false) {
        // The cached text is reused only if no setter has run and the same format flag is
        // requested.
        if (!hasValueChange && cachedStringEquivalent != null && cachedIsIrregular == isIrregularRoom) return cachedStringEquivalent;
        
        string _format_ = isIrregularRoom ? MAX_FORMAT : DEFAULT_FORMAT;

        this.cachedStringEquivalent = string.Format(_format_, width, height);
        cachedIsIrregular = isIrregularRoom;
        hasValueChange = false;

        return cachedStringEquivalent;
    }
}
