using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ShinyScreenSpaceRaytracedReflections.Tests {
    public class DeferredFrameTests : SceneTest {

        [Fact]
        public void ScreenSpaceReflectionsFrameRunsDepthRaycastComposeBlurPyramidAndCombine() {
            ShinySSRR ssr = Effect(RenderingPath.DeferredShading, s => {
                s.reflectionStyle = ReflectionStyle.ScreenSpaceReflections;
                s.blurDownsampling = 2;
            });

            List<string> log = Frame(ssr);

            var expected = new List<string> { Pass("none", "_DownscaledShinyDepthRT", 11), Pass("source", "_RayCastRT", 8), Pass("source", "_ReflectionsRT", 2) };
            string previous = "_ReflectionsRT";
            for (int k = 0; k < 5; k++) {
                expected.Add(Pass(previous, "_BlurRT", 3));
                expected.Add(Pass("_BlurRT", "_BlurRTMip" + k, 4));
                previous = "_BlurRTMip" + k;
            }
            expected.Add(Pass("_ReflectionsRT", "source", 6));
            expected.Add(Pass("source", "destination", 0));
            Assert.Equal(expected, Blits(log));
            Assert.Contains("GetTemporaryRT _RayCastRT 1920x1080 ARGBHalf Point", log);
            Assert.Contains("GetTemporaryRT _BlurRTMip0 480x270 ARGBHalf Bilinear", log);
        }

        [Theory]
        [InlineData(ReflectionStyle.ScreenSpaceReflections, OutputMode.Final, "_ReflectionsRT", 6)]
        [InlineData(ReflectionStyle.ScreenSpaceReflections, OutputMode.DebugView, "_ReflectionsRT", 5)]
        [InlineData(ReflectionStyle.ScreenSpaceReflections, OutputMode.SideBySideComparison, "_ReflectionsRT", 7)]
        [InlineData(ReflectionStyle.PhysicalBased, OutputMode.Final, "_RayCastRT", 6)]
        [InlineData(ReflectionStyle.PhysicalBased, OutputMode.DebugView, "_RayCastRT", 5)]
        [InlineData(ReflectionStyle.DarkReflections, OutputMode.SideBySideComparison, "_RayCastRT", 7)]
        public void CombinePassFollowsStyleAndOutputMode(ReflectionStyle style, OutputMode mode, string reflections, int pass) {
            ShinySSRR ssr = Effect(RenderingPath.DeferredShading, s => { s.reflectionStyle = style; s.outputMode = mode; });

            string[] blits = Blits(Frame(ssr));

            Assert.Equal(Pass(reflections, "source", pass), blits[^2]);
            Assert.Equal(style == ReflectionStyle.ScreenSpaceReflections, blits.Contains(Pass("source", "_ReflectionsRT", 2)));
        }

        [Fact]
        public void MaterialFollowsStyleAndStencilSettings() {
            ShinySSRR ssr = Effect(RenderingPath.DeferredShading, s => s.reflectionStyle = ReflectionStyle.DarkReflections);
            Frame(ssr);
            Material mat = EffectMaterial(ssr);
            Assert.True(mat.IsKeywordEnabled("SSR_DARK_REFLECTIONS"));
            Assert.Equal((int)BlendMode.OneMinusSrcAlpha, mat.GetInt(ShaderParams.CombineOp));
            Assert.Equal((int)CompareFunction.Always, mat.GetInt(ShaderParams.StencilCompareFunction));

            ssr.reflectionStyle = ReflectionStyle.PhysicalBased;
            ssr.stencilCheck = true;
            Frame(ssr);
            Assert.False(mat.IsKeywordEnabled("SSR_DARK_REFLECTIONS"));
            Assert.Equal((int)BlendMode.One, mat.GetInt(ShaderParams.CombineOp));
            Assert.Equal((int)CompareFunction.NotEqual, mat.GetInt(ShaderParams.StencilCompareFunction));
        }

        [Fact]
        public void RaycastSettingsReachTheMaterialAndTargets() {
            ShinySSRR ssr = Effect(RenderingPath.DeferredShading, s => {
                s.downsampling = 2;
                s.jitter = 0;
                s.refineThickness = true;
                s.useCustomBounds = true;
                s.boundsMin = new Vector3(-1, -2, -3);
                s.boundsMax = new Vector3(1, 2, 3);
                s.skyboxIntensity = 1;
                s.skyboxContributionPass = SkyboxContributionPass.Deferred;
                s.farCameraAttenuationStart = 50;
            });

            List<string> log = Frame(ssr);

            Material mat = EffectMaterial(ssr);
            Assert.Contains("GetTemporaryRT _RayCastRT 960x540 ARGBHalf Point", log);
            Assert.False(mat.IsKeywordEnabled("SSR_JITTER"));
            Assert.True(mat.IsKeywordEnabled("SSR_THICKNESS_FINE"));
            Assert.True(mat.IsKeywordEnabled("SSR_LIMIT_BOUNDS"));
            Assert.Equal(new Vector4(2, 4, 6, 0), mat.GetVector(ShaderParams.BoundsSize));
            Assert.Equal(50, Shader.GetGlobalVector(ShaderParams.SSRSettings6).z);
            Assert.True(log.IndexOf("EnableShaderKeyword SSR_SKYBOX") < log.IndexOf(Pass("source", "_RayCastRT", 8)));

            ssr.skyboxContributionPass = SkyboxContributionPass.Forward;
            log = Frame(ssr);
            Assert.True(log.IndexOf("DisableShaderKeyword SSR_SKYBOX") < log.IndexOf(Pass("source", "_RayCastRT", 8)));
        }

        [Fact]
        public void StopNaNCopiesTheFrameOutAndBack() {
            ShinySSRR ssr = Effect(RenderingPath.DeferredShading, s => s.stopNaN = true);

            string[] blits = Blits(Frame(ssr));

            Assert.Equal(new[] { Pass("source", "_NaNBuffer", 0), Pass("_NaNBuffer", "source", 0), Pass("source", "destination", 0) }, blits[^3..]);
        }

        [Fact]
        public void OnlyGameCamerasAndSceneViewWhenShownTakePart() {
            ShinySSRR sceneView = Effect(RenderingPath.DeferredShading, s => s.showInSceneView = false);
            sceneView.GetComponent<Camera>().cameraType = CameraType.SceneView;
            Assert.Equal(FrameLeftAsIs, Frame(sceneView));

            sceneView.showInSceneView = true;
            Assert.Contains(Pass("source", "_RayCastRT", 8), Frame(sceneView));

            ShinySSRR preview = Effect(RenderingPath.DeferredShading);
            preview.GetComponent<Camera>().cameraType = CameraType.Preview;
            Assert.Equal(FrameLeftAsIs, Frame(preview));

            Assert.Equal(FrameLeftAsIs, Frame(Effect(RenderingPath.Forward)));
        }
    }
}
