/*
 * The plugin's jobs on the stand-ins; one class, as they share the engine, console and runtime.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit makes a new instance per test, so each test gets its own manager and plugin while
/// Component.live and the console stay shared.
/// </summary>
public sealed class TrueThroughDepthBridgeTests : IDisposable
{
    private const string Status = "TrueThrough-HandOcclusion-Status.txt", Info = "[Info   :True Through Depth Bridge] ";
    private static readonly Matrix4x4 Projection = Matrix4x4.Perspective(100, 1, 0.01f, 1000);
    private readonly StringWriter log = new StringWriter();
    private readonly GameObject manager = new GameObject("BepInEx_Manager");

    public TrueThroughDepthBridgeTests()
    {
        // Redirected before AddComponent because the stub sends Awake at once, and whatever the
        // plugin logs there must reach log.
        Console.SetOut(log);
        manager.AddComponent<TrueThroughDepthBridge>();
    }

    public void Dispose()
    {
        // Destroying each camera's GameObject removes its components from the static list, so the
        // next test scans none of them.
        foreach (Camera camera in Camera.allCameras) UnityEngine.Object.Destroy(camera.gameObject);
        UnityEngine.Object.Destroy(manager);
    }

    private static Camera NewCamera(string name, bool stereo = true)
    {
        Camera camera = new GameObject(name).AddComponent<Camera>();
        camera.stereoEnabled = stereo;
        camera.SetStereoProjectionMatrix(Camera.StereoscopicEye.Left, Projection);
        camera.SetStereoProjectionMatrix(Camera.StereoscopicEye.Right, Projection);
        return camera;
    }

    /// <summary>
    /// Codes for eyes 0 and 1, as in the status legend: 1 valid depth, 0 disabled or unusable, -1
    /// none submitted.
    /// </summary>
    private static int[] EyeCodes() { return new[] { TrueThroughDepthBridge.TT_GetDepthStatus(0), TrueThroughDepthBridge.TT_GetDepthStatus(1) }; }

    [Fact]
    public void StartWithRuntimeLogsReady()
    {
        Assert.Contains(Info + "True Through Depth Bridge 0.1.1 ready. Waiting for the VR eye camera.", log.ToString());
    }

    [Fact]
    public void StartWithoutRuntimeLogsAndWritesError()
    {
        // A native library stays bound, so the example runs from a copy without it.
        string game = Directory.CreateTempSubdirectory().FullName;
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => !f.EndsWith(".so"))) File.Copy(file, Path.Combine(game, Path.GetFileName(file)));
        // Runs in the copy, since Paths.GameRootPath is the current directory and the example
        // reads the status file there.
        string output = Process.Start(new ProcessStartInfo("dotnet", "example.dll") { WorkingDirectory = game, RedirectStandardOutput = true }).StandardOutput.ReadToEnd();
        Assert.Contains("[Error  :True Through Depth Bridge] Depth bridge unavailable: ", output);
        Assert.DoesNotContain("attached", output);
        Assert.Contains("True Through Hand Occlusion 0.1.1\nERROR: install the matching True Through native runtime first. ", output);
        Directory.Delete(game, true);
    }

    [Fact]
    public void StereoEyeCamerasAreHookedOnceAtEachScan()
    {
        NewCamera("LeftEye");
        NewCamera("Eye Mono", false);
        NewCamera("Main Camera");
        Engine.RunFrame();
        Camera later = NewCamera("Camera (eye)");
        Engine.RunFrame();
        // The second frame comes within a second of the first scan, so the new eye camera is not
        // hooked yet.
        Assert.Null(later.GetComponent<TrueThroughCameraDepth>());
        Thread.Sleep(1100);
        Engine.RunFrame();
        // Only stereo cameras are hooked, each once: Eye Mono is mono, and LeftEye is not attached
        // again at the later scan.
        Assert.Equal(new[] { "LeftEye", "Camera (eye)" }.Select(name => Info + "Depth capture attached: " + name + ", stereo=True"), log.ToString().Split('\n').Where(line => line.Contains("attached")));
    }

    [Fact]
    public void DepthPassesSendEachEyesOwnProjection()
    {
        NewCamera("Camera (eye)").SetStereoProjectionMatrix(Camera.StereoscopicEye.Right, new Matrix4x4());
        Engine.RunFrame();
        // The right eye's all-zero projection makes its code 0 while the left eye, with a usable
        // projection, reads 1.
        Assert.Equal(new[] { 1, 0 }, EyeCodes());
    }

    [Fact]
    public void StatusFileIsRewrittenEveryTwoSeconds()
    {
        NewCamera("LeftEye");
        Camera spare = NewCamera("RightEye");
        Engine.RunFrame();
        // At this write neither eye has submitted depth yet, so both read -1.
        Assert.Contains("Camera hooks: 2\nLeft eye active: -1\nRight eye active: -1", File.ReadAllText(Status));
        UnityEngine.Object.Destroy(spare.gameObject);
        // Waiting past two seconds lets the next frame rewrite the file, now counting only the one
        // remaining hook.
        Thread.Sleep(2100);
        Engine.RunFrame();
        Assert.Contains("Camera hooks: 1\nLeft eye active: 1\nRight eye active: 1\n1=valid GPU depth; 0=disabled, missing, stale, or incompatible; -1=no submission yet.\nUnity frame: " + Time.frameCount, File.ReadAllText(Status));
    }

    [Fact]
    public void ShutdownRemovesHooksAndDisablesBridge()
    {
        Camera eye = NewCamera("Camera (eye)");
        Engine.RunFrame();
        UnityEngine.Object.Destroy(manager);
        // The destroyed plugin is out of Component.live, so this frame gets no Update and nothing
        // hooks the camera again.
        Engine.RunFrame();
        Assert.Equal(0, eye.commandBufferCount);
        Assert.Equal(new[] { 0, 0 }, EyeCodes());
    }
}
