// Stand-in for the parts of Unity that the plugin and the game use, with the smallest player loop.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public struct Vector2 {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 one => new Vector2(1f, 1f);
    public static Vector2 up => new Vector2(0f, 1f);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    public override string ToString() => $"({x:0.0}, {y:0.0})";
}

public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
}

public static class Time {
    public static float time { get; private set; }
    internal static void Advance(float step) => time += step;
}

public static class Random {
    private static readonly System.Random source = new System.Random();
    public static float value => (float)source.NextDouble();
    /// <summary>
    /// Unity includes max in a float Range; here the result always stays below max.
    /// </summary>
    public static float Range(float min, float max) => min + value * (max - min);
}

public class Transform {
    private readonly List<Transform> children = new List<Transform>();
    public string name;
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public Transform Find(string name) => children.Find(child => child.name == name);
    /// <summary>
    /// The child is never removed from an earlier parent here, unlike in Unity's SetParent.
    /// </summary>
    public void SetParent(Transform parent) => parent.children.Add(this);
}

public class RectTransform : Transform {
    public Vector2 anchoredPosition;
}

// Create calls Awake; Frame advances the time and calls each live Update; Destroy calls OnDestroy.
public class MonoBehaviour {
    private static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

    public static T Create<T>() where T : MonoBehaviour, new() {
        var behaviour = new T();
        live.Add(behaviour);
        behaviour.Call("Awake");
        return behaviour;
    }

    public static void Frame(float step) {
        Time.Advance(step);
        foreach (var behaviour in live.ToArray()) { behaviour.Call("Update"); }
    }

    public static void Destroy(MonoBehaviour behaviour) {
        // OnDestroy runs at once in this stub; Unity destroys at the end of the frame.
        if (live.Remove(behaviour)) { behaviour.Call("OnDestroy"); }
    }

    private void Call(string method) =>
        GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}
