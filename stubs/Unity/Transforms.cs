// Stand-in for the Unity engine's transforms: the parent/child tree with sibling order, world
// position, rotation about z and scale through the parents, RectTransform layout against the
// parent's rect, and the screen-space overlay Canvas whose world units are screen pixels.
using System;
using System.Collections.Generic;

namespace UnityEngine {
public class Transform : Component {
  [NonSerialized] internal Transform parentTransform;
  [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
  internal Vector3 local;
  Quaternion localRot = Quaternion.identity;
  Vector3 scale = Vector3.one;
  public Transform parent { get => parentTransform; internal set => parentTransform = value; }
  public int childCount => children.Count;
  public Transform GetChild(int index) => children[index];
  public Transform Find(string path) {
    Transform at = this;
    foreach (var part in path.Split('/')) { at = at.children.Find(c => c.name == part); if (!at) return null; }
    return at;
  }
  public int GetSiblingIndex() => parent ? parent.children.IndexOf(this) : 0;
  /// <summary>
  /// A transform without a parent keeps no sibling order in this stub: GetSiblingIndex gives 0 and
  /// SetSiblingIndex does nothing, unlike Unity, where root objects are ordered within their scene.
  /// </summary>
  public void SetSiblingIndex(int index) { if (!parent) return; parent.children.Remove(this); parent.children.Insert(Math.Max(0, Math.Min(index, parent.children.Count)), this); }
  public void SetAsFirstSibling() => SetSiblingIndex(0);
  public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
  public void SetParent(Transform p) => SetParent(p, true);
  public void SetParent(Transform p, bool worldPositionStays) {
    Vector3 world = position, lossy = lossyScale;
    var worldRot = rotation;
    GameObject.Change(gameObject, () => {
      if (parent) parent.children.Remove(this);
      parent = p;
      if (p) p.children.Add(this);
    });
    if (!worldPositionStays) return;
    var parentScale = p ? p.lossyScale : Vector3.one;
    localScale = new Vector3(lossy.x / parentScale.x, lossy.y / parentScale.y, lossy.z / parentScale.z);
    rotation = worldRot;
    position = world;
  }
  public virtual Vector3 localPosition { get => local; set => local = value; }
  public Quaternion localRotation { get => localRot; set => localRot = value; }
  public Vector3 localScale { get => scale; set => scale = value; }
  public Vector3 position { get => parent ? parent.TransformPoint(localPosition) : localPosition; set => localPosition = parent ? parent.InverseTransformPoint(value) : value; }
  public Quaternion rotation { get => parent ? parent.rotation * localRot : localRot; set => localRot = new Quaternion { angle = value.angle - (parent ? parent.rotation.angle : 0f) }; }
  public Vector3 lossyScale { get { var p = parent ? parent.lossyScale : Vector3.one; return new Vector3(p.x * scale.x, p.y * scale.y, p.z * scale.z); } }
  public Vector3 TransformVector(Vector3 v) { var own = localRot.Rotate(new Vector3(v.x * scale.x, v.y * scale.y, v.z * scale.z)); return parent ? parent.TransformVector(own) : own; }
  public Vector3 TransformPoint(Vector3 p) { var own = localPosition + localRot.Rotate(new Vector3(p.x * scale.x, p.y * scale.y, p.z * scale.z)); return parent ? parent.TransformPoint(own) : own; }
  public Vector3 InverseTransformPoint(Vector3 world) {
    var p = (parent ? parent.InverseTransformPoint(world) : world) - localPosition;
    p = new Quaternion { angle = -localRot.angle }.Rotate(p);
    return new Vector3(p.x / scale.x, p.y / scale.y, scale.z == 0f ? 0f : p.z / scale.z);
  }
}

public sealed class RectTransform : Transform {
  Vector2 min = new Vector2(.5f, .5f), max = new Vector2(.5f, .5f), pivotPoint = new Vector2(.5f, .5f), anchored, size = new Vector2(100f, 100f);
  public Vector2 anchorMin { get => min; set => min = value; }
  public Vector2 anchorMax { get => max; set => max = value; }
  public Vector2 pivot { get => pivotPoint; set => pivotPoint = value; }
  public Vector2 anchoredPosition { get => anchored; set => anchored = value; }
  public Vector2 sizeDelta { get => size; set => size = value; }
  Rect ParentRect => parent is RectTransform p ? p.rect : new Rect();
  /// <summary>Where the pivot sits, in the parent's space, with a zero anchoredPosition.</summary>
  Vector2 AnchorPoint { get { var p = ParentRect; return new Vector2(p.xMin + p.width * (min.x + (max.x - min.x) * pivotPoint.x), p.yMin + p.height * (min.y + (max.y - min.y) * pivotPoint.y)); } }
  public Rect rect { get { var p = ParentRect; float w = (max.x - min.x) * p.width + size.x, h = (max.y - min.y) * p.height + size.y; return new Rect(-pivotPoint.x * w, -pivotPoint.y * h, w, h); } }
  public override Vector3 localPosition { get { var a = AnchorPoint; return new Vector3(a.x + anchored.x, a.y + anchored.y, local.z); } set { anchored = (Vector2)value - AnchorPoint; local.z = value.z; } }
  public Vector2 offsetMin { get => anchored - Vector2.Scale(size, pivotPoint); set { var d = value - offsetMin; size -= d; anchored += Vector2.Scale(d, Vector2.one - pivotPoint); } }
  public Vector2 offsetMax { get => anchored + Vector2.Scale(size, Vector2.one - pivotPoint); set { var d = value - offsetMax; size += d; anchored += Vector2.Scale(d, pivotPoint); } }
  public void GetWorldCorners(Vector3[] corners) {
    var r = rect;
    corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
    corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
  }
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
public class Camera : Behaviour { }
public sealed class Canvas : Behaviour { public RenderMode renderMode; public Camera worldCamera; }

public static class RectTransformUtility {
  /// <summary>Overlay canvases only: a screen point is a world point there.</summary>
  public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint) {
    // The camera argument is ignored and the result is always true in this stub. Unity uses the
    // camera to cast the screen point onto the rect's plane for camera and world-space canvases,
    // and returns false when the point misses that plane.
    localPoint = rect.InverseTransformPoint(screenPoint);
    return true;
  }
}
}
