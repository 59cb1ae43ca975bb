// Stand-in for Unity's UI: Canvas, CanvasGroup, Graphic, Image, Button, layout components, the
// EventSystem raycast over simple rectangles, RectTransformUtility, UnityEvent and TextMeshPro.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        [SerializeField] internal RenderMode mode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] internal int order;
        public RenderMode renderMode { get => mode; set => mode = value; }
        public int sortingOrder { get => order; set => order = value; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        /// <summary>
        /// Empty in this stub, so calling it changes nothing; Unity's version forces every canvas
        /// to update its content at once.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] internal float alphaValue = 1f;
        [SerializeField] internal bool blocks = true;
        [SerializeField] internal bool interactableFlag = true;
        public float alpha { get => alphaValue; set => alphaValue = Mathf.Clamp01(value); }
        public bool blocksRaycasts { get => blocks; set => blocks = value; }
        public bool interactable { get => interactableFlag; set => interactableFlag = value; }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Always returns true and ignores the camera and any rotation, taking the offset from
            // the rect's position divided by its lossy scale; Unity casts through the camera onto
            // the rect's plane and returns false when the point misses that plane.
            var origin = rect.position;
            var scale = rect.lossyScale;
            localPoint = new Vector2((screenPoint.x - origin.x) / scale.x, (screenPoint.y - origin.y) / scale.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => rect.ContainsScreenPoint(screenPoint);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase { }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public int sortingOrder;
        public int depth;
    }

    /// <summary>The one event system: raycasts over every active graphic's rectangle, topmost first.</summary>
    public class EventSystem
    {
        private static readonly EventSystem Instance = new EventSystem();
        public static EventSystem current => Instance;

        /// <summary>
        /// Any active raycast-target graphic in the hierarchy can be hit here, whether or not a
        /// GraphicRaycaster is present; Unity gathers hits only through enabled raycaster modules.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var hits = new List<RaycastResult>();
            int index = 0;
            foreach (var go in World.AllObjects())
                if (go.transform.parent == null) Walk(go.transform, 0, false, eventData.position, hits, ref index);
            raycastResults.AddRange(hits.OrderByDescending(h => h.sortingOrder).ThenByDescending(h => h.depth));
        }

        private static void Walk(Transform t, int order, bool blocked, Vector2 point, List<RaycastResult> hits, ref int index)
        {
            var go = t.gameObject;
            if (!go.activeInHierarchy) return;
            var canvas = go.GetComponent<Canvas>();
            if (canvas != null && t.parent == null) order = canvas.sortingOrder;
            var group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && !group.blocksRaycasts) blocked = true;
            index++;
            if (!blocked)
                foreach (var c in go.components)
                    if (c is UI.Graphic g && g.enabled && g.raycastTarget && g.rectTransform.ContainsScreenPoint(point)
                        && g.IsRaycastLocationValid(point, null))
                    {
                        hits.Add(new RaycastResult { gameObject = go, sortingOrder = order, depth = index });
                        break;
                    }
            foreach (var child in t.children.ToArray())
                Walk(child, order, blocked, point, hits, ref index);
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] internal Color colorValue = Color.white;
        [SerializeField] internal bool raycastTargetFlag = true;
        public virtual Color color { get => colorValue; set => colorValue = value; }
        public bool raycastTarget { get => raycastTargetFlag; set => raycastTargetFlag = value; }
        public RectTransform rectTransform => (RectTransform)transform;
        public virtual void SetAllDirty() { }
        public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera) => true;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        [SerializeField] internal Sprite spriteValue;
        [SerializeField] internal bool preserve;
        public Sprite sprite { get => spriteValue; set => spriteValue = value; }
        public bool preserveAspect { get => preserve; set => preserve = value; }

        public void SetNativeSize()
        {
            if (sprite != null) rectTransform.sizeDelta = sprite.rect.size;
        }
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] internal bool interactableFlag = true;
        public bool interactable { get => interactableFlag; set => interactableFlag = value; }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent _onClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => _onClick; set => _onClick = value; }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // Only the button's own interactable flag is checked here; Unity's Selectable also
            // refuses the click when an enclosing CanvasGroup has interactable turned off.
            if (IsActive() && interactable) onClick.Invoke();
        }
    }

    public sealed class GraphicRaycaster : UIBehaviour { }

    public abstract class LayoutGroup : UIBehaviour
    {
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public sealed class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public sealed class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft, Center }

    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] internal string textValue = "";
        [SerializeField] internal float size = 36f;
        [SerializeField] internal TextAlignmentOptions align = TextAlignmentOptions.TopLeft;
        [SerializeField] internal TMP_FontAsset fontAsset;
        public virtual string text { get => textValue; set => textValue = value ?? ""; }
        public float fontSize { get => size; set => size = value; }
        public TextAlignmentOptions alignment { get => align; set => align = value; }
        public TMP_FontAsset font { get => fontAsset; set => fontAsset = value; }

        /// <summary>A plain estimate: every character is as wide as 0.6 of the font size.</summary>
        public float preferredWidth => text.Length * fontSize * 0.6f;
        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [SerializeField] internal string textValue = "";
        public string text { get => textValue; set => textValue = value ?? ""; }
    }
}
