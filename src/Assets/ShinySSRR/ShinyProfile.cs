/*
 * Holds a saved set of screen-space reflection settings as an editor asset that can be moved to
 * and from a ShinySSRR component. ApplyTo writes every field onto the component and CopyFrom reads
 * the same fields back, so a profile can capture a component's setup and later restore it or hand
 * it to another component. ApplyRaytracingPreset rewrites only the raymarch-related fields of this
 * profile with fixed quality tiers, and the component sees those values only after a following
 * ApplyTo call. OnValidate clamps the ray and camera attenuation values when the asset is edited
 * in the editor.
 */
using UnityEngine;

namespace ShinyScreenSpaceRaytracedReflections {
    /// <summary>
    /// Adds an entry to the editor's asset creation menu, so profiles exist as standalone assets
    /// that several components can share through ApplyTo and CopyFrom.
    /// </summary>
    [CreateAssetMenu(menuName = "Shiny SSR Profile", fileName = "Shiny SSR Profile", order = 1001)]
    public class ShinyProfile : ScriptableObject {

        #region Profile options

		[Header("General Settings")]

        public ReflectionStyle reflectionStyle = ReflectionStyle.PhysicalBased;

		[Tooltip ("HDR reflections")]
		public bool lowPrecision = false;

		[Tooltip("Prevents out of range colors when composing reflections in the destination buffer. This operation performs a ping-pong copy of the frame buffer which can be expensive. Use only if required.")]
		public bool stopNaN = false;

        [Tooltip("Enables stencil check during GI composition. This option let you exclude GI over certain objects that also use stencil buffer.")]
        public bool stencilCheck = false;

        /// <summary>
        /// The stencil value and compare function are copied to the component even while
        /// stencilCheck is false, so they are already in place if the check is switched on later.
        /// </summary>
        public int stencilValue = 1;
        public UnityEngine.Rendering.CompareFunction stencilCompareFunction = UnityEngine.Rendering.CompareFunction.Equal;

        /// <summary>
        /// Range limits only the inspector slider, and CopyFrom and the presets assign directly;
        /// every preset value (16 to 128) still falls inside 4–256.
        /// </summary>
        [Tooltip("Max number of samples used during the raymarch loop")]
        [Range(4, 256)]
        public int sampleCount = 16;

        /// <summary>
        /// Hidden from the inspector and written by no preset and not by OnValidate; it changes
        /// only from code or through CopyFrom, and ApplyTo passes it on unchanged.
        /// </summary>
        [HideInInspector]
		public float stepSize;

        /// <summary>
        /// OnValidate keeps this at zero or above; presets set it from 6 (Fast) up to 64 (Ultra).
        /// </summary>
        [Tooltip("Maximum reflection distance")]
		public float maxRayLength = 24f;

        /// <summary>
        /// OnValidate clamps this to zero or above, and every preset raises it to at least 0.5
        /// while keeping a larger value, so 0.2 becomes 0.5 but 0.8 stays 0.8.
        /// </summary>
        [Tooltip ("Assumed thickness of geometry in the depth buffer before binary search")]
		public float thickness = 0.2f;

		[Tooltip ("Number of refinements steps when a reflection hit is found")]
        [Range(0,16)]
		public int binarySearchIterations = 6;

		[Tooltip("Increase accuracy of reflection hit after binary search by discarding points farther than a reduced thickness.")]
		public bool refineThickness = false;

        /// <summary>
        /// Only the High, Superb and Ultra presets write this (0.05, 0.02, 0.02); Fast and Medium
        /// keep whatever value was already stored.
        /// </summary>
        [Tooltip ("Assumed thickness of geometry in the depth buffer after binary search")]
        [Range (0.005f, 1f)]
        public float thicknessFine = 0.05f;

		/// <summary>
		/// Among the presets only Fast writes this (0.3); the other tiers keep the earlier value.
		/// </summary>
		[Tooltip ("Jitter helps smoothing edges")]
        [Range (0f, 1f)]
		public float jitter = 0.3f;

		[Tooltip ("Animates jitter every frame")]
		public bool animatedJitter = false;

