using UnityEngine;

/// <summary>
/// Keeps the orthographic range of the preview camera in step with the capture aspect ratio:
/// the horizontal ortho extent per unit of vertical ortho size.
/// </summary>
public static class MonoOrthographicRangeHandler
{
    public static void UpdateOrthoWidthPoint()
    {
        Vector2 aspectRatio = AspectRatioHandler.aspectRatio;
        if (aspectRatio.x <= 0f || aspectRatio.y <= 0f)
        {
            return;
        }

        Vector2 range = AspectRatioHandler.orthoPespectiveRatio;
        range.x = aspectRatio.x / aspectRatio.y;
        AspectRatioHandler.orthoPespectiveRatio = range;
    }
}
