
/// <summary>
/// Holds an event's byte code, content object and sender id, filled in by the constructor.
/// </summary>
public class PhotonEvent
{
    public byte code;
    public object content;
    public int senderId;


    public PhotonEvent(byte _code, ref object _content, int _senderId)
	{
        code     = _code;
        content  = _content;
        senderId = _senderId;
	}
}