        /// <summary>
        /// Only the Ultra preset turns this on, and every other preset turns it off.
        /// </summary>
        [Tooltip ("Performs a depth pre-pass to compute true thickness instead of assuming a fixed thickness for all geometry. This option can be expensive since it requires drawing the back depth of all opaque objects in the view frustum. You may need to increase the sample count as well.")]
		public bool computeBackFaces = false;

        [Tooltip ("Minimum allowed thickness for any geometry.")]
        [Range (0.01f, 1f)]
        public float thicknessMinimum = 0.16f;

        [Tooltip ("Which objects will be included in the back-faces depth pass")]
        public LayerMask computeBackFacesLayerMask = -1;

        /// <summary>
        /// The presets choose 3 for Fast, 2 for Medium and 1 for High, Superb and Ultra, all inside
        /// the slider's 1–4 range.
        /// </summary>
        [Tooltip ("Downsampling multiplier applied to the reflections")]
        [Range(1,4)]
        public int downsampling = 1;

        [Tooltip ("Bias applied to depth checking in forward pass. Increase if reflections desappear at the distance when downsampling is used")]
        [Min (0f)]
		public float depthBias = 0.03f;

        /// <summary>
        /// The presets enable this only for Superb and Ultra.
        /// </summary>
        [Tooltip ("Enables temporal filter which reduces flickering")]
        public bool temporalFilter = false;

        [Tooltip ("Temporal filter response speed determines how fast the history buffer is discarded")]
		public float temporalFilterResponseSpeed = 1f;

        /// <summary>
        /// Range affects only the inspector; values written from code or by CopyFrom reach the
        /// component without a 0–2 clamp.
        /// </summary>
        [Header("Reflection Intensity")]

        [Tooltip("Reflection multiplier")]
        [Range(0, 2)]
        public float reflectionsMultiplier = 1f;

        /// <summary>
        /// Nothing here keeps the minimum at or below the maximum; both fields are carried over
        /// exactly as stored.
        /// </summary>
        [Tooltip ("Reflection min intensity")]
        [Range (0f, 1f)]
		public float reflectionsMinIntensity = 0f;

        [Tooltip ("Reflection max intensity")]
        [Range (0f, 1f)]
		public float reflectionsMaxIntensity = 1f;

		[Tooltip ("Minimum smoothness to receive reflections")]
        [Range (0f, 1f)]
		public float smoothnessThreshold = 0f;

        [Tooltip ("Reduces reflection based on view angle")]
        [Range (0f, 1f)]
		public float fresnel = 0.75f;

        [Tooltip ("Reflection decay with distance to reflective point")]
		public float decay = 2f;

        [Tooltip ("Reduces intensity of specular reflections")]
		public bool specularControl = false;

        [Tooltip ("Power of the specular filter")]
        [Min (0f)]
        public float specularSoftenPower = 15f;

        [Tooltip ("Intensity of the skybox reflection. Use only if you wish to have skybox or camera background reflected on surfaces.")]
        [Range(0, 1)]
        public float skyboxIntensity = 0f;

        [Tooltip ("Resolution of the skybox snapshot cubemap. Usual values are 1024 or 2048.")]
        public SkyboxResolution skyboxResolution = SkyboxResolution._1024;

		[Tooltip ("How often the skybox should be baked")]
		public SkyboxUpdateMode skyboxUpdateMode = SkyboxUpdateMode.Interval;

        /// <summary>
        /// OnValidate does not clamp this, so a negative value set from code or read by CopyFrom
        /// goes to the component unchanged.
        /// </summary>
        [Tooltip ("Time in seconds between each skybox snapshot. 0 = continuous.")]
        public float skyboxUpdateInterval = 3f;

		[Tooltip("Specify if skybox contribution should be added to deferred reflections, forward reflections (objects with reflections scripts) or both. Note that in deferred, skybox contribution could be visible through transparent objects so you may also want to uncomment the [ImageEffectOpaque] line in ShinySSRR.cs to ensure reflections are rendered before transparent objects.")]
		public SkyboxContributionPass skyboxContributionPass = SkyboxContributionPass.Forward;

        /// <summary>
        /// Texture is a reference type, so ApplyTo and CopyFrom make the profile and the component
        /// point at the same texture object, not at separate copies.
        /// </summary>
        [Tooltip ("User defined cubemap for the skybox reflections")]
        public Texture skyboxCustomCubemap;

