/*
 * Stand-in for the Unity engine; draws nothing. Engine.RunFrame, its own, plays one frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine;

#pragma warning disable 660, 661
public class Object
{
    private bool destroyed;
    public string name { get; set; }

    // Destroyed objects equal null.
    public static bool operator ==(Object a, Object b) { return ReferenceEquals(a, null) || a.destroyed ? ReferenceEquals(b, null) || b.destroyed : ReferenceEquals(a, b); }
    public static bool operator !=(Object a, Object b) { return !(a == b); }

    /// <summary>
    /// Destruction happens at once in this stub, OnDestroy included; Unity defers it until after
    /// the current frame's update loop.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj == null) return;
        obj.destroyed = true;
        obj.OnDestroyed();
    }
    internal virtual void OnDestroyed() {}
}

public sealed class GameObject : Object
{
    public GameObject(string name) { this.name = name; AddComponent<Transform>(); }

    // Sends Awake at once, as Unity does.
    public T AddComponent<T>() where T : Component, new()
    {
        T component = new T { gameObject = this, name = name };
        Component.live.Add(component);
        component.Send("Awake");
        return component;
    }
    public T GetComponent<T>() where T : Component { return Components().OfType<T>().FirstOrDefault(); }
    internal Component[] Components() { return Component.live.Where(component => ReferenceEquals(component.gameObject, this)).ToArray(); }
    internal override void OnDestroyed() { foreach (Component component in Components()) Destroy(component); }
}

public class Component : Object
{
    internal static readonly List<Component> live = new List<Component>();
    public GameObject gameObject { get; internal set; }
    public Transform transform { get { return GetComponent<Transform>(); } }
    public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

    internal void Send(string message)
    {
        MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (method != null) method.Invoke(this, null);
    }
    internal override void OnDestroyed()
    {
        live.Remove(this);
        Send("OnDestroy");
    }
}

public sealed class Transform : Component
{
    public Vector3 localScale = new Vector3 { x = 1, y = 1, z = 1 };
    // No parents here.
    public Vector3 lossyScale { get { return localScale; } }
}

public class MonoBehaviour : Component {}

public sealed class Camera : Component
{
    public enum MonoOrStereoscopicEye { Left, Right, Mono }
    public enum StereoscopicEye { Left, Right }
    private readonly Matrix4x4[] stereoProjection = new Matrix4x4[2];
    // AfterForwardAlpha's, the only event here.
    private readonly List<CommandBuffer> buffers = new List<CommandBuffer>();

    /// <summary>
    /// Unity lists only enabled cameras; this stub has no enabled flag and lists every live one.
    /// </summary>
    public static Camera[] allCameras { get { return live.OfType<Camera>().ToArray(); } }
    public bool stereoEnabled { get; set; }
    public Matrix4x4 projectionMatrix { get; set; }
    public MonoOrStereoscopicEye stereoActiveEye { get; private set; }
    public int commandBufferCount { get { return buffers.Count; } }
    public Matrix4x4 GetStereoProjectionMatrix(StereoscopicEye eye) { return stereoProjection[(int)eye]; }
    public void SetStereoProjectionMatrix(StereoscopicEye eye, Matrix4x4 matrix) { stereoProjection[(int)eye] = matrix; }
    public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { buffers.Add(buffer); }
    public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { buffers.Remove(buffer); }

    internal void Render()
    {
        foreach (MonoOrStereoscopicEye eye in stereoEnabled ? new[] { MonoOrStereoscopicEye.Left, MonoOrStereoscopicEye.Right } : new[] { MonoOrStereoscopicEye.Mono })
        {
            stereoActiveEye = eye;
            foreach (MonoBehaviour behaviour in gameObject.Components().OfType<MonoBehaviour>()) behaviour.Send("OnPreRender");
            foreach (CommandBuffer buffer in buffers.ToArray()) buffer.Execute();
        }
    }
}

public static class Engine
{
    // Update to every MonoBehaviour, then each camera renders, a stereo one per eye.
    public static void RunFrame()
    {
        Time.frameCount++;
        foreach (MonoBehaviour behaviour in Component.live.OfType<MonoBehaviour>().ToArray()) behaviour.Send("Update");
        foreach (Camera camera in Camera.allCameras) camera.Render();
    }
}

public static class Time
{
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Counts from the first use of Time in this stub, not from the start of the game as in Unity.
    /// </summary>
    public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
    public static int frameCount { get; internal set; }
}

public struct Vector3
{
    public float x, y, z;
}

public struct Matrix4x4
{
    public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

    // OpenGL style, fov in degrees.
    public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar)
    {
        float f = 1f / (float)Math.Tan(fov * Math.PI / 360);
        return new Matrix4x4 { m00 = f / aspect, m11 = f, m22 = -(zFar + zNear) / (zFar - zNear), m23 = -2 * zFar * zNear / (zFar - zNear), m32 = -1 };
    }
}

public static class Mathf
{
    public static float Max(float a, float b) { return Math.Max(a, b); }
    public static float Abs(float f) { return Math.Abs(f); }
}

public static class GL
{
    // Direct3D 11: depth row remapped to reversed Z; y flipped for a texture.
    public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 m, bool renderIntoTexture)
    {
        // A fixed Direct3D 11 mapping in this stub; Unity picks it by the active graphics API.
        m.m20 = (m.m30 - m.m20) / 2; m.m21 = (m.m31 - m.m21) / 2; m.m22 = (m.m32 - m.m22) / 2; m.m23 = (m.m33 - m.m23) / 2;
        if (renderIntoTexture) { m.m10 = -m.m10; m.m11 = -m.m11; m.m12 = -m.m12; m.m13 = -m.m13; }
        return m;
    }
}
