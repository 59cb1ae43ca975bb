// Builds the objects that the game's scripts look up, as a scene would hold them; art is a blank
// placeholder sprite. Used by the start and by the tests.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class SceneKit
{
    public static GameObject Node(string name, Transform parent, float x = 0, float y = 0, float w = 100, float h = 100, params Type[] components)
    {
        var go = new GameObject(name, components);
        if (parent != null) go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return go;
    }

    public static GameObject Canvas(string name, int sortingOrder = 0)
    {
        var go = Node(name, null, 0, 0, 100, 100, typeof(Canvas));
        go.GetComponent<Canvas>().sortingOrder = sortingOrder;
        return go;
    }

    public static T Add<T>(string name, Transform parent, float x = 0, float y = 0, float w = 100, float h = 100) where T : Component =>
        Node(name, parent, x, y, w, h).AddComponent<T>();

    public static TextMeshProUGUI Text(string name, Transform parent, string text = "", float x = 0, float y = 0, float w = 200, float h = 40)
    {
        var tmp = Add<TextMeshProUGUI>(name, parent, x, y, w, h);
        tmp.text = text;
        return tmp;
    }

    public static Image Image(string name, Transform parent, float x = 0, float y = 0, float w = 100, float h = 100)
    {
        var image = Add<Image>(name, parent, x, y, w, h);
        image.sprite = Placeholder(name);
        return image;
    }

    /// <summary>A button with its Image and a "Label" text child.</summary>
    public static Button Button(string name, Transform parent, string label = "", float x = 0, float y = 0, float w = 160, float h = 60)
    {
        var image = Image(name, parent, x, y, w, h);
        Text("Label", image.transform, label, 0, 0, w, h).raycastTarget = false;
        return image.gameObject.AddComponent<Button>();
    }

    public static Sprite Placeholder(string name) => new Sprite(name);

    /// <summary>Sets serialized fields as the Inspector would: name, value, name, value…</summary>
    public static T Set<T>(this T target, params object[] nameValuePairs)
    {
        for (int i = 0; i < nameValuePairs.Length; i += 2)
            EngineHost.SetField(target, (string)nameValuePairs[i], nameValuePairs[i + 1]);
        return target;
    }

    /// <summary>Text without TextMeshPro's rich-text tags.</summary>
    public static string Plain(string richText) => System.Text.RegularExpressions.Regex.Replace(richText ?? "", "<[^>]+>", "");
}
