using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// The engine's state (scene, globals, log, time) is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShinyScreenSpaceRaytracedReflections.Tests {
    // Does Unity's part as the example does: builds objects and drives frames.
    public abstract class SceneTest : IDisposable {
        readonly List<GameObject> objects = new List<GameObject>();

        protected SceneTest() {
            Graphics.log.Clear();
            Time.time = 0;
            Application.isPlaying = false;
            Reflections.needUpdateMaterials = false;
        }

        public void Dispose() {
            foreach (GameObject go in objects) UnityEngine.Object.DestroyImmediate(go);
        }

        protected GameObject Add(string name, params Type[] types) {
            var go = new GameObject(name, types);
            objects.Add(go);
            return go;
        }

        // A camera at (0, 1, -5) looking down +Z, with the effect enabled on it.
        protected ShinySSRR Effect(RenderingPath path, Action<ShinySSRR> beforeEnable = null) {
            GameObject go = Add("Camera", typeof(Camera));
            go.transform.position = new Vector3(0, 1, -5);
            go.GetComponent<Camera>().renderingPath = path;
            go.SetActive(false);
            ShinySSRR ssr = go.AddComponent<ShinySSRR>();
            beforeEnable?.Invoke(ssr);
            go.SetActive(true);
            return ssr;
        }

        protected Renderer Reflective(string name, Vector3 position, int subMeshes = 1) {
            GameObject go = Add(name, typeof(Renderer));
            go.transform.position = position;
            Renderer renderer = go.GetComponent<Renderer>();
            renderer.bounds = new Bounds(position, new Vector3(1, 1, 1));
            renderer.sharedMaterials = Enumerable.Range(0, subMeshes).Select(_ => new Material((Shader)null)).ToArray();
            go.AddComponent<Reflections>();
            return renderer;
        }

        protected static List<string> Frame(ShinySSRR ssr) {
            Graphics.log.Clear();
            ssr.gameObject.SendMessage("LateUpdate");
            ssr.GetComponent<Camera>().Render();
            return Graphics.log.ToList();
        }

        protected static string[] Blits(List<string> log) => log.Where(line => line.StartsWith("Blit ")).ToArray();

        protected static string Pass(string source, string target, int pass) => $"Blit {source} -> {target} Hidden/Talbenex/SSR pass {pass}";

        protected static readonly string[] FrameLeftAsIs = { Pass("source", "destination", 0) };

        protected static Material EffectMaterial(ShinySSRR ssr) {
            object renderPass = typeof(ShinySSRR).GetField("renderPass", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ssr);
            return (Material)renderPass.GetType().GetField("mat", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(renderPass);
        }
    }
}
