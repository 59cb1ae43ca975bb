/// <summary>服务端返回的包</summary>
public class VolcengineServerPacket
{
    public VolcenginePacketType type;
    public int sequence;
    /// <summary>
    /// isFinal and sequence are set only for Response packets, and errorCode and errorMessage only
    /// for Error packets.
    /// </summary>
    public bool isFinal;
    public string rawJson;
    public byte[] rawData;
    public int errorCode;
    public string errorMessage;
}
