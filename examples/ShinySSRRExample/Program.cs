// Does Unity's part, and no more: builds a scene, drives a few frames through the Unity stand-in
// and prints, for each frame, what Shiny SSRR asked of the renderer.
using System;
using ShinyScreenSpaceRaytracedReflections;
using UnityEngine;

// Set before any component is added, so the scripts see a playing application from their first
// call.
Application.isPlaying = true;

// The settings go on a profile asset, which is then handed to the camera's ShinySSRR component.
ShinyProfile profile = ScriptableObject.CreateInstance<ShinyProfile>();
profile.reflectionStyle = ReflectionStyle.ScreenSpaceReflections;
profile.useReflectionsScripts = true;
profile.computeBackFaces = true;
profile.skyboxIntensity = 0.5f;
profile.skyboxUpdateMode = SkyboxUpdateMode.Interval;

var cameraObject = new GameObject("Main Camera", typeof(Camera));
Camera camera = cameraObject.GetComponent<Camera>();
camera.renderingPath = RenderingPath.DeferredShading;
camera.transform.position = new Vector3(0, 2, -6);
camera.transform.rotation = Quaternion.Euler(15, 0, 0);
cameraObject.AddComponent<ShinySSRR>().profile = profile;

var floor = new GameObject("Floor", typeof(Renderer));
Renderer floorRenderer = floor.GetComponent<Renderer>();
// Bounds takes a size, so the extents become 10, 0.05 and 10 around the origin.
floorRenderer.bounds = new Bounds(Vector3.zero, new Vector3(20, 0.1f, 20));
var floorMaterial = new Material((Shader)null);
// The material has no _Smoothness property, so SSRRenderer.UpdateMaterialProperties falls back to
// _Glossiness and reads a smoothness of 0.8.
floorMaterial.SetFloat(Shader.PropertyToID("_Glossiness"), 0.8f);
floorRenderer.sharedMaterials = new[] { floorMaterial };
floor.AddComponent<Reflections>();

var glass = new GameObject("Glass Box", typeof(Renderer));
glass.transform.position = new Vector3(1, 0.5f, 2);
glass.GetComponent<Renderer>().bounds = new Bounds(glass.transform.position, new Vector3(1, 1, 1));
// No renderers are set, so when enabled it uses the renderers of Glass Box and its children.
glass.AddComponent<ExcludeReflections>();

for (int frame = 0; frame < 4; frame++) {
    // Time advances 1.5 seconds a frame: 0, 1.5, 3 and 4.5.
    Time.time = frame * 1.5f;
    Time.frameCount = frame;
    // LateUpdate goes before Render, as in a Unity frame, and Render then sends OnPreCull and
    // OnRenderImage to the camera's enabled scripts.
    cameraObject.SendMessage("LateUpdate");
    camera.Render();
    Console.WriteLine($"Frame {frame} (time {Time.time}s):");
    foreach (string line in Graphics.log) {
        Console.WriteLine("  " + line);
    }
    // Cleared so that each frame prints only its own calls.
    Graphics.log.Clear();
}
