// A stand-in for the Unity engine (UnityEngine), not Unity itself: only the members that src/ and
// the host call. Objects and components with their messages (Awake, OnEnable, Start), coroutines,
// Invoke, Destroy at the end of the frame, Instantiate, a frame step that the host calls,
// PlayerPrefs kept in a file, and an AudioSource that plays no sound but keeps what it was told.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine;

public class Object
{
    public string name;
    internal bool destroyed;

    // As in Unity, a destroyed object compares equal to null.
    public static bool operator ==(Object a, Object b) =>
        a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    public static void Destroy(Object obj) => Engine.doomed.Add((GameObject)obj);

    // A copy of the object with its children, its components and their field values, under parent.
    public static GameObject Instantiate(GameObject original, Transform parent)
    {
        var copy = new GameObject(original.name) { activeSelf = original.activeSelf };
        copy.transform.parent = parent;
        foreach (var component in original.components)
            if (component is not Transform) copy.Add(component.Clone());
        foreach (Transform child in original.transform) Instantiate(child.gameObject, copy.transform);
        return copy;
    }
}

public class Sprite : Object { }
public class AudioClip : Object { }
public class ScriptableObject : Object { }

public class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    public Transform transform { get; }
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy =>
        activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public GameObject(string name)
    {
        this.name = name;
        Engine.objects.Add(this);
        transform = new Transform();
        Add(transform);
    }

    public T AddComponent<T>() where T : Component, new() => (T)Add(new T());

    internal Component Add(Component component)
    {
        component.gameObject = this;
        components.Add(component);
        Engine.Send(component, "Awake");
        if (activeInHierarchy) Engine.Send(component, "OnEnable");
        Engine.starts.Add(component);
        return component;
    }

    public void SetActive(bool value)
    {
        if (activeSelf == value) return;
        activeSelf = value;
        if (activeInHierarchy) Enable();
    }

    void Enable()
    {
        foreach (var component in components.ToArray()) Engine.Send(component, "OnEnable");
        foreach (Transform child in transform)
            if (child.gameObject.activeSelf) child.gameObject.Enable();
    }

    public T GetComponent<T>() where T : Component => (T)components.Find(c => c is T);

    // Itself first, then its children.
    public T GetComponentInChildren<T>() where T : Component
    {
        T found = GetComponent<T>();
        foreach (Transform child in transform)
            if (found is null) found = child.gameObject.GetComponentInChildren<T>();
        return found;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    internal virtual Component Clone() => (Component)MemberwiseClone();
}

public class Transform : Component, IEnumerable
{
    readonly List<Transform> children = new List<Transform>();
    Transform parentTransform;

    public Transform parent
    {
        get => parentTransform;
        set
        {
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
        }
    }

    public IEnumerator GetEnumerator() => children.GetEnumerator();
}

public class MonoBehaviour : Component
{
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var coroutine = new Coroutine { routine = routine };
        Engine.coroutines.Add(coroutine);
        Engine.Resume(coroutine); // runs to its first yield at once
        return coroutine;
    }

    public void StopCoroutine(Coroutine routine) => routine.done = true;

    public void Invoke(string methodName, float time) =>
        Engine.invokes.Add((this, methodName, Engine.time + time));
}

public class Coroutine
{
    internal IEnumerator routine;
    internal bool done;
    internal int frame;   // the frame it last ran in
    internal double until; // the time it waits for
}

public class WaitForSeconds
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

// The engine's loop: the host builds a scene after NewScene and calls Frame with each frame's seconds.
public static class Engine
{
    internal static readonly List<GameObject> objects = new List<GameObject>();
    internal static readonly List<Component> starts = new List<Component>();
    internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
    internal static readonly List<(Component target, string method, double time)> invokes =
        new List<(Component, string, double)>();
    internal static readonly List<GameObject> doomed = new List<GameObject>();
    internal static double time;
    static int frameCount;

