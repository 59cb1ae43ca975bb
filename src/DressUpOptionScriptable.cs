using UnityEngine;

[System.Serializable]
public class DressUpOption
{
    /// <summary>
    /// Option key, the value compared against the correct-answer fields.
    /// </summary>
    public string key;          // e.g., "long", "short-curly", "shirt"
    public string chineseName;  // e.g., "长直头发"
    public string pinyin;       // e.g., "cháng zhí tóufa"
    public Sprite sprite;
    public Sprite previewSprite;
    /// <summary>
    /// posX, posY and scale place the sprite; scale defaults to 1.
    /// </summary>
    public float posX;
    public float posY;
    public float scale = 1f;
    public AudioClip audio;     // Pre-generated audio
}

[System.Serializable]
public class ColorOption
{
    public string key;            // e.g., "black", "red", "blue", "gray"
    public string chineseName;    // e.g., "黑色"
    public string pinyin;         // e.g., "hēi sè"
    public AudioClip audio;       // Pre-generated audio
    /// <summary>
    /// Defaults to white.
    /// </summary>
    public Color color = Color.white;
}
