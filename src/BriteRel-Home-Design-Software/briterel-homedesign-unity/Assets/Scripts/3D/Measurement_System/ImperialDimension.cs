/*
 * Converts a room's width and height between text in feet and inches and four numeric fields.
 * Parse reads text such as 12' 6" x 10' 3" into the fields, Validate carries whole feet out of the
 * inches, and GetStringEquivalent writes the fields back in the same shape, optionally with "max"
 * markers, which Parse strips again.
 */
using System;

public class ImperialDimension  {
    public float w_feet;
    public float w_inches;
    public float h_feet;
    public float h_inches;

    public ImperialDimension() { 
        this.w_feet = this.h_feet = 0;
        this.w_inches = this.h_inches = 0;
    }

    public static ImperialDimension Parse(string value) {
        string[] splits = new string[4];
        int split_index = 0;
        // Foot and inch marks both become x, and the original x separator and the spaces are
        // removed, so 12' 6" x 10' 3" becomes 12x6x10x3x.
        value = value.Replace("max", "");
        value = value.Replace("x", "");
        value = value.Replace("\"", "x");
        value = value.Replace("'", "x");
        value = value.Replace(" ", "");
        value = value.Trim();
        int start_index = 0;
        // Each x closes one token, in the order width feet, width inches, height feet, height
        // inches; any text after the last x is dropped.
        for (int i = 0; i < value.Length; i++) { 
            if(value[i].Equals('x')) { 
                splits[split_index] = value.Substring(start_index, (i - start_index));
                split_index++;
                start_index = i + 1;
            }
        }

        // Slots with no token default to 0, so 12' alone parses as 12 feet with every other field
        // 0.
        if (string.IsNullOrEmpty(splits[0])) { 
            splits[0] = "0";
        }
        if (string.IsNullOrEmpty(splits[1])) { 
            splits[1] = "0";
        }
        if (string.IsNullOrEmpty(splits[2])) { 
            splits[2] = "0";
        }
        if (string.IsNullOrEmpty(splits[3])) { 
            splits[3] = "0";
        }
        return new ImperialDimension() {
            w_feet = (float)Convert.ToDecimal(splits[0]), 
            w_inches = (float)Convert.ToDecimal(splits[1]),
            h_feet = (float)Convert.ToDecimal(splits[2]),
            h_inches = (float)Convert.ToDecimal(splits[3])
        };
    }

    /// <summary>
    /// convert the feet to inches and vice versa
    /// </summary>
    public void Validate() { 
        w_inches = (float)Math.Round(w_inches + MeasurementConversionUtils.FeetToInches(w_feet));  // whole inches, so that 11.7" carries into the feet
        h_inches = (float)Math.Round(h_inches + MeasurementConversionUtils.FeetToInches(h_feet));
        // For a total of 74 inches this gives 6.1667 feet; the fraction 0.1667 is removed to leave
        // 6 feet and is multiplied by 12 to give back 2 inches.
        w_feet = w_inches / 12.0f;
        w_inches = w_feet % 1.0f;
        w_feet -= w_inches;
        w_inches *= 12.0f;
        h_feet = h_inches / 12.0f;
        h_inches = h_feet % 1.0f;
        h_feet -= h_inches;
        h_inches *= 12.0f;
    }

    public string GetStringEquivalent(bool isIrregularRoom=false) {
        string format = isIrregularRoom ? "{0:0}' {1:0}\" max x {2:0}' {3:0}\" max" : "{0:0}' {1:0}\" x {2:0}' {3:0}\"";
        return string.Format(format, w_feet, w_inches, h_feet, h_inches);
    }
    public bool Equals(ImperialDimension dimension) { 
        return w_feet == dimension.w_feet && w_inches == dimension.w_inches && h_feet == dimension.h_feet && h_inches == dimension.h_inches;
    }
}
