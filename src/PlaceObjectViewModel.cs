/// <summary>
/// The place-objects panel as the toolbar sees it: its tabs, by index
/// </summary>
public static class PlaceObjectViewModel
{
    public enum Tab { Furniture }
}
