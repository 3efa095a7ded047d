/*
 * Stand-in for Unity's rendering types: a command buffer records native plugin events.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine.Rendering;

public enum CameraEvent { AfterForwardAlpha }
public enum BuiltinRenderTextureType { CameraTarget }

public sealed class CommandBuffer
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RenderEvent(int eventId);
    private readonly List<Action> commands = new List<Action>();

    public string name { get; set; }
    public void Clear() { commands.Clear(); }
    /// <summary>
    /// Records nothing in this stub, unlike Unity, which switches the render target for later
    /// commands.
    /// </summary>
    public void SetRenderTarget(BuiltinRenderTextureType color, BuiltinRenderTextureType depth) {}
    public void IssuePluginEvent(IntPtr callback, int eventId)
    {
        RenderEvent call = Marshal.GetDelegateForFunctionPointer<RenderEvent>(callback);
        commands.Add(() => call(eventId));
    }
    public void Release() { commands.Clear(); }
    internal void Execute() { foreach (Action command in commands) command(); }
}
