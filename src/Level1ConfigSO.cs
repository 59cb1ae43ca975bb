/*
 * Asset holding the ordered array of step assets for level 1.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Level1Config", menuName = "ChineseLearning/Level1 Config")]
public class Level1ConfigSO : ScriptableObject
{
    [Header("Steps (11 total)")]
    public Level1StepSO[] steps;
}
