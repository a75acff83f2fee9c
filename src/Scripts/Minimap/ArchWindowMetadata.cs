using UnityEngine;

// The layout of a window in its opening: the window type and how many panes it has across.
public sealed class ArchWindowMetadata
{
    public Opening opening { get; private set; }
    public ArchWindowPrototype type { get; private set; }
    public int panelCount { get; private set; }

    public static ArchWindowMetadata Create(Opening opening, ArchWindowPrototype type, int panelCount)
    {
        if (panelCount <= 0)
            panelCount = type != null ? Mathf.Max(1, type.panelCount) : 1;
        return new ArchWindowMetadata { opening = opening, type = type, panelCount = panelCount };
    }
}
