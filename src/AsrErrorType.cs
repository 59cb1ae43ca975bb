/*
 * Names four error kinds, from a missing microphone device to failed recognition.
 */
using UnityEngine;

public enum AsrErrorType
{
    NoMicDevice,
    MicPermissionDenied,
    NoRecording,
    RecognitionFailed
}
