/*
 * Plays the host: BepInEx adds the plugin, the game runs 3 seconds of frames, then shuts it down.
 */
using System;
using System.IO;
using System.Threading;
using UnityEngine;

GameObject manager = new GameObject("BepInEx_Manager");
manager.AddComponent<TrueThroughDepthBridge>();
Camera eye = new GameObject("Camera (eye)").AddComponent<Camera>();
eye.stereoEnabled = true;
Matrix4x4 projection = Matrix4x4.Perspective(100, 0.9f, 0.01f, 1000);
eye.SetStereoProjectionMatrix(Camera.StereoscopicEye.Left, projection);
eye.SetStereoProjectionMatrix(Camera.StereoscopicEye.Right, projection);
new GameObject("UI Camera").AddComponent<Camera>();
for (int frame = 0; frame < 270; frame++) { Engine.RunFrame(); Thread.Sleep(11); }
Console.WriteLine(File.ReadAllText("TrueThrough-HandOcclusion-Status.txt"));
UnityEngine.Object.Destroy(manager);
Console.WriteLine("Command buffers left on " + eye.name + ": " + eye.commandBufferCount);
