using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Beginner guide: a dimming overlay (UIGuideOverlay) over the whole screen with a hole over the
/// target, so that a press inside the hole reaches the UI below and anywhere else is blocked, and
/// a hint text placed below the target.
/// </summary>
public class HighlightGuide : MonoBehaviour
{
    [SerializeField] private CanvasGroup _canvasGroup;
    [SerializeField] private RectTransform _hintText;

    private RectTransform _target;
    private Vector2 _padding;
    private Action _onDismiss;

    /// <summary>True while the guide is showing and its target still exists.</summary>
    public bool IsValid => _target != null && gameObject.activeInHierarchy;

    public void SetTarget(RectTransform target, float padX, float padY)
    {
        _target = target;
        _padding = new Vector2(padX, padY);
    }

    /// <summary>Places the hint text centred below the anchor, spacing units under its bottom edge.</summary>
    public void AlignTextBelowTarget(RectTransform anchor, float spacing)
    {
        if (_hintText == null || anchor == null) return;
        var corners = new Vector3[4];
        anchor.GetWorldCorners(corners);
        float halfHeight = _hintText.rect.height * _hintText.lossyScale.y * 0.5f;
        _hintText.position = new Vector3((corners[0].x + corners[3].x) * 0.5f, corners[0].y - spacing - halfHeight, 0f);
    }

    public void SetDismissCallback(Action onDismiss) { _onDismiss = onDismiss; }

    public void Show(float fadeSeconds)
    {
        gameObject.SetActive(true);
        StopAllCoroutines();
        StartCoroutine(Fade(fadeSeconds));
    }

    public void Dismiss()
    {
        gameObject.SetActive(false);
        _target = null;
        var callback = _onDismiss;
        _onDismiss = null;
        callback?.Invoke();
    }

    /// <summary>Whether a screen point falls inside the target grown by the padding.</summary>
    public bool IsPointInHole(Vector2 screenPoint)
    {
        if (_target == null) return false;
        var corners = new Vector3[4];
        _target.GetWorldCorners(corners);
        return screenPoint.x >= corners[0].x - _padding.x && screenPoint.x <= corners[2].x + _padding.x
            && screenPoint.y >= corners[0].y - _padding.y && screenPoint.y <= corners[2].y + _padding.y;
    }

    private IEnumerator Fade(float seconds)
    {
        if (_canvasGroup == null) yield break;
        float t = 0f;
        while (t < seconds)
        {
            _canvasGroup.alpha = Mathf.Clamp01(t / seconds);
            t += Time.deltaTime;
            yield return null;
        }
        _canvasGroup.alpha = 1f;
    }
}
