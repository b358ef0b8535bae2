// Stand-in for the game engine's object model: objects, game objects, components and behaviours; Instantiate copies a hierarchy, Destroy runs at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

public class Object
{
    static int lastId;
    readonly int id = Interlocked.Increment(ref lastId);
    string objectName = "";
    internal bool destroyed;

    public virtual string name { get => objectName; set => objectName = value; }
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => id;
    /// <summary>
    /// The type appears by its short name here. Unity prints its own types with the namespace, as
    /// in UnityEngine.GameObject.
    /// </summary>
    public override string ToString() => name + " (" + GetType().Name + ")";

    static bool Alive(Object o) => o is not null && !o.destroyed;
    // A destroyed object compares equal to null.
    public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => Alive(o);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
    public override int GetHashCode() => id;

    public static T Instantiate<T>(T original) where T : Object => Copier.Copy(original, null, null, default);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Copier.Copy(original, parent, null, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        => Copier.Copy(original, null, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        => Copier.Copy(original, parent, position, rotation);

    public static void Destroy(Object obj) { if (obj is not null) EngineLoop.destroyQueue.Add(obj); }
    /// <summary>
    /// This does nothing here because this stub has no scene loading. Unity moves the target's root
    /// object into a scene that is kept across loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    // Live objects on active game objects; hidden never-saved objects (templates) are left out.
    public static T[] FindObjectsOfType<T>() where T : Object
    {
        var found = new List<T>();
        // Only game objects and their components are searched, so a ScriptableObject type finds
        // nothing here. Unity also returns loaded ScriptableObject instances.
        foreach (var go in GameObject.all)
        {
            if ((go.hideFlags & HideFlags.DontSave) != 0 || !go.activeInHierarchy) continue;
            if (go is T g) found.Add(g);
            foreach (var c in go.components) if (c is T t) found.Add(t);
        }
        return found.ToArray();
    }

    public static T FindObjectOfType<T>() where T : Object
    {
        var all = FindObjectsOfType<T>();
        return all.Length > 0 ? all[0] : null;
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    bool active = true;

    public Transform transform { get; }

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        all.Add(this);
    }

    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (active == value) return;
        var was = activeInHierarchy;
        active = value;
        if (was != activeInHierarchy) Life.ActiveChanged(this, value);
    }

    internal void SetActiveQuietly(bool value) => active = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.gameObject = this;
        components.Add(c);
        if (activeInHierarchy) Life.Wake(c);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (var c in components) if (c is T t) return t;
        return default;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        var found = GetComponentsInChildren<T>(includeInactive);
        return found.Length > 0 ? found[0] : default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        if (includeInactive || activeInHierarchy) Collect(this, includeInactive, found);
        return found.ToArray();
    }

    static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
    {
        foreach (var c in go.components) if (c is T t) found.Add(t);
        foreach (var child in go.transform.children)
            if (includeInactive || child.gameObject.activeSelf) Collect(child.gameObject, includeInactive, found);
    }

    public T GetComponentInParent<T>()
    {
        for (var t = transform; t is not null; t = t.parent)
        {
            var c = t.gameObject.GetComponent<T>();
            if (c != null) return c;
        }
        return default;
    }
}

public class Component : Object
{
    internal bool awoken;
    internal bool started;

    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

    // Engine hook: runs when the component is really destroyed.
    internal virtual void Destroyed() { }
}

public class Behaviour : Component
{
    bool on = true;

    public bool enabled
    {
        get => on;
        set
        {
            if (on == value) return;
            on = value;
            if (awoken && gameObject.activeInHierarchy) Life.Call(this, value ? "OnEnable" : "OnDisable");
        }
    }

    public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartRoutine(this, routine);
    public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    public void StopCoroutine(IEnumerator routine) => EngineLoop.StopRoutines(this, routine);
}

// Finds and runs the magic methods (Awake, Start, Update, ...) and keeps the object life cycle.
static class Life
{
    static readonly Dictionary<(Type, string), MethodInfo> methods = new();

    internal static MethodInfo Find(Type type, string name)
    {
        if (methods.TryGetValue((type, name), out var m)) return m;
        for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
        return methods[(type, name)] = m;
    }

    internal static object Call(Component c, string name)
    {
        if (c is not MonoBehaviour) return null;
        var m = Find(c.GetType(), name);
        if (m == null) return null;
        try { return m.Invoke(c, null); }
        catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        catch (Exception e) { Report(e); }
        return null;
    }

    internal static void Report(Exception e) => Console.WriteLine("[error] " + e);

    internal static void Wake(Component c)
    {
        if (!c.awoken)
        {
            c.awoken = true;
            Call(c, "Awake");
        }
        if (c is Behaviour b && b.enabled && !c.destroyed && c.gameObject.activeInHierarchy) Call(c, "OnEnable");
    }

