/*
 * Waits for the native runtime to return a non-null render-event pointer, then scans every second
 * for stereo cameras with "eye" in their name and attaches a depth-capture component to each.
 * Before each render, that component sends the active eye's GPU depth terms, world scale, frame
 * count and slot to the native side. It also queues a plugin event that runs after forward
 * transparent rendering. Every two seconds the plugin rewrites a status file from the native
 * per-eye codes, and destroying it removes its hooks and disables the bridge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

[BepInPlugin("truethrough.depthbridge", "True Through Depth Bridge", "0.1.1")]
public sealed class TrueThroughDepthBridge : BaseUnityPlugin
{
    internal static TrueThroughDepthBridge Instance;
    /// <summary>
    /// Holds only hooks this plugin created; destroyed cameras leave entries that compare equal to
    /// null and are skipped rather than removed.
    /// </summary>
    private readonly List<TrueThroughCameraDepth> hooks = new List<TrueThroughCameraDepth>();
    private float nextScan;
    private float nextStatus;
    private string statusFile;
    /// <summary>
    /// Gates Update and the native disable call; stays false if the export lookup throws or returns
    /// zero.
    /// </summary>
    private bool ready;
    internal static IntPtr RenderEvent;

    [DllImport("openvr_api", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr TT_GetDepthRenderEvent();
    [DllImport("openvr_api", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void TT_SetDepthMetadata(float p22, float p23, float scale, int frame, int slot);
    [DllImport("openvr_api", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void TT_DisableDepthBridge();
    [DllImport("openvr_api", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int TT_GetDepthStatus(int eye);

    internal BepInEx.Logging.ManualLogSource Log { get { return Logger; } }

    private void Awake()
    {
        Instance = this;
        statusFile = Path.Combine(Paths.GameRootPath, "TrueThrough-HandOcclusion-Status.txt");
        try
        {
            RenderEvent = TT_GetDepthRenderEvent();
            ready = RenderEvent != IntPtr.Zero;
            // A zero pointer is turned into an exception so it writes the same error status as a
            // missing native export.
            if (!ready) throw new InvalidOperationException("Native render-event pointer is null.");
            Logger.LogInfo("True Through Depth Bridge 0.1.1 ready. Waiting for the VR eye camera.");
        }
        catch (Exception ex)
        {
            Logger.LogError("Depth bridge unavailable: " + ex.Message);
            WriteStatus("ERROR: install the matching True Through native runtime first. " + ex.Message);
        }
    }

    private void Update()
    {
        if (!ready) return;
        if (Time.realtimeSinceStartup >= nextScan)
        {
            // Rescanning on real time picks up eye cameras created later; GetComponent stops a
            // camera from getting a second hook.
            nextScan = Time.realtimeSinceStartup + 1.0f;
            foreach (Camera camera in Camera.allCameras)
            {
                // Name matching is case-insensitive and anywhere in the name, so "LeftEye" and
                // "Camera (eye)" both qualify.
                if (!camera.stereoEnabled || camera.name.IndexOf("eye", StringComparison.OrdinalIgnoreCase) < 0) continue;
                TrueThroughCameraDepth hook = camera.GetComponent<TrueThroughCameraDepth>();
                if (hook == null)
                {
                    hook = camera.gameObject.AddComponent<TrueThroughCameraDepth>();
                    hooks.Add(hook);
                    Logger.LogInfo("Depth capture attached: " + camera.name + ", stereo=" + camera.stereoEnabled);
                }
            }
        }

        if (Time.realtimeSinceStartup >= nextStatus)
        {
            nextStatus = Time.realtimeSinceStartup + 2.0f;
            int left = TT_GetDepthStatus(0), right = TT_GetDepthStatus(1), attached = 0;
            // Unity's overloaded null check makes destroyed hooks count as null, so they are
            // excluded.
            for (int i = 0; i < hooks.Count; i++) if (hooks[i] != null) attached++;
            WriteStatus("UTC: " + DateTime.UtcNow.ToString("o") + Environment.NewLine +
                "Camera hooks: " + attached + Environment.NewLine +
                "Left eye active: " + left + Environment.NewLine +
                "Right eye active: " + right + Environment.NewLine +
                "1=valid GPU depth; 0=disabled, missing, stale, or incompatible; -1=no submission yet." + Environment.NewLine +
                "Unity frame: " + Time.frameCount + Environment.NewLine +
                "Details: %LOCALAPPDATA%\\OpenComposite\\logs\\opencomposite.log");
        }
    }

    private void WriteStatus(string text)
    {
        // Overwrites the whole file as UTF-8 without a byte order mark; IO and access errors are
        // swallowed so a locked file never breaks Update.
        try { File.WriteAllText(statusFile, "True Through Hand Occlusion 0.1.1" + Environment.NewLine + text, new UTF8Encoding(false)); }
        catch (IOException) {}
        catch (UnauthorizedAccessException) {}
    }

    private void OnDestroy()
    {
        for (int i = 0; i < hooks.Count; i++) if (hooks[i] != null) UnityEngine.Object.Destroy(hooks[i]);
        if (ready) TT_DisableDepthBridge();
        Instance = null;
    }
}

public sealed class TrueThroughCameraDepth : MonoBehaviour
{
    private Camera eyeCamera;
    private CommandBuffer capture;
    private bool failed;
    /// <summary>
    /// Starting at -1, which no real slot uses, forces the first render pass to record the command
    /// buffer.
    /// </summary>
    private int lastSlot = -1;

    private void Awake()
    {
        eyeCamera = GetComponent<Camera>();
        capture = new CommandBuffer();
        capture.name = "True Through GPU depth capture";
        eyeCamera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, capture);
    }

    private void OnPreRender()
    {
        if (failed || eyeCamera == null || !eyeCamera.stereoEnabled) return;
        try
        {
            // Slot 0 with the camera's own projection covers a mono pass; 1 and 2 are the left and
            // right eyes.
            int slot = 0;
            Matrix4x4 projection = eyeCamera.projectionMatrix;
            if (eyeCamera.stereoActiveEye == Camera.MonoOrStereoscopicEye.Left) { slot = 1; projection = eyeCamera.GetStereoProjectionMatrix(Camera.StereoscopicEye.Left); }
            else if (eyeCamera.stereoActiveEye == Camera.MonoOrStereoscopicEye.Right) { slot = 2; projection = eyeCamera.GetStereoProjectionMatrix(Camera.StereoscopicEye.Right); }
            Matrix4x4 gpu = GL.GetGPUProjectionMatrix(projection, true);
            // Absolute value with a 0.001 floor keeps the scale positive, e.g. -2 becomes 2 and 0
            // becomes 0.001.
            float scale = Mathf.Max(0.001f, Mathf.Abs(eyeCamera.transform.lossyScale.x));
            TrueThroughDepthBridge.TT_SetDepthMetadata(gpu.m22, gpu.m23, scale, Time.frameCount, slot);
            // The buffer is re-recorded only when the slot differs from the previous pass; the
            // event ID is offset by slot, e.g. slot 2 gives 21590.
            if (lastSlot != slot)
            {
                lastSlot = slot;
                capture.Clear();
                capture.SetRenderTarget(BuiltinRenderTextureType.CameraTarget, BuiltinRenderTextureType.CameraTarget);
                capture.IssuePluginEvent(TrueThroughDepthBridge.RenderEvent, 21588 + slot);
            }
        }
        catch (Exception ex)
        {
            // Once failed, every later pass returns early, and the cleared buffer stays attached
            // but issues nothing.
            failed = true;
            capture.Clear();
            if (TrueThroughDepthBridge.Instance != null) TrueThroughDepthBridge.Instance.Log.LogError("Camera depth hook disabled: " + ex.Message);
        }
    }

    private void OnDestroy()
    {
        // The buffer is detached from the camera before it is released.
        if (eyeCamera != null && capture != null) eyeCamera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, capture);
        if (capture != null) capture.Release();
    }
}
