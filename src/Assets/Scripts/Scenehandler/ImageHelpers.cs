/*
 * Composites top over bottom into a new texture using the standard "over" alpha formula. Top is
 * first edited in place so its pure-black pixels become transparent, then it is sampled shifted
 * right by a centring offset.
 */
using UnityEngine;

public static class ImageHelpers
{
    public static Texture2D AlphaBlend(this Texture2D bottom, Texture2D top)
    {
        for (int x = 0; x < top.width; x++)
        {
            for (int y = 0; y < top.height; y++)
            {
                Color colorTOP = top.GetPixel(x, y);
                // Only exact black is keyed out; near-black pixels stay opaque, and the change
                // persists in top itself.
                if (colorTOP == Color.black)
                {
                    colorTOP.a = 0;
                    top.SetPixel(x, y, colorTOP);
                }
            }
        }

        // Half the width difference centres bottom's columns within top: for example, a screen
        // width of 1920 and a width of 1440 give 240, so bottom x=0 reads top x=240.
        int wdithDiff = (Screen.width - AspectRatioHandler.width) / 2;
        var blendTexture = new Texture2D(bottom.width, bottom.height);

        for (int x = 0; x < bottom.width; x++)
        {
            int imgX = x + wdithDiff;
            for (int y = 0; y < bottom.height; y++)
            {
                Color bgColor = bottom.GetPixel(x, y);
                Color wmColor = top.GetPixel(imgX, y);

                float invPower = 1 - wmColor.a;
                float compositeAlpha = wmColor.a + invPower * bgColor.a;
                Color blendPixel = (wmColor * wmColor.a + bgColor * bgColor.a * invPower) / compositeAlpha;

                blendPixel.a = compositeAlpha;
                blendTexture.SetPixel(x, y, blendPixel);
            }
        }

        blendTexture.Apply();

        return blendTexture;
    }
}
