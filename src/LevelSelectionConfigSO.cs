/*
 * An asset that holds the list of level records.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "LevelSelectionConfig", menuName = "ChineseLearning/LevelSelectionConfig")]
public class LevelSelectionConfigSO : ScriptableObject
{
    public LevelData[] levels;
}
