/*
 * An Image that blocks clicks everywhere except inside the parent HighlightGuide's hole, where
 * raycasts pass through to the UI beneath; without a valid guide it blocks everywhere.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIGuideOverlay : Image
{
    private HighlightGuide _guide;

    protected override void Awake()
    {
        base.Awake();
        _guide = GetComponentInParent<HighlightGuide>();
    }

    public override bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
    {
        if (_guide == null || !_guide.IsValid)
            return true;
        if (_guide.IsPointInHole(screenPoint))
            return false;
        return true;
    }
}