        [Tooltip ("Produces sharper reflections based on distance")]
        [Range (0f, 4f)]
        public float minimumBlur = 0.25f;

        [Tooltip ("Downsampling multiplier applied to the blur")]
        [Range(1,8)]
        public int blurDownsampling = 1;

        /// <summary>
        /// Vector2 is a value type, so ApplyTo and CopyFrom give each side its own copy, and a
        /// later change on one side does not affect the other.
        /// </summary>
        [Tooltip ("Custom directional blur strength")]
        public Vector2 blurStrength = Vector2.one;

        /// <summary>
        /// OnValidate links the four attenuation fields: it keeps the far start at or beyond the
        /// end of the near band (near start plus near range).
        /// </summary>
        [Tooltip ("Attenuates reflections near camera (attenuation start in meters)")]
		public float nearCameraAttenuationStart = 0f;

		[Tooltip ("Attenuates reflections near camera (range in meter)")]
		public float nearCameraAttenuationRange = 1f;

		[Tooltip ("Attenuates reflections far from camera (distance in meters)")]
		public float farCameraAttenuationStart = 900f;

		[Tooltip ("Attenuates reflections far from camera (range in meters)")]
		public float farCameraAttenuationRange = 100f;

        [Tooltip ("Controls the attenuation range of effect on screen borders")]
        [Range (0.5f, 2f)]
		public float vignetteSize = 1.1f;

        [Tooltip ("Controls the attenuation gradient of effect on screen borders")]
        [Range (0.1f, 10f)]
		public float vignettePower = 1.5f;

        [Header("Reflection Sharpness")]
        [Tooltip ("Ray dispersion with distance")]
        [Min (0f)]
        public float fuzzyness = 0f;

        [Tooltip ("Makes sharpen reflections near objects")]
        [Min (0f)]
        public float contactHardening = 0f;

        [Tooltip ("Uses any reflection script when rendering in deferred rendering path. Usually, when rendering in deferred, you don't need to add Reflections scripts to gameobjects to get reflections. However, some effects can be achieved on transparent objects like puddles by adding a Reflections script on them.")]
		public bool useReflectionsScripts = false;

        /// <summary>
        /// As with computeBackFacesLayerMask, -1 sets every bit and so selects all layers.
        /// </summary>
        [Tooltip ("Which reflections scripts can be used")]
        public LayerMask reflectionsScriptsLayerMask = -1;

        [Tooltip ("In deferred, skips full screen deferred pass. This way you can just compute reflections on surfaces with Reflections scripts.")]
        public bool skipDeferredPass = false;

        #endregion

        #region Functions

        /// <summary>
        /// Unity calls this in the editor when the asset loads or is edited in the inspector;
        /// assignments from code, including CopyFrom and the presets, do not run it. The near
        /// values are clamped first so that the far start is compared with the clamped end of the
        /// near band. For example, near start -2, near range 0.05 and far start 0 become 0, 0.1 and
        /// 0.1.
        /// </summary>
        void OnValidate () {
			nearCameraAttenuationStart = Mathf.Max(nearCameraAttenuationStart, 0f);
			nearCameraAttenuationRange = Mathf.Max(nearCameraAttenuationRange, 0.1f);
			farCameraAttenuationStart = Mathf.Max(farCameraAttenuationStart, nearCameraAttenuationStart + nearCameraAttenuationRange);
			farCameraAttenuationRange = Mathf.Max(farCameraAttenuationRange, 0.1f);
            maxRayLength = Mathf.Max (maxRayLength, 0f);
            thickness = Mathf.Max (thickness, 0f);
        }

