/*
 * Resolves the integer property ids once, when the class is first used. They cover the effect's
 * render targets, its packed settings and the surface properties it reads from objects' own
 * materials, so the rest of the code passes ids rather than names.
 */
using UnityEngine;

namespace ShinyScreenSpaceRaytracedReflections {
    /// <summary>
    /// Declared without an access modifier, so these ids can only be used from within this
    /// assembly.
    /// </summary>
    static class ShaderParams {

        // targets
        public static readonly int RayCast = Shader.PropertyToID ("_RayCastRT");
        public static readonly int ReflectionsTex = Shader.PropertyToID ("_ReflectionsRT");
        public static readonly int BlurRT = Shader.PropertyToID ("_BlurRT");
        public static readonly int TempAcum = Shader.PropertyToID ("_TempAcumRT");
        public static readonly int NaNBuffer = Shader.PropertyToID ("_NaNBuffer");
        public static readonly int DownscaledDepthRT = Shader.PropertyToID ("_DownscaledShinyDepthRT");
        public static readonly int DownscaledBackDepthRT = Shader.PropertyToID ("_DownscaledShinyBackDepthRT");
        public static readonly int PrevResolveNameId = Shader.PropertyToID ("_PrevResolve");
        public static readonly int SkyboxCubemap = Shader.PropertyToID ("_SkyboxCubemap");

        // settings
        public static readonly int NoiseTex = Shader.PropertyToID ("_NoiseTex");
        /// <summary>
        /// SSRRenderer packs this per material as thickness, sample count, binary search iterations
        /// and maximum ray length, in x to w.
        /// </summary>
        public static readonly int SSRSettings = Shader.PropertyToID ("_SSRSettings");
        public static readonly int SSRSettings2 = Shader.PropertyToID ("_SSRSettings2");
        public static readonly int SSRSettings3 = Shader.PropertyToID ("_SSRSettings3");
        public static readonly int SSRSettings4 = Shader.PropertyToID ("_SSRSettings4");
        public static readonly int SSRSettings5 = Shader.PropertyToID ("_SSRSettings5");
        public static readonly int SSRSettings6 = Shader.PropertyToID ("_SSRSettings6");
        public static readonly int SSRBlurStrength = Shader.PropertyToID ("_SSRBlurStrength");
        /// <summary>
        /// Written on each cloned material as smoothness, fresnel, fuzzyness and decay, in x to w.
        /// </summary>
        public static readonly int MaterialData = Shader.PropertyToID ("_MaterialData");
        public static readonly int MinimumBlur = Shader.PropertyToID ("_MinimumBlur");
        public static readonly int MinimumThickness = Shader.PropertyToID ("_MinimumThickness");
        public static readonly int StencilValue = Shader.PropertyToID ("_StencilValue");
        public static readonly int StencilCompareFunction = Shader.PropertyToID ("_StencilCompareFunction");
        public static readonly int CombineOp = Shader.PropertyToID ("_CombineOp");
        public static readonly int TemporalResponseSpeed = Shader.PropertyToID ("_TemporalResponseSpeed");
        public static readonly int WorldToViewDir = Shader.PropertyToID ("_WorldToViewDir");
        public static readonly int ViewToWorldDir = Shader.PropertyToID ("_ViewToWorldDir");
        public static readonly int ClipToWorld = Shader.PropertyToID ("_ClipToWorld");
        public static readonly int CameraViewDir = Shader.PropertyToID ("_CameraViewDir");
        public static readonly int BoundsMin = Shader.PropertyToID ("_SSRBoundsMin");
        public static readonly int BoundsSize = Shader.PropertyToID ("_SSRBoundsSize");

        // surface properties read from the objects' own materials
        public static readonly int Smoothness = Shader.PropertyToID ("_Smoothness");
        public static readonly int Glossiness = Shader.PropertyToID ("_Glossiness");
        /// <summary>
        /// The same id is read from the original material and written onto its clone, so the normal
        /// map carries over, or is cleared when the original has none.
        /// </summary>
        public static readonly int BumpMap = Shader.PropertyToID ("_BumpMap");
    }
}
