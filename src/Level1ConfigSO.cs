using UnityEngine;

/// <summary>
/// Ordered list of step assets for level 1.
/// </summary>
[CreateAssetMenu(fileName = "Level1Config", menuName = "ChineseLearning/Level1 Config")]
public class Level1ConfigSO : ScriptableObject
{
    public Level1StepSO[] steps;
}
