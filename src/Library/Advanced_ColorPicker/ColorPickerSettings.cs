/*
 * Defines two bit-flag enums naming colour channels across RGB, HSV and HSL, the second also
 * covering alpha, so sets of channels combine with | and are tested with &.
 */
using System;

namespace AdvancedColorPicker {
    //Denotes which trackers (HSV/RGB) are enabled for the current script instance
    [System.Flags]
    public enum ColorType
    {
        /// <summary>
        /// 2 &lt;&lt; n gives 2, 4, 8 and so on up to 512, so each channel here has the same value
        /// as its namesake in ColorValueType, and the value 1 matches no member.
        /// </summary>
        RGB_R = 2 << 0,
        RGB_G = 2 << 1,
        RGB_B = 2 << 2,
        HSV_H = 2 << 3,
        HSV_S = 2 << 4,
        HSV_V = 2 << 5,
        HSL_H = 2 << 6,
        HSL_S = 2 << 7,
        HSL_L = 2 << 8
    }

    [System.Flags]
    public enum ColorValueType
    {
        Alpha = 1 << 0,
        RGB_R = 1 << 1,
        RGB_G = 1 << 2,
        RGB_B = 1 << 3,
        HSV_H = 1 << 4,
        HSV_S = 1 << 5,
        HSV_V = 1 << 6,
        HSL_H = 1 << 7,
        HSL_S = 1 << 8,
        HSL_L = 1 << 9
    }
}
