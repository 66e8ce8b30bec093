// Stand-in for the Unity engine (namespace UnityEngine): scene objects and their components, the
// messages the engine sends them by name (Awake, Update, OnDisable, OnDestroy), a frame loop for
// the host, time, keys and vector maths. Only what the plug-in and the host call; no renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum FindObjectsSortMode { None }

public enum KeyCode { A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Space, LeftShift, Escape, Return }

public class Object
{
    internal bool m_destroyed;
    private string m_name = "";

    public virtual string name { get => m_name; set => m_name = value; }

    // As in the engine, a destroyed object compares equal to null.
    public static bool operator ==(Object? a, Object? b) => ReferenceEquals(Live(a), Live(b));
    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public override bool Equals(object? other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();
    private static Object? Live(Object? value) => value is null || value.m_destroyed ? null : value;

    /// <summary>
    /// Copies every component with its field values into a new scene object; references to the
    /// original's own components point at the copy's. Then Awake runs on each component.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        var copy = new GameObject(original.name + "(Clone)", false);
        copy.transform.position = position;
        copy.transform.rotation = rotation;
        copy.transform.localScale = original.transform.localScale;
        var map = new Dictionary<Component, Component>();
        foreach (var component in original.m_components)
        {
            // MemberwiseClone copies every field shallowly, so list and array fields end up shared
            // by original and copy. Unity's Instantiate instead copies serialized data into new
            // objects.
            var clone = (Component)component.MemberwiseCopy();
            clone.gameObject = copy;
            map[component] = clone;
            copy.m_components.Add(clone);
        }
        foreach (var clone in copy.m_components)
            for (var type = clone.GetType(); type != typeof(Component); type = type.BaseType!)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.GetValue(clone) is Component own && map.TryGetValue(own, out var mapped))
                        field.SetValue(clone, mapped);
        copy.Enter();
        return copy;
    }

    /// <summary>
    /// Destruction here takes effect at once, and OnDisable and OnDestroy run inside this call.
    /// Unity delays the actual destruction until the end of the current frame.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is Component component)
        {
            component.gameObject.m_components.Remove(component);
            component.Leave();
        }
        else if (obj is GameObject gameObject && !gameObject.m_destroyed)
        {
            GameObject.s_scene.Remove(gameObject);
            gameObject.m_destroyed = true;
            foreach (var part in gameObject.m_components.ToArray())
                part.Leave();
        }
    }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode mode)
    {
        return GameObject.s_scene.SelectMany(gameObject => gameObject.m_components).OfType<T>().ToArray();
    }

    internal object MemberwiseCopy() => MemberwiseClone();
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> s_scene = new();
    internal readonly List<Component> m_components = new();
    internal bool m_inScene;

    public GameObject(string name) : this(name, true) { }

    /// <summary>
    /// With inScene false the object is an asset (a prefab): no messages, not found in the scene.
    /// </summary>
    internal GameObject(string name, bool inScene)
    {
        this.name = name;
        transform = new Transform(this);
        if (inScene) Enter();
    }

    public Transform transform { get; }

    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault()!;

    public Component? GetComponent(string typeName) => m_components.FirstOrDefault(c => c.GetType().Name == typeName);

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        m_components.Add(component);
        if (m_inScene) component.Send("Awake");
        return component;
    }

    internal void Enter()
    {
        m_inScene = true;
        s_scene.Add(this);
        // Only Awake is sent here. Unity also sends OnEnable, and then Start before the object's
        // first Update.
        foreach (var component in m_components.ToArray())
            component.Send("Awake");
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    private static readonly Dictionary<(Type, string), MethodInfo?> Messages = new();

    /// <summary>
    /// Calls the message method of that name declared nearest to the component's own type.
    /// </summary>
    internal void Send(string message)
    {
        var key = (GetType(), message);
        if (!Messages.TryGetValue(key, out var method))
        {
            for (var type = GetType(); method == null && type != null; type = type.BaseType)
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            Messages[key] = method;
        }
        try
        {
            method?.Invoke(this, null);
        }
        catch (TargetInvocationException error)
        {
            System.Console.Error.WriteLine($"[Engine] {GetType().Name}.{message}: {error.InnerException}");
        }
    }

    internal void Leave()
    {
        if (m_destroyed) return;
        if (gameObject.m_inScene && this is Behaviour { enabled: true }) Send("OnDisable");
        if (gameObject.m_inScene) Send("OnDestroy");
        m_destroyed = true;
    }
}

public class Behaviour : Component
{
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
}

public sealed class Transform
{
    public Transform(GameObject gameObject) => this.gameObject = gameObject;
    public GameObject gameObject { get; }
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;
}

/// <summary>
/// The host's frame loop: each frame advances Time.time and runs Update on every enabled
/// component of every scene object; objects made during a frame start the next one.
/// </summary>
public static class Engine
{
    public static void Frame()
    {
        Time.time += Time.deltaTime;
        foreach (var gameObject in GameObject.s_scene.ToArray())
            foreach (var component in gameObject.m_components.ToArray())
                if (component is Behaviour { enabled: true, m_destroyed: false })
                    component.Send("Update");
        Input.s_down.Clear();
    }

    public static void Run(float seconds)
    {
        for (var frames = Mathf.CeilToInt(seconds / Time.deltaTime - .001f); frames > 0; frames--)
            Frame();
    }

    /// <summary>
    /// Destroys every scene object and sets time and keys back, for a new world.
    /// </summary>
    public static void Reset()
    {
        foreach (var gameObject in GameObject.s_scene.ToArray())
            Object.Destroy(gameObject);
        Time.time = 0f;
        Input.s_down.Clear();
        Input.s_held.Clear();
    }
}

public static class Time
{
    public static float time;
    /// <summary>
    /// Fixed at 0.05 s here. Unity measures deltaTime anew each frame.
    /// </summary>
    public static float deltaTime = .05f;
}

public static class Input
{
    internal static readonly HashSet<KeyCode> s_held = new();
    internal static readonly HashSet<KeyCode> s_down = new();

    public static bool GetKey(KeyCode key) => s_held.Contains(key) || s_down.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

    /// <summary>
    /// For the host: the key goes down for the next frame.
    /// </summary>
    public static void Press(KeyCode key) => s_down.Add(key);

    public static void Hold(KeyCode key, bool held)
    {
        if (held) s_held.Add(key);
        else s_held.Remove(key);
    }
}

public static class Random
{
    private static readonly System.Random Source = new();
    /// <summary>
    /// NextDouble never returns 1 here. Unity's Random.value can return both 0 and 1.
    /// </summary>
    public static float value => (float)Source.NextDouble();
}

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    public static int FloorToInt(float value) => (int)Math.Floor(value);
    public static int CeilToInt(float value) => (int)Math.Ceiling(value);
}

public struct Quaternion
{
    /// <summary>
    /// default gives all four components 0 here, while Unity's identity has w = 1.
    /// </summary>
    public static Quaternion identity => default;
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => default;
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 ClampMagnitude(Vector3 v, float max) => v.magnitude > max ? v.normalized * max : v;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public override string ToString() => FormattableString.Invariant($"({x:0.0}, {y:0.0}, {z:0.0})");
}
