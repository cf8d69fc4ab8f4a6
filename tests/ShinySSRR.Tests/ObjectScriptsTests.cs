using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ShinyScreenSpaceRaytracedReflections.Tests {
    public class ObjectScriptsTests : SceneTest {

        static string Draw(string name, int subMesh) => $"DrawRenderer {name} submesh {subMesh} Hidden/Talbenex/SSR pass 1";

        [Fact]
        public void ReflectionsObjectsInViewAreDrawnWithPassOneForEachSubMeshTheMaskLetsThrough() {
            ShinySSRR ssr = Effect(RenderingPath.Forward, s => s.skyboxIntensity = 1);
            Reflective("Floor", new Vector3(0, 0, 5), 2);
            Reflective("Statue", new Vector3(1, 0, 5), 3).GetComponent<Reflections>().subMeshMask = 0b101;

            List<string> log = Frame(ssr);

            Assert.Equal(new[] { Draw("Floor", 0), Draw("Floor", 1), Draw("Statue", 0), Draw("Statue", 2) }, log.FindAll(l => l.StartsWith("DrawRenderer")));
            Assert.True(log.IndexOf(Pass("none", "_DownscaledShinyDepthRT", 11)) < log.IndexOf(Draw("Floor", 0)));
            Assert.Contains("EnableShaderKeyword SSR_SKYBOX", log.GetRange(0, log.IndexOf(Draw("Floor", 0))));
            Assert.Equal(Pass("_RayCastRT", "source", 6), Blits(log)[^2]);
        }

        [Fact]
        public void DisabledOrCulledObjectsLeaveTheFrameAsIs() {
            ShinySSRR ssr = Effect(RenderingPath.Forward, s => {
                s.reflectionsScriptsLayerMask = ~(1 << 3);
                s.farCameraAttenuationStart = 50;
                s.farCameraAttenuationRange = 10;
            });
            Reflective("Behind", new Vector3(0, 0, -20));
            Reflective("Far", new Vector3(0, 0, 70));
            Reflective("Hidden", new Vector3(0, 0, 5)).isVisible = false;
            Reflective("OtherLayer", new Vector3(0, 0, 5)).gameObject.layer = 3;
            Reflective("Disabled", new Vector3(0, 0, 5)).GetComponent<Reflections>().enabled = false;
            // static batches: culled by the bounds the entry kept, else by the collider
            Renderer batched = Reflective("Batched", new Vector3(0, 0, -20));
            batched.isPartOfStaticBatch = true;
            batched.bounds = new Bounds(Vector3.zero, new Vector3(100, 100, 100));
            GameObject withCollider = Add("WithCollider", typeof(Renderer), typeof(Collider));
            Renderer colliderRenderer = withCollider.GetComponent<Renderer>();
            colliderRenderer.isPartOfStaticBatch = true;
            colliderRenderer.bounds = batched.bounds;
            colliderRenderer.sharedMaterials = batched.sharedMaterials;
            withCollider.GetComponent<Collider>().bounds = new Bounds(new Vector3(0, 0, -20), new Vector3(1, 1, 1));
            withCollider.AddComponent<Reflections>();

            Assert.Equal(FrameLeftAsIs, Frame(ssr));

            withCollider.GetComponent<Collider>().bounds = new Bounds(new Vector3(0, 0, 5), new Vector3(1, 1, 1));
            Assert.Contains(Draw("WithCollider", 0), Frame(ssr));
        }

        [Fact]
        public void MaterialsAreRebuiltWhenTheRendererChangesAndFollowPresets() {
            ShinySSRR ssr = Effect(RenderingPath.Forward);
            Renderer floor = Reflective("Floor", new Vector3(0, 0, 5));
            SSRRenderer entry = floor.GetComponent<Reflections>().ssrRenderers[0];
            Frame(ssr);
            Material first = entry.ssrMaterials[0];

            var glossy = new Material((Shader)null);
            glossy.SetFloat(ShaderParams.Smoothness, 0.7f);
            floor.sharedMaterials = new[] { glossy };
            ssr.Refresh();
            Frame(ssr);

            Assert.True(first == null);
            Assert.Equal(0.7f, entry.ssrMaterials[0].GetVector(ShaderParams.MaterialData).x);

            ssr.ApplyRaytracingPreset(RaytracingPreset.Ultra);
            Frame(ssr);
            Assert.Equal(200, entry.ssrMaterials[0].GetVector(ShaderParams.SSRSettings).y);
            Assert.False(Reflections.needUpdateMaterials);
        }

        [Fact]
        public void EnabledExclusionAreasAreDrawnWithTheExcludeMaterial() {
            ShinySSRR ssr = Effect(RenderingPath.Forward);
            Reflective("Floor", new Vector3(0, 0, 5));
            GameObject glass = Add("Glass", typeof(Renderer), typeof(ExcludeReflections));
            const string excluded = "DrawRenderer Glass submesh 0 Hidden/Talbenex/SSR_Exclude pass -1";

            Assert.Contains(excluded, Frame(ssr));

            glass.GetComponent<ExcludeReflections>().enabled = false;
            Assert.DoesNotContain(excluded, Frame(ssr));
        }
    }
}
