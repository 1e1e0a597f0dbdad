// Stand-in for the Unity engine's object model: objects and their lifetime, GameObjects,
// components and the MonoBehaviour lifecycle, Resources, the frame loop (Engine), Time, Input and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
public class Object {
  static int lastId;
  internal static readonly List<Object> Live = new List<Object>();
  static readonly List<Object> pending = new List<Object>();
  [NonSerialized] readonly int id = ++lastId;
  [NonSerialized] internal bool destroyed;
  [NonSerialized] string objectName = "";
  public Object() { Live.Add(this); }
  public string name { get => this is Component c && c.gameObject is object ? c.gameObject.name : objectName; set { if (this is Component c && c.gameObject is object) c.gameObject.name = value; else objectName = value; } }
  public int GetInstanceID() => id;
  public override string ToString() => name;
  public static implicit operator bool(Object o) => o is object && !o.destroyed;
  public static bool operator ==(Object a, Object b) { bool an = !a, bn = !b; return an || bn ? an && bn : ReferenceEquals(a, b); }
  public static bool operator !=(Object a, Object b) => !(a == b);
  public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
  public override int GetHashCode() => id;

  /// <summary>Takes effect at the end of the frame.</summary>
  public static void Destroy(Object target) { if (target && !pending.Contains(target)) pending.Add(target); }
  public static void DestroyImmediate(Object target) { if (target) Kill(target); }
  internal static void FlushDestroyed() { while (pending.Count > 0) { var o = pending[0]; pending.RemoveAt(0); if (o) Kill(o); } }
  /// <summary>
  /// Destroying a Transform destroys its whole GameObject in this stub, unlike Unity, which refuses
  /// to destroy a Transform and logs an error.
  /// </summary>
  static void Kill(Object target) {
    if (target is GameObject go) go.Kill();
    else if (target is Transform t) t.gameObject.Kill();
    else if (target is Component c) c.Kill();
    else target.destroyed = true;
  }
  /// <summary>Drops every object at once, without callbacks, as a scene unload that nothing survives.</summary>
  internal static void DropAll() { foreach (var o in Live) o.destroyed = true; Live.Clear(); pending.Clear(); }

  public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
  public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
  /// <summary>Copies the whole hierarchy; references into the original hierarchy point at the copy.</summary>
  public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object {
    // Only a GameObject or a Component can be cloned here. Any other Object, such as a
    // ScriptableObject, fails this cast, though Unity clones those too.
    var root = original is GameObject g ? g : ((Component)(Object)original).gameObject;
    var map = new Dictionary<Object, Object>();
    var copy = root.CloneTree(map);
    foreach (var pair in map) if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
    copy.name = root.name + "(Clone)";
    if (parent) copy.transform.SetParent(parent, worldPositionStays);
    if (copy.activeInHierarchy) GameObject.Activate(copy);
    return (T)map[original];
  }
  /// <summary>
  /// Every field not marked NonSerialized is copied, private ones included, and delegates are
  /// skipped. Unity copies only public or SerializeField fields.
  /// </summary>
  static void CopyFields(Component from, Component to, Dictionary<Object, Object> map) {
    for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
      foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        if (!field.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(field.FieldType)) field.SetValue(to, Remap(field.GetValue(from), map));
  }
  static object Remap(object value, Dictionary<Object, Object> map) {
    switch (value) {
      case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
      // Each UnityEvent becomes a fresh, empty event, so persistent listeners are lost, unlike
      // Unity, which keeps them on the copy.
      case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
      case Array a: { var c = (Array)a.Clone(); for (int i = 0; i < c.Length; i++) c.SetValue(Remap(c.GetValue(i), map), i); return c; }
      case IList l when value.GetType().IsGenericType: { var c = (IList)Activator.CreateInstance(value.GetType()); foreach (var item in l) c.Add(Remap(item, map)); return c; }
      // A field holding a plain class instance, or a list of them, ends up shared between original
      // and copy, whereas Unity serializes such instances and so duplicates them.
      default: return value;
    }
  }
}

public sealed class GameObject : Object {
  [NonSerialized] internal readonly List<Component> components = new List<Component>();
  [NonSerialized] Transform root;
  bool active = true;
  public GameObject(string name) : this(name, new Type[0]) { }
  public GameObject(string name, params Type[] types) {
    this.name = name;
    Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
    foreach (var t in types) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
  }
  GameObject(bool raw) { }
  public Transform transform => root;
  public bool activeSelf => active;
  public bool activeInHierarchy => active && (!root.parent || root.parent.gameObject.activeInHierarchy);
  void Attach(Component c) { c.gameObject = this; components.Add(c); if (c is Transform t) root = t; }
  public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
  public Component AddComponent(Type type) {
    var c = (Component)Activator.CreateInstance(type, true);
    Attach(c);
    if (activeInHierarchy) c.Wake();
    return c;
  }
  public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
  public T[] GetComponents<T>() => components.OfType<T>().Where(c => (c as Object)).ToArray();
  public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
  public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Subtree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
  public T GetComponentInParent<T>() { for (var t = root; t; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c is object) return c; } return default; }
  public void SetActive(bool value) { if (active != value) Change(this, () => active = value); }

  /// <summary>Runs a change to the hierarchy and the OnEnable/OnDisable (and first Awake) it brings.</summary>
  internal static void Change(GameObject top, Action change) {
    var before = top.Subtree().Select(g => (g, g.activeInHierarchy)).ToList();
    change();
    foreach (var (g, was) in before) {
      if (g.destroyed || was == g.activeInHierarchy) continue;
      if (was) foreach (var c in g.components.ToArray()) { if (c is Behaviour b) b.Disable(); }
      else foreach (var c in g.components.ToArray()) c.Wake();
    }
  }
  internal static void Activate(GameObject top) { foreach (var g in top.Subtree()) if (g.activeInHierarchy) foreach (var c in g.components.ToArray()) c.Wake(); }
  internal IEnumerable<GameObject> Subtree() { yield return this; foreach (var child in root.children.ToArray()) foreach (var g in child.gameObject.Subtree()) yield return g; }
  internal GameObject CloneTree(Dictionary<Object, Object> map) {
    var copy = new GameObject(true) { name = name, active = active };
    map[this] = copy;
    foreach (var c in components) {
      var clone = (Component)Activator.CreateInstance(c.GetType(), true);
      copy.Attach(clone);
      map[c] = clone;
    }
    foreach (var child in root.children) {
      var childCopy = child.gameObject.CloneTree(map);
      childCopy.root.parent = copy.root;
      copy.root.children.Add(childCopy.root);
    }
    return copy;
  }
  internal void Kill() {
    if (destroyed) return;
    if (activeInHierarchy) Change(this, () => active = false);
    foreach (var child in root.children.ToArray()) child.gameObject.Kill();
    foreach (var c in components.ToArray()) c.Kill();
    if (root.parent) root.parent.children.Remove(root);
    destroyed = true;
  }
}

