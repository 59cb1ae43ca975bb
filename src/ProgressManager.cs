/*
 * Keeps unlock and completion flags for five levels, plus a bilingual-mode flag, in PlayerPrefs.
 * Every key passes through a mapper supplied by the owner, so each profile gets its own entries.
 * The list is loaded once in the constructor and written back as a bare JSON array after each
 * change.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class LevelSaveData
{
    public int id;
    public bool completed;
    public bool unlocked;
}

public class ProgressManager
{
    private const string LevelsKey = "chinese_map_progress";
    private const string BilingualKey = "bilingual_mode";

    /// <summary>
    /// Used when nothing is stored; only level 1 is listed, and LoadProgress fills in the rest.
    /// </summary>
    private const string DefaultSave = "[{\"id\":1,\"completed\":false,\"unlocked\":true}]";

    private readonly System.Func<string, string> _keyMapper;
    private string UserKey(string baseKey) => _keyMapper?.Invoke(baseKey) ?? baseKey;

    public bool IsBilingual
    {
        get => PlayerPrefs.GetInt(UserKey(BilingualKey), 0) == 1;
        set => PlayerPrefs.SetInt(UserKey(BilingualKey), value ? 1 : 0);
    }

    [System.Serializable]
    private class LevelSaveDataWrapper { public List<LevelSaveData> items; }
    private List<LevelSaveData> _progress;

    public ProgressManager(System.Func<string, string> keyMapper)
    {
        _keyMapper = keyMapper;
        LoadProgress();
    }

    public bool IsLevelUnlocked(int levelId)
    {
        var p = _progress.Find(p => p.id == levelId);
        return p != null && p.unlocked;
    }

    public bool IsLevelCompleted(int levelId)
    {
        var p = _progress.Find(p => p.id == levelId);
        return p != null && p.completed;
    }

    public void CompleteLevel(int levelId)
    {
        // An unknown id changes nothing but still saves; completing level 5 unlocks nothing
        // because no level 6 entry exists.
        var current = _progress.Find(p => p.id == levelId);
        if (current != null)
        {
            current.completed = true;
            
            // Unlock next
            var next = _progress.Find(p => p.id == levelId + 1);
            if (next != null)
            {
                next.unlocked = true;
            }
        }
        SaveProgress();
    }

    public void ResetGame()
    {
        _progress = new List<LevelSaveData>();
        for (int i = 1; i <= 5; i++)
        {
            _progress.Add(new LevelSaveData { id = i, completed = false, unlocked = (i == 1) });
        }
        SaveProgress();
    }

    public void UnlockAll()
    {
        for (int i = 1; i <= 5; i++)
        {
            var p = _progress.Find(p => p.id == i);
            if (p == null)
            {
                p = new LevelSaveData { id = i };
                _progress.Add(p);
            }
            p.unlocked = true;
            p.completed = true;
        }
        SaveProgress();
    }

    private void LoadProgress()
    {
        string json = PlayerPrefs.GetString(UserKey(LevelsKey), DefaultSave);
        try
        {
            // JsonUtility cannot parse a top-level array, so the stored array is wrapped as the
            // items field of an object before parsing.
            _progress = JsonUtility.FromJson<LevelSaveDataWrapper>("{\"items\":" + json + "}")?.items
                         ?? new List<LevelSaveData>();
        }
        catch
        {
            _progress = new List<LevelSaveData>();
        }

        // Ensures ids 1 to 5 exist whatever was stored, even after a parse failure; added entries
        // start locked except level 1.
        for (int i = 1; i <= 5; i++)
        {
            if (!_progress.Exists(p => p.id == i))
            {
                _progress.Add(new LevelSaveData { id = i, completed = false, unlocked = (i == 1) });
            }
        }

        // Saves the defaults on first run so later reads find the key.
        if (!PlayerPrefs.HasKey(UserKey(LevelsKey)))
        {
            SaveProgress();
        }
    }

    private void SaveProgress()
    {
        string json = JsonUtility.ToJson(new LevelSaveDataWrapper { items = _progress });
        // Removes the wrapper again: from {"items":[...]} it keeps only the text from the first [
        // to the last ], the format LoadProgress expects.
        json = json.Substring(json.IndexOf('['), json.LastIndexOf(']') - json.IndexOf('[') + 1);
        PlayerPrefs.SetString(UserKey(LevelsKey), json);
        PlayerPrefs.Save();
    }
}
