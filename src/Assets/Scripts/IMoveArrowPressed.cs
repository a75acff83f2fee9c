// Callbacks of the on-screen move arrows (BottomUIController.ListenToMovePress).
public interface IMoveArrowPressed
{
	void OnLeftPressed();
	void OnRightPressed();
	void OnForwardPressed();
	void OnDownwardPressed();
}
