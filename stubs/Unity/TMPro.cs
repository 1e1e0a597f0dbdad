// Stand-in for TextMeshPro: text that measures itself (0.5 x fontSize per character wide,
// fontSize high) and the input field with focus, typing, submit and deselect.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro {
public enum TextAlignmentOptions { TopLeft = 257, Left = 4097, Center = 514, MidlineLeft = 4097 | 8192, Right = 4100 }
public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
public class TMP_FontAsset : ScriptableObject { }

public abstract class TMP_Text : MaskableGraphic {
  string value = "";
  public string text { get => value; set { this.value = value ?? ""; havePropertiesChanged = true; } }
  public TMP_FontAsset font;
  public Material fontSharedMaterial;
  public float fontSize = 36f, fontSizeMin, fontSizeMax;
  public bool enableAutoSizing, richText = true;
  public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
  public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
  public FontStyles fontStyle;
  public Vector4 margin;
  public bool havePropertiesChanged { get; set; }
  /// <summary>
  /// This only clears the flag and builds no mesh or glyph layout, unlike TextMeshPro, which
  /// regenerates the mesh here; textBounds is worked out afresh from the string on every read.
  /// </summary>
  public void ForceMeshUpdate() => havePropertiesChanged = false;
  /// <summary>The text's own extent in the rect's space, placed by the horizontal alignment and centred vertically.</summary>
  public Bounds textBounds {
    get {
      var r = rectTransform.rect;
      float width = value.Length * fontSize * .5f, height = value.Length == 0 ? 0f : fontSize;
      var name = alignment.ToString();
      float x = name.Contains("Left") ? r.xMin + margin.x + width / 2f : name.Contains("Right") ? r.xMax - margin.z - width / 2f : r.center.x;
      return new Bounds(new Vector3(x, r.center.y), new Vector3(width, height));
    }
  }
}
public class TextMeshProUGUI : TMP_Text { }

public class TMP_InputField : Selectable, ISelectHandler, IDeselectHandler {
  public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
  public enum ContentType { Standard }
  public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
  public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }
  public class SelectionEvent : UnityEngine.Events.UnityEvent<string> { }
  public OnChangeEvent onValueChanged = new OnChangeEvent();
  public SubmitEvent onSubmit = new SubmitEvent(), onEndEdit = new SubmitEvent();
  public SelectionEvent onSelect = new SelectionEvent(), onDeselect = new SelectionEvent();
  public RectTransform textViewport;
  public TMP_Text textComponent;
  public Graphic placeholder;
  public LineType lineType;
  public ContentType contentType;
  public int characterLimit;
  public bool richText = true, restoreOriginalTextOnEscape = true, customCaretColor;
  public Color caretColor, selectionColor;
  string value = "";
  public bool isFocused { get; private set; }
  /// <summary>Typing: the text changes and onValueChanged runs.</summary>
  public string text { get => value; set { var old = this.value; SetTextWithoutNotify(value); if (this.value != old) onValueChanged.Invoke(this.value); } }
  public void SetTextWithoutNotify(string input) {
    input = input ?? "";
    value = characterLimit > 0 && input.Length > characterLimit ? input.Substring(0, characterLimit) : input;
    if (textComponent) textComponent.text = value;
    if (placeholder) placeholder.enabled = value.Length == 0;
  }
  public void OnSelect(BaseEventData eventData) { if (!IsActive() || !interactable) return; isFocused = true; onSelect.Invoke(value); }
  public void OnDeselect(BaseEventData eventData) => DeactivateInputField();
  public void DeactivateInputField(bool clearSelection = false) { if (!isFocused) return; isFocused = false; onDeselect.Invoke(value); }
  void OnDisable() => DeactivateInputField();
  /// <summary>Return while focused submits and ends the edit.</summary>
  void LateUpdate() { if (isFocused && Input.GetKeyDown(KeyCode.Return)) { onSubmit.Invoke(value); onEndEdit.Invoke(value); } }
}
}