        /// <summary>
        /// Copies every profile field onto the component one by one, with no clamping, so values
        /// set from code arrive exactly as stored. Run it after ApplyRaytracingPreset or any other
        /// edit to the profile, because the component holds its own copies and sees no change until
        /// then.
        /// </summary>
        public void ApplyTo (ShinySSRR ssr) {
            ssr.reflectionStyle = reflectionStyle;
            ssr.reflectionsMultiplier = reflectionsMultiplier;
            ssr.lowPrecision = lowPrecision;
            ssr.stopNaN = stopNaN;

            ssr.stencilCheck = stencilCheck;
            ssr.stencilValue = stencilValue;
            ssr.stencilCompareFunction = stencilCompareFunction;

            ssr.sampleCount = sampleCount;
            ssr.stepSize = stepSize;

			ssr.maxRayLength = maxRayLength;
            ssr.thickness = thickness;
			ssr.binarySearchIterations = binarySearchIterations;
			ssr.refineThickness = refineThickness;
            ssr.thicknessFine = thicknessFine;

            ssr.jitter = jitter;
			ssr.animatedJitter = animatedJitter;
			ssr.computeBackFaces = computeBackFaces;
			ssr.thicknessMinimum = thicknessMinimum;
            ssr.computeBackFacesLayerMask = computeBackFacesLayerMask;
			ssr.downsampling = downsampling;
			ssr.depthBias = depthBias;
			ssr.temporalFilter = temporalFilter;
			ssr.temporalFilterResponseSpeed = temporalFilterResponseSpeed;

            ssr.smoothnessThreshold = smoothnessThreshold;
			ssr.reflectionsMinIntensity = reflectionsMinIntensity;
			ssr.reflectionsMaxIntensity = reflectionsMaxIntensity;
			ssr.fresnel = fresnel;
			ssr.decay = decay;
			ssr.specularControl = specularControl;
			ssr.specularSoftenPower = specularSoftenPower;

            ssr.skyboxIntensity = skyboxIntensity;
            ssr.skyboxResolution = skyboxResolution;
			ssr.skyboxUpdateMode = skyboxUpdateMode;
			ssr.skyboxUpdateInterval = skyboxUpdateInterval;
			ssr.skyboxContributionPass = skyboxContributionPass;
            ssr.skyboxCustomCubemap = skyboxCustomCubemap;

			ssr.vignetteSize = vignetteSize;
			ssr.vignettePower = vignettePower;
			ssr.fuzzyness = fuzzyness;
			ssr.contactHardening = contactHardening;

			ssr.minimumBlur = minimumBlur;
			ssr.blurDownsampling = blurDownsampling;
			ssr.blurStrength = blurStrength;

			ssr.useReflectionsScripts = useReflectionsScripts;
            ssr.reflectionsScriptsLayerMask = reflectionsScriptsLayerMask;
            ssr.skipDeferredPass = skipDeferredPass;

			ssr.nearCameraAttenuationStart = nearCameraAttenuationStart;
			ssr.nearCameraAttenuationRange = nearCameraAttenuationRange;
			ssr.farCameraAttenuationStart = farCameraAttenuationStart;
			ssr.farCameraAttenuationRange = farCameraAttenuationRange;
        }

        /// <summary>
        /// Reads back from the component the same set of fields that ApplyTo writes, so a profile
        /// can capture the current setup. OnValidate does not run here, so values from the
        /// component that lie outside the inspector ranges are stored as they are.
        /// </summary>
        public void CopyFrom (ShinySSRR ssr) {

            reflectionStyle = ssr.reflectionStyle;
            reflectionsMultiplier = ssr.reflectionsMultiplier;
			lowPrecision = ssr.lowPrecision;
            stopNaN = ssr.stopNaN;

            stencilCheck = ssr.stencilCheck;
            stencilValue = ssr.stencilValue;
            stencilCompareFunction = ssr.stencilCompareFunction;

            sampleCount = ssr.sampleCount;
            stepSize = ssr.stepSize;

			maxRayLength = ssr.maxRayLength;
            thickness = ssr.thickness;
			binarySearchIterations = ssr.binarySearchIterations;
			refineThickness = ssr.refineThickness;
            thicknessFine = ssr.thicknessFine;

            jitter = ssr.jitter;
			animatedJitter = ssr.animatedJitter;
			computeBackFaces = ssr.computeBackFaces;
			thicknessMinimum = ssr.thicknessMinimum;
            computeBackFacesLayerMask = ssr.computeBackFacesLayerMask;
			downsampling = ssr.downsampling;
			depthBias = ssr.depthBias;
			temporalFilter = ssr.temporalFilter;
			temporalFilterResponseSpeed = ssr.temporalFilterResponseSpeed;

            smoothnessThreshold = ssr.smoothnessThreshold;
			reflectionsMinIntensity = ssr.reflectionsMinIntensity;
			reflectionsMaxIntensity = ssr.reflectionsMaxIntensity;
			fresnel = ssr.fresnel;
			decay = ssr.decay;
			specularControl = ssr.specularControl;
			specularSoftenPower = ssr.specularSoftenPower;

            skyboxIntensity = ssr.skyboxIntensity;
            skyboxResolution = ssr.skyboxResolution;
			skyboxUpdateMode = ssr.skyboxUpdateMode;
			skyboxUpdateInterval = ssr.skyboxUpdateInterval;
			skyboxContributionPass = ssr.skyboxContributionPass;
            skyboxCustomCubemap = ssr.skyboxCustomCubemap;

            vignetteSize = ssr.vignetteSize;
			vignettePower = ssr.vignettePower;
			fuzzyness = ssr.fuzzyness;
			contactHardening = ssr.contactHardening;

			minimumBlur = ssr.minimumBlur;
			blurDownsampling = ssr.blurDownsampling;
			blurStrength = ssr.blurStrength;

			useReflectionsScripts = ssr.useReflectionsScripts;
            reflectionsScriptsLayerMask = ssr.reflectionsScriptsLayerMask;
            skipDeferredPass = ssr.skipDeferredPass;

			nearCameraAttenuationStart = ssr.nearCameraAttenuationStart;
			nearCameraAttenuationRange = ssr.nearCameraAttenuationRange;
			farCameraAttenuationStart = ssr.farCameraAttenuationStart;
			farCameraAttenuationRange = ssr.farCameraAttenuationRange;
        }

