// Stand-in for the Unity engine's UI (canvas, uGUI, events, event system, TextMesh Pro): stores what is set, draws nothing; not the real engine.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine {
 public enum TextAnchor { MiddleCenter = 4 }
 public enum HorizontalWrapMode { Wrap }
 public enum VerticalWrapMode { Truncate }
 public sealed class Canvas : Behaviour {
  public bool overrideSorting { get; set; }
  public int sortingOrder { get; set; }
 }
 public sealed class CanvasGroup : Behaviour { public bool blocksRaycasts { get; set; } = true; }
}

namespace UnityEngine.Events {
 public delegate void UnityAction();
 public abstract class UnityEventBase { }
 public class UnityEvent : UnityEventBase {
  readonly List<UnityAction> calls = new();
  public void AddListener(UnityAction call) => calls.Add(call);
  public void RemoveAllListeners() => calls.Clear();
  public void Invoke() { foreach (var call in calls.ToArray()) call(); }
 }
}

namespace UnityEngine.UI {
 public class Graphic : MonoBehaviour {
  public Color color { get; set; } = Color.white;
  public bool raycastTarget { get; set; } = true;
 }
 public class Text : Graphic {
  public string text { get; set; } = "";
  public TextAnchor alignment { get; set; }
  public HorizontalWrapMode horizontalOverflow { get; set; }
  public VerticalWrapMode verticalOverflow { get; set; }
  public int fontSize { get; set; } = 14;
  public Font font { get; set; }
 }
 public class Image : Graphic { public Sprite sprite { get; set; } }
 public class Selectable : MonoBehaviour { public bool interactable { get; set; } = true; }
 public class Button : Selectable {
  public class ButtonClickedEvent : UnityEvent { }
  public ButtonClickedEvent onClick { get; set; } = new();
 }
 /// <summary>
 /// A plain settable flag here, while in Unity isFocused is read-only and follows the field's
 /// actual keyboard focus.
 /// </summary>
 public class InputField : Selectable { public bool isFocused { get; set; } }
}

namespace UnityEngine.EventSystems {
 public interface IEventSystemHandler { }
 public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
 public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
 public struct RaycastResult { public GameObject gameObject; }
 public class PointerEventData {
  public PointerEventData(EventSystem eventSystem) { }
  public RaycastResult pointerCurrentRaycast { get; set; }
 }
 public class EventSystem : MonoBehaviour {
  public static EventSystem current { get; set; }
  public GameObject currentSelectedGameObject { get; set; }
 }
}

namespace TMPro {
 public class TMP_Text : UnityEngine.UI.Graphic { public string text { get; set; } = ""; }
 /// <summary>
 /// As with InputField, a settable flag here, while TextMesh Pro's isFocused is read-only and set
 /// by the field itself.
 /// </summary>
 public class TMP_InputField : UnityEngine.UI.Selectable { public bool isFocused { get; set; } }
}
