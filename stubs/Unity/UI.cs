// Stand-in for Unity's UI: UnityEngine.Events, UnityEngine.EventSystems (pointer clicks and the
// selection) and UnityEngine.UI (graphics, images, buttons, scroll bars and views, masks, shadows).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.Events {
public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);
public abstract class UnityEventBase { }
public class UnityEvent : UnityEventBase {
  readonly List<UnityAction> listeners = new List<UnityAction>();
  public void AddListener(UnityAction call) => listeners.Add(call);
  public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
}
public class UnityEvent<T0> : UnityEventBase {
  readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
  public void AddListener(UnityAction<T0> call) => listeners.Add(call);
  public void Invoke(T0 arg0) { foreach (var call in listeners.ToArray()) call(arg0); }
}
}

namespace UnityEngine.EventSystems {
public interface IEventSystemHandler { }
public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
public class BaseEventData { }
public class PointerEventData : BaseEventData {
  public enum InputButton { Left = 0, Right = 1, Middle = 2 }
  public InputButton button;
}
public abstract class UIBehaviour : MonoBehaviour { public virtual bool IsActive() => isActiveAndEnabled; }

public class EventSystem : UIBehaviour {
  static EventSystem instance;
  GameObject selected;
  public static EventSystem current => instance;
  public GameObject currentSelectedGameObject => selected ? selected : null;
  public bool alreadySelecting { get; private set; }
  void OnEnable() { if (!instance) instance = this; }
  /// <summary>Deselects the old object and selects the new one, each of its handlers told.</summary>
  public void SetSelectedGameObject(GameObject target) {
    if (alreadySelecting) { Debug.LogWarning("Attempting to select " + target + " while already selecting an object."); return; }
    if (target == currentSelectedGameObject) return;
    alreadySelecting = true;
    try {
      var old = currentSelectedGameObject;
      selected = target;
      if (old) foreach (var handler in old.GetComponents<IDeselectHandler>()) handler.OnDeselect(new BaseEventData());
      if (target) foreach (var handler in target.GetComponents<ISelectHandler>()) handler.OnSelect(new BaseEventData());
    } finally { alreadySelecting = false; }
  }
}
}

namespace UnityEngine.UI {
public class VertexHelper {
  internal readonly List<Vector3> positions = new List<Vector3>();
  internal readonly List<int> indices = new List<int>();
  public void Clear() { positions.Clear(); indices.Clear(); }
  /// <summary>
  /// Only the position is kept in this stub. The colour and uv0 arguments are dropped, whereas
  /// Unity's VertexHelper stores both for each vertex.
  /// </summary>
  public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => positions.Add(position);
  public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
}

public abstract class Graphic : UIBehaviour {
  public Color color = Color.white;
  public Material material;
  public bool raycastTarget = true;
  public RectTransform rectTransform => (RectTransform)transform;
  /// <summary>
  /// The default mesh is empty in this stub, while Unity's Graphic fills a coloured quad covering
  /// its rect.
  /// </summary>
  protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
}
public abstract class MaskableGraphic : Graphic { }

public class Image : MaskableGraphic {
  public enum Type { Simple, Sliced, Tiled, Filled }
  public Sprite sprite, overrideSprite;
  public Type type;
  public bool preserveAspect, fillCenter = true;
  public float pixelsPerUnitMultiplier = 1f;
}

public struct ColorBlock { public Color normalColor, highlightedColor, selectedColor; }
public struct SpriteState { public Sprite disabledSprite; }
public struct Navigation { public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 } public Mode mode; }

public class Selectable : UIBehaviour {
  public enum Transition { None, ColorTint, SpriteSwap, Animation }
  public bool interactable = true;
  public Transition transition = Transition.ColorTint;
  public ColorBlock colors = new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, selectedColor = Color.white };
  public SpriteState spriteState;
  public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
  public Graphic targetGraphic;
  public bool IsInteractable() => interactable;
}

public class Button : Selectable, IPointerClickHandler {
  public class ButtonClickedEvent : Events.UnityEvent { }
  public ButtonClickedEvent onClick = new ButtonClickedEvent();
  /// <summary>A left click runs onClick while the button is active and interactable.</summary>
  public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke(); }
}

public class Scrollbar : Selectable {
  public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
  public class ScrollEvent : Events.UnityEvent<float> { }
  public ScrollEvent onValueChanged = new ScrollEvent();
  public Direction direction;
  float position;
  public float value { get => position; set { var v = Mathf.Clamp01(value); if (v == position) return; position = v; onValueChanged.Invoke(v); } }
  internal void SetValueWithoutNotify(float v) => position = Mathf.Clamp01(v);
}

/// <summary>Moves its content by verticalNormalizedPosition: 1 shows the top, 0 the bottom.</summary>
public class ScrollRect : UIBehaviour {
  public enum MovementType { Unrestricted, Elastic, Clamped }
  public RectTransform viewport, content;
  public bool horizontal = true, vertical = true, inertia = true;
  public MovementType movementType = MovementType.Elastic;
  public float scrollSensitivity = 1f;
  Scrollbar bar;
  /// <summary>
  /// A new scrollbar here leaves the old one's listener attached, whereas Unity removes it from the
  /// previous scrollbar first.
  /// </summary>
  public Scrollbar verticalScrollbar { get => bar; set { bar = value; if (bar) bar.onValueChanged.AddListener(v => verticalNormalizedPosition = v); } }
  float Range => content && viewport ? Mathf.Max(0f, content.rect.height - viewport.rect.height) : 0f;
  public float verticalNormalizedPosition {
    get => Range <= 0f ? 1f : 1f - content.anchoredPosition.y / Range;
    set { if (!content) return; content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - Mathf.Clamp01(value)) * Range); if (bar) bar.SetValueWithoutNotify(value); }
  }
  /// <summary>
  /// This stub has an empty body, while Unity's StopMovement clears the scroll velocity.
  /// </summary>
  public void StopMovement() { }
}

/// <summary>
/// Nothing is clipped in this stub, while Unity's RectMask2D clips its children to its rect.
/// </summary>
public class RectMask2D : UIBehaviour { }

public class Shadow : UIBehaviour {
  public Color effectColor = new Color(0f, 0f, 0f, .5f);
  public Vector2 effectDistance = new Vector2(1f, -1f);
  public bool useGraphicAlpha = true;
}
}