    // True while a coroutine runs (a line typing, a fade).
    public static bool Busy => coroutines.Count > 0;

    // Destroys the scene that was loaded, as loading another scene does in Unity.
    public static void NewScene()
    {
        foreach (var gameObject in objects.ToArray()) Kill(gameObject);
        objects.Clear();
        starts.Clear();
        coroutines.Clear();
        invokes.Clear();
        doomed.Clear();
    }

    public static void Frame(float seconds)
    {
        frameCount++;
        Time.deltaTime = seconds;
        time += seconds;
        foreach (var component in starts.ToArray())
        {
            if (!component.gameObject.activeInHierarchy) continue;
            starts.Remove(component);
            Send(component, "Start");
        }
        foreach (var coroutine in coroutines.ToArray())
            if (!coroutine.done && coroutine.frame < frameCount && time >= coroutine.until) Resume(coroutine);
        coroutines.RemoveAll(c => c.done);
        foreach (var call in invokes.ToArray())
        {
            if (time < call.time) continue;
            invokes.Remove(call);
            Send(call.target, call.method);
        }
        foreach (var gameObject in doomed)
        {
            gameObject.transform.parent = null;
            Kill(gameObject);
        }
        doomed.Clear();
    }

    static void Kill(GameObject gameObject)
    {
        gameObject.destroyed = true;
        foreach (var component in gameObject.components) component.destroyed = true;
        foreach (Transform child in gameObject.transform) Kill(child.gameObject);
    }

    // Calls a message method (public or private) found by name; as in Unity, an exception is
    // logged and the game goes on.
    internal static void Send(Component target, string message)
    {
        var method = target.GetType().GetMethod(message,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
        try { method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
        catch (Exception e) { Console.WriteLine(e); }
    }

    internal static void Resume(Coroutine coroutine)
    {
        coroutine.frame = frameCount;
        try
        {
            if (!coroutine.routine.MoveNext()) coroutine.done = true;
            else coroutine.until = time + (coroutine.routine.Current is WaitForSeconds wait ? wait.seconds : 0);
        }
        catch (Exception e)
        {
            coroutine.done = true;
            Console.WriteLine(e);
        }
    }
}

public static class Time { public static float deltaTime { get; internal set; } }

public static class Mathf
{
    public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
}

public static class Random
{
    static readonly System.Random random = new System.Random();
    public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
}

public record struct Color(float r, float g, float b, float a)
{
    public static Color white => new Color(1f, 1f, 1f, 1f);
    public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
}

// Saved beside the program, as PlayerPrefs.json in the folder that holds its .dll files.
public static class PlayerPrefs
{
    static readonly string file = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.json");
    static Dictionary<string, int> prefs;
    static Dictionary<string, int> Prefs => prefs ??= File.Exists(file)
        ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(file))
        : new Dictionary<string, int>();

    public static void SetInt(string key, int value) => Prefs[key] = value;
    public static int GetInt(string key, int defaultValue) => Prefs.TryGetValue(key, out int value) ? value : defaultValue;
    public static void Save() => File.WriteAllText(file, JsonSerializer.Serialize(Prefs));
}

// Plays no sound: it keeps the clip it plays and the one-shots (clip and pitch) so that the host can show them.
public class AudioSource : Component
{
    public AudioClip clip;
    public float volume = 1f;
    public float pitch = 1f;
    public bool isPlaying { get; private set; }
    public readonly List<(AudioClip clip, float pitch)> oneShots = new List<(AudioClip, float)>();

    public void Play() => isPlaying = true;
    public void Stop() => isPlaying = false;
    public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
    public void PlayOneShot(AudioClip clip, float volumeScale) => oneShots.Add((clip, pitch));
}

// The inspector's attributes, with no behaviour.
public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
public class TextAreaAttribute : Attribute { public TextAreaAttribute(int minLines, int maxLines) { } }
public class CreateAssetMenuAttribute : Attribute { public string fileName, menuName; }
