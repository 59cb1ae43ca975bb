/*
 * Animates one popup label. Show activates it, sets its text, colour and size, places it 30 units
 * above the anchor's screen point and scales it in with DOTween. Update then moves it up and fades
 * it linearly over _duration. At the end it returns to the parent FloatingText pool, or destroys
 * itself if no parent pool is found.
 */
using TMPro;
using UnityEngine;
using DG.Tweening;

public class FloatingTextItem : MonoBehaviour
{
    private TextMeshProUGUI _text;
    private RectTransform _rt;
    private float _elapsed;
    private float _duration;
    private float _floatDistance;
    private Vector2 _startPosition;
    private bool _playing;

    private void Awake()
    {
        _text = GetComponent<TextMeshProUGUI>();
        _rt = GetComponent<RectTransform>();
    }

    public void Show(string text, RectTransform anchor, float duration, float floatDistance, Color color, float fontSize)
    {
        if (!gameObject.activeSelf)
        {
            // On first use, activating also runs Awake, which fills _text and _rt before they are
            // read below.
            gameObject.SetActive(true);
        }
        _text.text = text;
        _text.color = color;
        _text.fontSize = fontSize;
        _duration = duration;
        _floatDistance = floatDistance;
        _elapsed = 0f;
        _playing = true;

        // 定位到 anchor 屏幕坐标上方
        var screenPos = RectTransformUtility.WorldToScreenPoint(null, anchor.position);
        Vector2 localPos;
        var canvas = GetComponentInParent<Canvas>();
        if (canvas != null)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvas.transform as RectTransform, screenPos, null, out localPos);
            _rt.anchoredPosition = localPos + new Vector2(0, 30);
        }
        else
        {
            _rt.position = screenPos + new Vector2(0, 30);
        }

        // Update measures the upward movement from this position.
        _startPosition = _rt.anchoredPosition;

        // 动画：缩放进入
        _rt.localScale = Vector3.zero;
        // OutBack overshoots slightly past full size before settling, over 0.15 seconds.
        _rt.DOScale(Vector3.one, 0.15f).SetEase(Ease.OutBack);
    }

    private void Update()
    {
        if (!_playing) return;

        _elapsed += Time.deltaTime;
        // Example with the defaults of 1.2 s and 60 units: at 0.6 s, t is 0.5, so the label has
        // risen 30 units and its alpha is 0.5.
        float t = _elapsed / _duration;

        // 上飘
        _rt.anchoredPosition = _startPosition + new Vector2(0, _floatDistance * t);

        // 透明度渐隐
        var color = _text.color;
        color.a = 1f - t;
        _text.color = color;

        if (_elapsed >= _duration)
        {
            _playing = false;
            var manager = GetComponentInParent<FloatingText>();
            if (manager != null)
            {
                manager.ReturnToPool(this);
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}
