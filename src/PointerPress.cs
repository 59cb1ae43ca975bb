using UnityEngine;

/// <summary>
/// Reads a pointer press from Input, for panels that close on a press outside them.
/// </summary>
public static class PointerPress
{
    /// <summary>True on the frame the pointer goes down, with its screen position.</summary>
    public static bool TryGetPressPosition(out Vector2 position)
    {
        position = Input.mousePosition;
        return Input.GetMouseButtonDown(0);
    }
}
