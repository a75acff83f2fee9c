// Stand-in for the legacy Google Cardboard SDK's Cardboard class: there is no headset here, so the back button is
// pressed only when a host (a test or the start) says so.
public class Cardboard
{
    public static Cardboard SDK { get; } = new Cardboard();

    /// <summary>
    /// Stays set until cleared, unlike the SDK's one-frame flag.
    /// </summary>
    public bool BackButtonPressed { get; set; }
}