        /// <summary>
        /// Changes only this profile's fields, and the component stays unchanged until ApplyTo
        /// runs. A preset value that matches no case leaves every field as it was. Each tier sets
        /// thickness through Mathf.Max, so an existing thicker setting survives the switch.
        /// </summary>
        public void ApplyRaytracingPreset (RaytracingPreset preset) {
            switch (preset) {
                // Fast uses the shortest rays, the fewest binary search steps and the largest
                // downsampling of all the tiers.
                case RaytracingPreset.Fast:
                    sampleCount = 16;
                    maxRayLength = 6;
                    binarySearchIterations = 4;
                    downsampling = 3;
                    thickness = Mathf.Max (thickness, 0.5f);
                    refineThickness = false;
                    jitter = 0.3f;
                    temporalFilter = false;
                    computeBackFaces = false;
                    break;
                // Medium writes neither jitter nor thicknessFine, so those keep their earlier
                // values, which may be left over from another tier.
                case RaytracingPreset.Medium:
                    sampleCount = 24;
                    maxRayLength = 12;
                    binarySearchIterations = 5;
                    downsampling = 2;
                    thickness = Mathf.Max (thickness, 0.5f);
                    refineThickness = false;
                    temporalFilter = false;
                    computeBackFaces = false;
                    break;
                case RaytracingPreset.High:
                    sampleCount = 48;
                    maxRayLength = 24;
                    binarySearchIterations = 6;
                    downsampling = 1;
                    thickness = Mathf.Max (thickness, 0.5f);
                    refineThickness = false;
                    thicknessFine = 0.05f;
                    temporalFilter = false;
                    computeBackFaces = false;
                    break;
                // Superb is the first tier that turns on refineThickness and the temporal filter,
                // with the tighter thicknessFine of 0.02.
                case RaytracingPreset.Superb:
                    sampleCount = 88;
                    maxRayLength = 48f;
                    binarySearchIterations = 7;
                    downsampling = 1;
                    thickness = Mathf.Max (thickness, 0.5f);
                    refineThickness = true;
                    thicknessFine = 0.02f;
                    temporalFilter = true;
                    computeBackFaces = false;
                    break;
                // Ultra is the only tier that also turns on the back-face depth pass, and it has
                // the highest sample count and the longest rays.
                case RaytracingPreset.Ultra:
                    sampleCount = 128;
                    maxRayLength = 64f;
                    binarySearchIterations = 8;
                    downsampling = 1;
                    thickness = Mathf.Max (thickness, 0.5f);
                    refineThickness = true;
                    thicknessFine = 0.02f;
                    temporalFilter = true;
                    computeBackFaces = true;
                    break;
            }
        }

        #endregion

    }


}
