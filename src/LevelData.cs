/*
 * A serializable record of one level's names, descriptions, pinyin, and unlocked and completed
 * flags.
 */
using System;
using UnityEngine;

[Serializable]
public class LevelData
{
    public int id;
    public string name;
    public string nameEn;
    public string description;
    public string descriptionEn;
    public bool completed;
    public bool unlocked;
    public string pinyin;

    public LevelData(int id, string name, string nameEn, string description, string descriptionEn, string pinyin, bool unlocked)
    {
        this.id = id;
        this.name = name;
        this.nameEn = nameEn;
        this.description = description;
        this.descriptionEn = descriptionEn;
        this.pinyin = pinyin;
        this.unlocked = unlocked;
        // Every new instance starts as not completed; only unlocked comes from the caller.
        this.completed = false;
    }
}