public class Component : Object {
  [NonSerialized] internal GameObject owner;
  [NonSerialized] internal bool awoken, started;
  public GameObject gameObject { get => owner; internal set => owner = value; }
  public Transform transform => owner.transform;
  public T GetComponent<T>() => owner.GetComponent<T>();
  public T[] GetComponents<T>() => owner.GetComponents<T>();
  public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
  public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
  public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
  internal void Wake() {
    if (destroyed) return;
    if (!awoken) { awoken = true; Call("Awake"); }
    if (this is Behaviour b && !destroyed) b.Enable();
  }
  internal void Kill() {
    if (destroyed) return;
    if (this is Behaviour b) b.Disable();
    if (awoken) Call("OnDestroy");
    owner.components.Remove(this);
    destroyed = true;
  }
  static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
  internal static MethodInfo Find(Type type, string name) {
    if (methods.TryGetValue((type, name), out var found)) return found;
    for (var t = type; t != null && found == null; t = t.BaseType)
      found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
    return methods[(type, name)] = found;
  }
  /// <summary>As the engine does, an exception in a message is logged and the frame goes on.</summary>
  internal void Call(string message) {
    var method = Find(GetType(), message);
    if (method == null) return;
    try { method.Invoke(this, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
  }
}

public class Behaviour : Component {
  bool isEnabled = true;
  [NonSerialized] bool live;
  public bool enabled { get => isEnabled; set { if (isEnabled == value) return; isEnabled = value; if (value) { if (awoken && gameObject.activeInHierarchy) Enable(); } else Disable(); } }
  public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;
  internal void Enable() { if (isEnabled && !live) { live = true; Call("OnEnable"); } }
  internal void Disable() { if (live) { live = false; Call("OnDisable"); } }
}

public class MonoBehaviour : Behaviour { }
public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }

public static class Resources {
  /// <summary>Every live object of the type, inactive and not placed ones included.</summary>
  public static T[] FindObjectsOfTypeAll<T>() where T : Object { Object.Live.RemoveAll(o => !o); return Object.Live.OfType<T>().ToArray(); }
}

/// <summary>The engine's player loop; only the example and the tests call it.</summary>
public static class Engine {
  static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
  static int Order(Type t) => orders.TryGetValue(t, out var o) ? o : orders[t] = t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
  static bool Runs(MonoBehaviour b) => b && b.awoken && b.isActiveAndEnabled;
  /// <summary>Start, Update and LateUpdate in execution order, then the deferred destroys; then time moves on by 1/60 s.</summary>
  public static void Frame() {
    Object.Live.RemoveAll(o => !o);
    var behaviours = Object.Live.OfType<MonoBehaviour>().OrderBy(b => Order(b.GetType())).ThenBy(b => b.GetInstanceID()).ToList();
    foreach (var b in behaviours) if (Runs(b) && !b.started) { b.started = true; b.Call("Start"); }
    foreach (var b in behaviours) if (Runs(b) && b.started) b.Call("Update");
    foreach (var b in behaviours) if (Runs(b) && b.started) b.Call("LateUpdate");
    Object.FlushDestroyed();
    Time.frameCount++;
    Time.unscaledTime += Time.unscaledDeltaTime;
    Input.keys.Clear();
  }
  /// <summary>Forgets the whole scene, for a new start in the same process.</summary>
  public static void Reset() { Object.DropAll(); Input.keys.Clear(); Input.mousePosition = new Vector3(-1f, -1f, 0f); }
}

public static class Time {
  public static int frameCount { get; internal set; } = 1;
  public static float unscaledTime { get; internal set; }
  /// <summary>
  /// The step is a fixed 1/60 s whatever the real time, unlike Unity, which measures it between
  /// frames.
  /// </summary>
  public static float unscaledDeltaTime => 1f / 60f;
}

public enum KeyCode { None = 0, Tab = 9, Return = 13, Escape = 27 }

public static class Input {
  internal static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
  /// <summary>Set by the example's pointer; screen pixels.</summary>
  public static Vector3 mousePosition { get; set; } = new Vector3(-1f, -1f, 0f);
  /// <summary>The key counts as down until the end of the next frame.</summary>
  public static void Press(KeyCode key) => keys.Add(key);
  public static bool GetKeyDown(KeyCode key) => keys.Contains(key);
}

public static class Debug {
  public static void Log(object message) => Console.WriteLine(message);
  public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
  public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
}
}
