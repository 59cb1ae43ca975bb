/// <summary>
/// Declares speech output: Speak text with an optional speaker, Stop, IsSpeaking, SetRate.
/// </summary>
public interface IChineseTts
{
    void Speak(string text, string speaker = null);

    void Stop();

    bool IsSpeaking { get; }

    void SetRate(float rate);
}
