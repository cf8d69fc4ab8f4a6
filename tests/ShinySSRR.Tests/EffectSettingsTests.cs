using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ShinyScreenSpaceRaytracedReflections.Tests {
    public class EffectSettingsTests : SceneTest {

        static int Snapshots(List<string> log) => log.FindAll(l => l.StartsWith("RenderToCubemap")).Count;

        [Fact]
        public void BackFacesRenderIntoADownsampledGlobalTexture() {
            ShinySSRR ssr = Effect(RenderingPath.DeferredShading, s => { s.computeBackFaces = true; s.downsampling = 2; s.thicknessMinimum = 0.3f; });

            List<string> log = Frame(ssr);

            Assert.Equal("RenderWithShader SSSR Backfaces Camera Hidden/Talbenex/SSR_BackFaces -> RenderTexture 960x540", log[0]);
            var backDepth = (RenderTexture)Shader.GetGlobalTexture(ShaderParams.DownscaledBackDepthRT);
            Assert.Equal((960, 540, RenderTextureFormat.RHalf), (backDepth.width, backDepth.height, backDepth.format));
            Assert.True(Shader.IsKeywordEnabled("SSR_BACK_FACES"));
            Assert.Equal(0.3f, Shader.GetGlobalFloat(ShaderParams.MinimumThickness));
            Assert.False(UnityEngine.Object.FindAnyObjectByType<BackfacesCamera>(FindObjectsInactive.Exclude));

            ssr.GetComponent<Camera>().pixelWidth = 960;
            Frame(ssr);
            Assert.True(backDepth == null);
        }

        [Fact]
        public void AnExistingBackfacesCameraIsUsed() {
            Add("My Backfaces", typeof(Camera), typeof(BackfacesCamera));
            ShinySSRR ssr = Effect(RenderingPath.DeferredShading, s => s.computeBackFaces = true);

            Assert.StartsWith("RenderWithShader My Backfaces ", Frame(ssr)[0]);
        }

        [Fact]
        public void IntervalModeTakesASnapshotAfterEnableAndEachInterval() {
            ShinySSRR ssr = Effect(RenderingPath.DeferredShading, s => {
                s.skyboxIntensity = 1;
                s.skyboxUpdateMode = SkyboxUpdateMode.Interval;
                s.skyboxUpdateInterval = 2;
                s.skyboxResolution = SkyboxResolution._64;
            });

            Assert.Equal(1, Snapshots(Frame(ssr)));
            Time.time = 1.5f;
            Assert.Equal(0, Snapshots(Frame(ssr)));
            Time.time = 2f;
            Assert.Equal(1, Snapshots(Frame(ssr)));
            Assert.Equal(64, Shader.GetGlobalTexture(ShaderParams.SkyboxCubemap).width);
        }

        [Fact]
        public void ManualCustomAndZeroIntensitySkyboxModes() {
            ShinySSRR ssr = Effect(RenderingPath.DeferredShading, s => { s.skyboxIntensity = 1; s.skyboxUpdateMode = SkyboxUpdateMode.Manual; });
            Assert.Equal(1, Snapshots(Frame(ssr)));
            Time.time = 100;
            Assert.Equal(0, Snapshots(Frame(ssr)));

            var custom = new RenderTexture(32, 32, 0);
            ssr.skyboxUpdateMode = SkyboxUpdateMode.CustomCubemap;
            ssr.skyboxCustomCubemap = custom;
            ssr.UpdateSkyboxCubemap();
            Assert.Same(custom, Shader.GetGlobalTexture(ShaderParams.SkyboxCubemap));

            ShinySSRR none = Effect(RenderingPath.DeferredShading, s => s.skyboxUpdateMode = SkyboxUpdateMode.Manual);
            Assert.Equal(0, Snapshots(Frame(none)));
        }

        [Fact]
        public void ProfileIsAppliedWhenAssignedOrAtEnable() {
            ShinyProfile profile = ScriptableObject.CreateInstance<ShinyProfile>();
            profile.sampleCount = 100;
            profile.reflectionStyle = ReflectionStyle.DarkReflections;

            ShinySSRR assigned = Effect(RenderingPath.DeferredShading);
            assigned.profile = profile;
            Assert.Equal((100, ReflectionStyle.DarkReflections), (assigned.sampleCount, assigned.reflectionStyle));

            ShinySSRR atEnable = Effect(RenderingPath.DeferredShading, s => s._profile = profile);
            Assert.Equal(100, atEnable.sampleCount);
        }

        [Fact]
        public void ProfileCopiesValidatesAndTakesPresets() {
            ShinySSRR ssr = Effect(RenderingPath.DeferredShading, s => s.decay = 5);
            ShinyProfile profile = ScriptableObject.CreateInstance<ShinyProfile>();
            profile.CopyFrom(ssr);
            Assert.Equal(5, profile.decay);

            profile.nearCameraAttenuationStart = 5;
            profile.nearCameraAttenuationRange = 2;
            profile.farCameraAttenuationStart = 1;
            typeof(ShinyProfile).GetMethod("OnValidate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(profile, null);
            Assert.Equal(7, profile.farCameraAttenuationStart);

            profile.ApplyRaytracingPreset(RaytracingPreset.Superb);
            Assert.Equal((88, 48f, 0.02f), (profile.sampleCount, profile.maxRayLength, profile.thicknessFine));
        }

        [Fact]
        public void PresetSetsRaymarchSettingsAndFlagsReflectionsMaterials() {
            ShinySSRR ssr = Effect(RenderingPath.DeferredShading);

            ssr.ApplyRaytracingPreset(RaytracingPreset.Fast);

            Assert.Equal((16, 6f, 4, 3), (ssr.sampleCount, ssr.maxRayLength, ssr.binarySearchIterations, ssr.downsampling));
            Assert.True(Reflections.needUpdateMaterials);
        }

        [Fact]
        public void OnValidateKeepsRangesAsksForMotionVectorsAndSchedulesASnapshot() {
            Application.isPlaying = true;
            ShinySSRR ssr = Effect(RenderingPath.DeferredShading, s => { s.skyboxIntensity = 1; s.skyboxUpdateMode = SkyboxUpdateMode.Manual; });
            Frame(ssr);
            ssr.decay = 0.5f;
            ssr.reflectionsMinIntensity = 0.8f;
            ssr.reflectionsMaxIntensity = 0.2f;
            ssr.temporalFilter = true;

            ssr.gameObject.SendMessage("OnValidate");

            Assert.Equal((1f, 0.8f), (ssr.decay, ssr.reflectionsMaxIntensity));
            Assert.True(ssr.GetComponent<Camera>().depthTextureMode.HasFlag(DepthTextureMode.MotionVectors));
            Assert.Equal(1, Snapshots(Frame(ssr)));
        }

        [Fact]
        public void TemporalFilterAccumulatesInPlayModeAndFollowsTheSize() {
            ShinySSRR ssr = Effect(RenderingPath.DeferredShading, s => { s.reflectionStyle = ReflectionStyle.ScreenSpaceReflections; s.temporalFilter = true; });
            string blend = Pass("_ReflectionsRT", "_TempAcumRT", 10);
            Assert.DoesNotContain(blend, Frame(ssr));

            Application.isPlaying = true;
            Assert.Contains("CopyTexture _ReflectionsRT -> RenderTexture 1920x1080", Frame(ssr));
            var accumulation = (RenderTexture)Shader.GetGlobalTexture(ShaderParams.PrevResolveNameId);
            List<string> log = Frame(ssr);
            Assert.Contains(blend, log);
            Assert.DoesNotContain("CopyTexture _ReflectionsRT -> RenderTexture 1920x1080", log);
            Assert.True(accumulation.IsCreated());

            ssr.GetComponent<Camera>().pixelWidth = 960;
            Assert.Contains("CopyTexture _ReflectionsRT -> RenderTexture 960x1080", Frame(ssr));
            Assert.False(accumulation.IsCreated());
            Assert.True(accumulation == null);

            accumulation = (RenderTexture)Shader.GetGlobalTexture(ShaderParams.PrevResolveNameId);
            ssr.temporalFilter = false;
            Assert.DoesNotContain(blend, Frame(ssr));
            Assert.True(accumulation == null);
        }

        [Fact]
        public void DisablingReleasesMaterialBackFacesCameraAndSkyboxCubemap() {
            ShinySSRR ssr = Effect(RenderingPath.DeferredShading, s => { s.computeBackFaces = true; s.skyboxIntensity = 1; });
            Frame(ssr);
            Material mat = EffectMaterial(ssr);
            var cubemap = (RenderTexture)Shader.GetGlobalTexture(ShaderParams.SkyboxCubemap);

            ssr.enabled = false;

            Assert.Null(UnityEngine.Object.FindAnyObjectByType<BackfacesCamera>(FindObjectsInactive.Include));
            Assert.True(cubemap == null);
            Assert.True(mat == null);
        }
    }
}
