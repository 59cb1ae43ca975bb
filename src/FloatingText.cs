/*
 * Keeps one persistent overlay canvas that pools FloatingTextItem objects for popup text. The
 * static Show methods create the host object on first use; its Awake registers it as the single
 * instance and builds the canvas, a template if none is assigned, and _poolSize inactive copies.
 * Each Show takes a pooled item or makes a new one and hands it the text, anchor and timing, and
 * the item calls ReturnToPool when its animation ends.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System.Collections.Generic;

public class FloatingText : MonoBehaviour
{
    [SerializeField] private GameObject _prefab;

    private static FloatingText _instance;
    private Canvas _canvas;

    public static void Show(string text, RectTransform anchor)
    {
        Show(text, anchor, Color.yellow, 28f);
    }

    public static void Show(string text, RectTransform anchor, Color color, float fontSize)
    {
        if (_instance == null)
        {
            var go = new GameObject("FloatingText");
            // AddComponent runs Awake at once on this active object, which assigns _instance
            // before the next line uses it.
            go.AddComponent<FloatingText>();
        }
        _instance.ShowInternal(text, anchor, color, fontSize);
    }

    [SerializeField] private int _poolSize = 8;
    [SerializeField] private float _duration = 1.2f;
    [SerializeField] private float _floatDistance = 60f;

    private Queue<FloatingTextItem> _pool = new Queue<FloatingTextItem>();

    private void Awake()
    {
        if (_instance != null && _instance != this)
        {
            // A second copy destroys itself so that only the first instance stays.
            Destroy(gameObject);
            return;
        }
        _instance = this;
        DontDestroyOnLoad(gameObject);

        _canvas = GetComponent<Canvas>();
        if (_canvas == null)
        {
            _canvas = gameObject.AddComponent<Canvas>();
        }
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 100 draws the popups above canvases that have a lower order.
        _canvas.sortingOrder = 100;
        gameObject.AddComponent<GraphicRaycaster>();

        // 如果未设置 prefab，自动创建一个挂在当前对象上作为模板
        if (_prefab == null)
        {
            _prefab = new GameObject("FloatTextPrefab");
            // Kept inactive so the template never shows and its copies start inactive too.
            _prefab.SetActive(false);
            var rt = _prefab.AddComponent<RectTransform>();
            rt.sizeDelta = new Vector2(200, 40);
            var text = _prefab.AddComponent<TextMeshProUGUI>();
            text.fontSize = 28;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.yellow;
            _prefab.AddComponent<FloatingTextItem>();
            DontDestroyOnLoad(_prefab);
            _prefab.transform.SetParent(transform);
        }

        // 预创建对象池
        for (int i = 0; i < _poolSize; i++)
        {
            var go = Instantiate(_prefab, transform);
            var item = go.GetComponent<FloatingTextItem>();
            item.gameObject.SetActive(false);
            _pool.Enqueue(item);
        }
    }

    private void ShowInternal(string text, RectTransform anchor, Color color, float fontSize)
    {
        var item = GetOrCreateItem();
        item.Show(text, anchor, _duration, _floatDistance, color, fontSize);
    }

    private FloatingTextItem GetOrCreateItem()
    {
        if (_pool.Count > 0)
        {
            return _pool.Dequeue();
        }
        // 池空时动态扩展
        var go = Instantiate(_prefab, transform);
        return go.GetComponent<FloatingTextItem>();
    }

    public void ReturnToPool(FloatingTextItem item)
    {
        item.gameObject.SetActive(false);
        _pool.Enqueue(item);
    }
}
