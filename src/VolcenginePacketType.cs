/// <summary>
/// Classifies packets as Unknown, Response or Error; Unknown is the default value.
/// </summary>
public enum VolcenginePacketType
{
    Unknown,
    Response,
    Error
}
