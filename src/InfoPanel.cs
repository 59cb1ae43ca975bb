using UnityEngine;

/// <summary>
/// The level 2 info panel; the scene holds its content, and no script drives it.
/// </summary>
public class InfoPanel : MonoBehaviour
{
}
