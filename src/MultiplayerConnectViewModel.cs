using UnityEngine;

/// <summary>
/// The multiplayer entry of the site menu ("Invite Friends"), which opens the MultiplayerConnectView of the canvas.
/// </summary>
public static class MultiplayerConnectViewModel
{
    private const string inviteFriendsText = "Invite Friends";
    public static string leaveMultiplayerText = "Leave Multiplayer";

    public static void SetupMultiplayerMenuItem(MenuHelper menu, Canvas canvas)
    {
        MultiplayerConnectView view = canvas.GetComponentInChildren<MultiplayerConnectView>();
        if (view == null)
        {
            GameObject holder = new GameObject("MultiplayerConnect");
            RectTransform rect = holder.AddComponent<RectTransform>();
            rect.SetParent(canvas.transform, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = Vector2.zero;
            view = holder.AddComponent<MultiplayerConnectView>();
        }
        menu.AddItem(inviteFriendsText, UITheme.multiplayer_joined.sprite, view.Open);
    }
}