    internal static void ActiveChanged(GameObject go, bool nowActive)
    {
        foreach (var c in go.components.ToArray())
        {
            if (nowActive) Wake(c);
            else if (c.awoken && c is Behaviour b && b.enabled)
            {
                Call(c, "OnDisable");
                if (c is MonoBehaviour mb) EngineLoop.StopRoutines(mb, null);
            }
        }
        foreach (var child in go.transform.children.ToArray())
            if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, nowActive);
    }

    internal static void DestroyNow(Object o)
    {
        if (o.destroyed) return;
        switch (o)
        {
            case GameObject go:
                foreach (var c in go.components.ToArray()) Kill(c);
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                go.transform.parent?.children.Remove(go.transform);
                go.destroyed = true;
                GameObject.all.Remove(go);
                break;
            // Destroying a Transform removes its whole game object here. Unity refuses to destroy
            // a Transform and logs an error instead.
            case Transform t:
                DestroyNow(t.gameObject);
                break;
            case Component c:
                Kill(c);
                c.gameObject.components.Remove(c);
                break;
            default:
                o.destroyed = true;
                break;
        }
    }

    static void Kill(Component c)
    {
        if (c.destroyed) return;
        if (c.awoken)
        {
            if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Call(c, "OnDisable");
            Call(c, "OnDestroy");
        }
        if (c is MonoBehaviour mb) EngineLoop.StopRoutines(mb, null);
        c.Destroyed();
        c.destroyed = true;
    }
}

// Instantiate: copies a game object hierarchy with copies of its components. Fields are copied
// memberwise (arrays, lists and the game's own serializable classes are copied too, other
// reference types keep the new component's own value; [NonSerialized] fields are skipped), and
// references into the copied hierarchy point to the copies.
#pragma warning disable SYSLIB0050 // the copy follows the serialization markers
static class Copier
{
    const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static T Copy<T>(T original, Transform parent, Vector3? position, Quaternion rotation) where T : Object
    {
        var root = original as GameObject ?? ((Component)(Object)original).gameObject;
        var map = new Dictionary<Object, Object>();
        var copy = CopyTree(root, map);
        foreach (var (from, to) in map)
            if (from is Component c && from is not Transform) CopyFields(c, (Component)to, map);
        if (parent is not null) copy.transform.SetParent(parent, false);
        if (position.HasValue)
        {
            copy.transform.position = position.Value;
            copy.transform.rotation = rotation;
        }
        if (copy.activeInHierarchy) Life.ActiveChanged(copy, true);
        return (T)map[original];
    }

    static GameObject CopyTree(GameObject from, Dictionary<Object, Object> map)
    {
        // The copy keeps the original's name, while Unity adds " (Clone)" to the name of the
        // copied root.
        var go = new GameObject(from.name);
        go.SetActiveQuietly(from.activeSelf);
        map[from] = go;
        map[from.transform] = go.transform;
        go.transform.localPosition = from.transform.localPosition;
        go.transform.localRotation = from.transform.localRotation;
        go.transform.localScale = from.transform.localScale;
        foreach (var c in from.components)
        {
            if (c is Transform) continue;
            var n = (Component)Activator.CreateInstance(c.GetType(), true);
            n.gameObject = go;
            go.components.Add(n);
            map[c] = n;
        }
        foreach (var child in from.transform.children)
            CopyTree(child.gameObject, map).transform.SetParent(go.transform, false);
        return go;
    }

    static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        for (var t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            CopyDeclared(t, from, to, map);
        if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
    }

    static void CopyDeclared(Type t, object from, object to, Dictionary<Object, Object> map)
    {
        // Private fields without a serialization attribute are copied here as well. Unity's
        // Instantiate copies only serialized fields and leaves the others at the values the new
        // component was constructed with.
        foreach (var f in t.GetFields(Fields))
            if (!f.IsNotSerialized && TryCopy(f.GetValue(from), map, out var v)) f.SetValue(to, v);
    }

    static bool TryCopy(object v, Dictionary<Object, Object> map, out object result)
    {
        result = v;
        switch (v)
        {
            case null or string or ValueType:
                return true;
            case Object o:
                result = map.TryGetValue(o, out var m) ? m : o;
                return true;
            case Array a:
                var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (var i = 0; i < a.Length; i++) arr.SetValue(TryCopy(a.GetValue(i), map, out var e) ? e : a.GetValue(i), i);
                result = arr;
                return true;
            case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (var item in list) copy.Add(TryCopy(item, map, out var e2) ? e2 : item);
                result = copy;
                return true;
            case Delegate:
                return false;
        }
        var type = v.GetType();
        if (!type.IsSerializable || (type.Namespace ?? "").StartsWith("System")) return false;
        result = memberwise.Invoke(v, null);
        for (var t = type; t != null && t != typeof(object); t = t.BaseType) CopyDeclared(t, v, result, map);
        return true;
    }
}
