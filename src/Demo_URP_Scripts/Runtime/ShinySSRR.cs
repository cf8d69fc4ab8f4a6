/*
 * Adds screen-space raytraced reflections to the attached camera as a legacy image effect.
 * OnEnable and OnValidate apply the profile, clamp the public settings and set the camera's depth
 * texture flags. LateUpdate refreshes a skybox cubemap, and OnPreCull can render back-face depth
 * with a hidden helper camera. OnRenderImage then hands the component to the nested SSRPass, which
 * copies the settings into a material and records and runs one command buffer per frame. The
 * static Reflections.needUpdateMaterials flag tells that pass to push settings into per-renderer
 * materials, and the static exclusion list is shared by every instance.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShinyScreenSpaceRaytracedReflections {
    [ExecuteInEditMode]
    [RequireComponent(typeof(Camera))]
    [ImageEffectAllowedInSceneView]
    public class ShinySSRR : MonoBehaviour
    {

        #region General settings

        [Header ("General Settings")]
        public ShinyProfile _profile;
        /// <summary>
        /// Chooses the composition path in SSRPass. ScreenSpaceReflections runs the compose,
        /// temporal and blur passes. Every other value blits the raycast result straight to the
        /// output, and DarkReflections also switches the combine blend to OneMinusSrcAlpha.
        /// </summary>
        public ReflectionStyle reflectionStyle;

        [Header("Advanced Options")]
        [Tooltip ("Show final result / debug view or compare view")]
        public OutputMode outputMode;

        [Tooltip ("HDR reflections")]
        public bool lowPrecision;

        [Tooltip("Prevents out of range colors when composing reflections in the destination buffer. This operation performs a ping-pong copy of the frame buffer which can be expensive. Use only if required.")]
        public bool stopNaN;

        [Tooltip("Enables stencil check during GI composition. This option let you exclude GI over certain objects that also use stencil buffer.")]
        public bool stencilCheck;

        [HideInInspector]
        public float stepSize;

        [Tooltip ("Increase accuracy of reflection hit after binary search by discarding points farther than a reduced thickness.")]
        public bool refineThickness;

        [Tooltip ("Animates jitter every frame")]
        public bool animatedJitter;

        [Tooltip ("Performs a depth pre-pass to compute true thickness instead of assuming a fixed thickness for all geometry. This option can be expensive since it requires drawing the back depth of all opaque objects in the view frustum. You may need to increase the sample count as well.")]
        public bool computeBackFaces;

        [Tooltip ("Enables temporal filter which reduces flickering")]
        public bool temporalFilter;

        [Tooltip ("Reflection min intensity")]
        [Range (0f, 1f)]
        public float reflectionsMinIntensity;

        [Tooltip ("Minimum smoothness to receive reflections")]
        [Range (0f, 1f)]
        public float smoothnessThreshold;

        [Tooltip("Reduces intensity of specular reflections")]
        public bool specularControl;

        [Tooltip("Intensity of the skybox reflection. Use only if you wish to have skybox or camera background reflected on surfaces.")]
        [Range(0f, 1f)]
        public float skyboxIntensity;

        [Tooltip("How often the skybox should be baked")]
        public SkyboxUpdateMode skyboxUpdateMode;

        [Tooltip("User defined cubemap for the skybox reflections")]
        public Texture skyboxCustomCubemap;

        [Tooltip ("Specify a volume where reflections can be rendered.")]
        public bool useCustomBounds;

        [Tooltip("Attenuates reflections near the camera (distance in meters)")]
        public float nearCameraAttenuationStart;

        #endregion

        #region Reflection Contribution Settings

        [Header("Reflection Sharpness")]

        [Min(0)]
        [Tooltip("Ray dispersion with distance")]
        public float fuzzyness;

        [Tooltip("Makes sharpen reflections near objects")]
        public float contactHardening;

        #endregion

        [Tooltip("Uses any reflection script when rendering in deferred rendering path. Usually, when rendering in deferred, you don't need to add Reflections scripts to gameobjects to get reflections. However, some effects can be achieved on transparent objects like puddles by adding a Reflections script on them.")]
        public bool useReflectionsScripts;

        [Tooltip("In deferred, skips full screen deferred pass. This way you can just compute reflections on surfaces with Reflections scripts.")]
        public bool skipDeferredPass;

        /// <summary>
        /// Assigning a different non-null profile applies it to this component at once. Assigning
        /// the same profile does nothing, and assigning null only clears the reference.
        /// </summary>
        public ShinyProfile profile {
            get {
                return _profile;
            }
            set {
                if (_profile != value) {
                    _profile = value;
                    if (_profile != null)
                    {
                        _profile.ApplyTo(this);
                    }
                }
            }
        }

        /// <summary>
        /// Any rendering path other than Forward, as resolved by the camera, counts as deferred.
        /// Returns false until UpdateCameraDepthTextureMode has fetched the camera.
        /// </summary>
        public bool isDeferredActive { get { return cam != null && cam.actualRenderingPath != RenderingPath.Forward; } }

        /// <summary>
        /// Created in OnEnable and kept across disable; OnDisable only releases its GPU resources.
        /// </summary>
        SSRPass renderPass;
        Shader shaderBackFaces;
        /// <summary>
        /// cam is fetched in UpdateCameraDepthTextureMode. backfacesCam is found or created lazily
        /// by ComputeBackDepth.
        /// </summary>
        Camera cam, backfacesCam;
        /// <summary>
        /// Back-face depth target, recreated whenever the downsampled camera size changes.
        /// </summary>
        RenderTexture backFacesRT;
        RenderTexture skyboxCubemap;
        /// <summary>
        /// Set by OnEnable, OnValidate and the interval timer, and consumed once by LateUpdate.
        /// </summary>
        bool needSkyboxUpdate;
        float lastSkyboxSnapshotTime;

        /// <summary>
        /// Overwrites the raytracing settings with fixed values for each preset. thickness is
        /// raised to at least 0.5 but never lowered, only Fast resets jitter, and only High, Superb
        /// and Ultra set thicknessFine. Every other field keeps its current value. Example: Medium
        /// on a component with thickness 0.8 keeps 0.8 and sets 24 samples, a ray length of 12 and
        /// downsampling 2.
        /// </summary>
        public void ApplyRaytracingPreset(RaytracingPreset preset) {
            switch (preset) {
                case RaytracingPreset.Fast:
                    sampleCount = 16;
                    maxRayLength = 6;
                    binarySearchIterations = 4;
                    downsampling = 3;
                    thickness = Mathf.Max(thickness, 0.5f);
                    refineThickness = false;
                    jitter = 0.3f;
                    temporalFilter = false;
                    computeBackFaces = false;
                    break;
                case RaytracingPreset.Medium:
                    sampleCount = 24;
                    maxRayLength = 12;
                    binarySearchIterations = 5;
                    downsampling = 2;
                    thickness = Mathf.Max(thickness, 0.5f);
                    refineThickness = false;
                    temporalFilter = false;
                    computeBackFaces = false;
                    break;
                case RaytracingPreset.High:
                    sampleCount = 48;
                    maxRayLength = 24;
                    binarySearchIterations = 6;
                    downsampling = 1;
                    thickness = Mathf.Max(thickness, 0.5f);
                    refineThickness = false;
                    thicknessFine = 0.05f;
                    temporalFilter = false;
                    computeBackFaces = false;
                    break;
                case RaytracingPreset.Superb:
                    sampleCount = 128;
                    maxRayLength = 32;
                    binarySearchIterations = 7;
                    downsampling = 1;
                    thickness = Mathf.Max(thickness, 0.5f);
                    refineThickness = true;
                    thicknessFine = 0.05f;
                    temporalFilter = true;
                    computeBackFaces = false;
                    break;
                case RaytracingPreset.Ultra:
                    sampleCount = 200;
                    maxRayLength = 64;
                    binarySearchIterations = 8;
                    downsampling = 1;
                    thickness = Mathf.Max(thickness, 0.5f);
                    refineThickness = true;
                    thicknessFine = 0.05f;
                    temporalFilter = true;
                    computeBackFaces = true;
                    break;
            }
            // Makes the next pass that reaches the per-object loop refresh the per-renderer
            // reflection materials; that loop then clears the flag.
            Reflections.needUpdateMaterials = true;
        }

        /// <summary>
        /// Forces the same per-renderer material refresh without changing any settings.
        /// </summary>
        public void Refresh() {
            Reflections.needUpdateMaterials = true;
        }

        #region Raytracing Settings

        [Tooltip ("Show reflections in SceneView window")]
        public bool showInSceneView = true;
        [Tooltip ("Position of the dividing line")]
        [Range (-0.01f, 1.01f)]
        public float separationPos = 0.5f;
        /// <summary>
        /// Compared against the stencil buffer with stencilCompareFunction, but only when
        /// stencilCheck is on.
        /// </summary>
        public int stencilValue = 1;
        public UnityEngine.Rendering.CompareFunction stencilCompareFunction = UnityEngine.Rendering.CompareFunction.NotEqual;

        [Tooltip ("Max number of samples used during the raymarch loop")]
        [Range (4, 256)]
        public int sampleCount = 16;

        [Tooltip ("Maximum reflection distance")]
        public float maxRayLength = 24;

        [Tooltip ("Assumed thickness of geometry in the depth buffer before binary search")]
        public float thickness = 0.2f;

        [Tooltip ("Number of refinements steps when a reflection hit is found")]
        [Range (0, 16)]
        public int binarySearchIterations = 6;

        [Tooltip ("Assumed thickness of geometry in the depth buffer after binary search")]
        [Range (0.005f, 1)]
        public float thicknessFine = 0.05f;

        [Tooltip ("Jitter helps smoothing edges")]
        [Range (0, 1)]
        public float jitter = 0.3f;

        [Tooltip("Minimum allowed thickness for any geometry.")]
        [Range(0.01f, 1f)]
        public float thicknessMinimum = 0.16f;

        [Tooltip ("Which objects will be included in the back-faces depth pass")]
        public LayerMask computeBackFacesLayerMask = -1;

        [Tooltip ("Downsampling multiplier applied to the reflections")]
        [Range (1, 4)]
        public int downsampling = 1;

        [Tooltip ("Bias applied to depth checking in forward pass. Increase if reflections desappear at the distance when downsampling is used")]
        [Min (0)]
        public float depthBias = 0.03f;

        [Tooltip("Temporal filter response speed determines how fast the history buffer is discarded")]
        public float temporalFilterResponseSpeed = 1;

        #endregion

        #region Intensity Settings

        [Header("Reflection Intensity")]
        [Tooltip ("Reflection multiplier")]
        [Range (0, 2f)]
        public float reflectionsMultiplier = 1f;

        [Tooltip ("Reflection max intensity")]
        [Range (0, 1f)]
        public float reflectionsMaxIntensity = 1f;

        [Range (0, 1f)]
        [Tooltip ("Reduces reflection based on view angle")]
        public float fresnel = .75f;

        [Tooltip ("Reflection decay with distance to reflective point")]
        public float decay = 2;

        [Min (0)]
        [Tooltip ("Power of the specular filter")]
        public float specularSoftenPower = 15f;

        #endregion

        #region Skybox
        [Tooltip("Resolution of the skybox snapshot cubemap. Usual values are 1024 or 2048.")]
        public SkyboxResolution skyboxResolution = SkyboxResolution._1024;

        [Tooltip("Time in seconds between each skybox snapshot. 0 = continuous.")]
        public float skyboxUpdateInterval = 3f;

        [Tooltip("Specify if skybox contribution should be added to deferred reflections, forward reflections (objects with reflections scripts) or both. Note that in deferred, skybox contribution could be visible through transparent objects so you may also want to uncomment the [ImageEffectOpaque] line in ShinySSRR.cs to ensure reflections are rendered before transparent objects.")]
        public SkyboxContributionPass skyboxContributionPass = SkyboxContributionPass.Forward;
        #endregion

        /// <summary>
        /// The default box spans 20000 units per axis. It is only used when useCustomBounds is on
        /// in deferred.
        /// </summary>
        public Vector3 boundsMin = new Vector3(-10000, -10000, -10000);
        public Vector3 boundsMax = new Vector3(10000, 10000, 10000);

        /// <summary>
        /// Controls the attenuation range of effect on screen borders.
        /// </summary>
        [Range(0.5f, 2f)]
        [Tooltip("Controls the attenuation range of effect on screen borders")]
        public float vignetteSize = 1.1f;

        /// <summary>
        /// Controls the attenuation gradient of effect on screen borders.
        /// </summary>
        [Range(0.1f, 10f)]
        [Tooltip("Controls the attenuation gradient of effect on screen borders")]
        public float vignettePower = 1.5f;

        /// <summary>
        /// Attenuate reflections near camera
        /// </summary>
        [Tooltip("Attenuates reflections near the camera (range in meters)")]
        public float nearCameraAttenuationRange = 1.0f;

        /// <summary>
        /// Attenuate reflections far from camera
        /// </summary>
        [Tooltip("Attenuates reflections far from the camera (distance in meters)")]
        public float farCameraAttenuationStart = 900.0f;

        /// <summary>
        /// Attenuate reflections far from camera
        /// </summary>
        [Tooltip("Attenuates reflections far from the camera (range in meters)")]
        public float farCameraAttenuationRange = 100.0f;

        /// <summary>
        /// Produces sharper reflections based on distance
        /// </summary>
        [Range (0, 4)]
        [Tooltip ("Produces sharper reflections based on distance")]
        public float minimumBlur = 0.25f;

        [Tooltip ("Downsampling multiplier applied to the blur")]
        [Range (1, 8)]
        public int blurDownsampling = 1;

        /// <summary>
        /// Custom directional blur strength. Values greater than 0 provides a directional blur (simulates simple motion blur). For a custom blur you should disable "minimum blur" above.
        /// </summary>
        [Tooltip ("Custom directional blur strength")]
        public Vector2 blurStrength = Vector2.one;

        [Tooltip ("Which reflections scripts can be used when in deferred.")]
        public LayerMask reflectionsScriptsLayerMask = -1;

        /// <summary>
        /// Releases GPU resources but keeps renderPass. The material destroyed here compares equal
        /// to null afterwards, so Setup creates a new one on next use.
        /// </summary>
        private void OnDisable () {
            if (renderPass != null) {
                renderPass.Cleanup ();
            }
            if (backFacesRT != null) {
                backFacesRT.Release ();
                DestroyImmediate (backFacesRT);
            }
            if (backfacesCam != null) {
                // Destroys whichever back-faces camera was in use, including one that
                // ComputeBackDepth found rather than created.
                DestroyImmediate (backfacesCam.gameObject);
            }
            ReleaseSkyboxCubemap();
        }

        private void OnEnable () {
            // Profile values override the serialized fields on every enable, before the ray length
            // fallback and the camera flags are set up.
            if (_profile != null)
            {
                _profile.ApplyTo(this);
            }
            if (maxRayLength == 0) {
                maxRayLength = Mathf.Max (0.1f, stepSize * sampleCount);
            }
            if (renderPass == null) {
                renderPass = new SSRPass ();
            }
            // Back-face replacement shader, looked up by name each time the component is enabled
            // and used by ComputeBackDepth.
            shaderBackFaces = Shader.Find ("Hidden/Talbenex/SSR_BackFaces");
            UpdateCameraDepthTextureMode ();
            // Forces a skybox bake on the next LateUpdate, whatever the update mode.
            needSkyboxUpdate = true;
        }

        /// <summary>
        /// Editor-time clamps, applied in order so that later limits use values already clamped.
        /// The near start and range are fixed before the far start is limited; for example, a near
        /// start of 5 and a range of 2 raise a far start of 4 to 7.
        /// </summary>
        private void OnValidate () {
            decay = Mathf.Max (1f, decay);
            if (maxRayLength == 0) {
                // Unlike in OnEnable, this fallback is not floored here; the next line applies the
                // 0.1 minimum.
                maxRayLength = stepSize * sampleCount;
            }
            maxRayLength = Mathf.Max (0.1f, maxRayLength);
            fuzzyness = Mathf.Max (0, fuzzyness);
            thickness = Mathf.Max (0.01f, thickness);
            thicknessFine = Mathf.Max (0.01f, thicknessFine);
            contactHardening = Mathf.Max(0, contactHardening);
            reflectionsMaxIntensity = Mathf.Max(reflectionsMinIntensity, reflectionsMaxIntensity);
            blurStrength.x = Mathf.Max (blurStrength.x, 0);
            blurStrength.y = Mathf.Max(blurStrength.y, 0);
            temporalFilterResponseSpeed = Mathf.Max(0, temporalFilterResponseSpeed);
            skyboxUpdateInterval = Mathf.Max(0, skyboxUpdateInterval);
            nearCameraAttenuationStart = Mathf.Max(0, nearCameraAttenuationStart);
            nearCameraAttenuationRange = Mathf.Max(0.001f, nearCameraAttenuationRange);
            farCameraAttenuationStart = Mathf.Max(nearCameraAttenuationStart + nearCameraAttenuationRange, farCameraAttenuationStart);
            farCameraAttenuationRange = Mathf.Max(0.001f, farCameraAttenuationRange);
            UpdateCameraDepthTextureMode ();
            needSkyboxUpdate = true;
        }

        /// <summary>
        /// Adds the depth texture, and motion vectors for the temporal filter in play mode. Flags
        /// are only ever OR-ed in and never removed here.
        /// </summary>
        void UpdateCameraDepthTextureMode () {
            cam = GetComponent<Camera>();
            cam.depthTextureMode |= DepthTextureMode.Depth;
            if (temporalFilter && Application.isPlaying) {
                cam.depthTextureMode |= DepthTextureMode.MotionVectors;
            }
        }


        /// <summary>
        /// Bakes the skybox at most once per frame, and only while this camera is a Game camera;
        /// otherwise the request stays pending.
        /// </summary>
        private void LateUpdate () {

            if (skyboxIntensity <= 0) return;

            // Example: an interval of 3 with the last snapshot at 10 s triggers at 13 s or later
            // and records that time as the new snapshot time.
            if (skyboxUpdateMode == SkyboxUpdateMode.Interval && Time.time - lastSkyboxSnapshotTime >= skyboxUpdateInterval) {
                lastSkyboxSnapshotTime = Time.time;
                needSkyboxUpdate = true;
            }

            if (needSkyboxUpdate && cam.cameraType == CameraType.Game) {
                needSkyboxUpdate = false;
                UpdateSkyboxCubemap();
            }
        }


        /// <summary>
        /// Injects back faces pass
        /// </summary>
        private void OnPreCull () {
            // OnPreCull runs before this camera culls and renders, so the back depth texture
            // exists before OnRenderImage runs SSRPass.
            if (computeBackFaces) {
                ComputeBackDepth ();
            }
        }

        /// <summary>
        /// Post processing pass
        /// </summary>
        void OnRenderImage (RenderTexture source, RenderTexture destination) {
            // Setup runs every frame, so inspector changes reach the material before the command
            // buffer is built.
            renderPass.Setup (this, isDeferredActive);
            renderPass.Execute (source, destination, cam);
        }

        /// <summary>
        /// Computes the back depth of objects
        /// </summary>
        void ComputeBackDepth () {
            // Reuses an existing BackfacesCamera object, inactive ones included, before creating a
            // new one; only the first one found is used.
            if (backfacesCam == null) {
                var hiddenCam = UnityEngine.Object.FindAnyObjectByType<BackfacesCamera> (FindObjectsInactive.Include);
                if (hiddenCam != null) {
                    backfacesCam = hiddenCam.GetComponent<Camera>();
                }
            }
            if (backfacesCam == null) {
                // The helper camera is hidden, not saved and left inactive, so it renders only
                // through the RenderWithShader call below.
                GameObject camGo = new GameObject ("SSSR Backfaces Camera", typeof (Camera), typeof (BackfacesCamera));
                camGo.hideFlags = HideFlags.HideAndDontSave;
                backfacesCam = camGo.GetComponent<Camera>();
                camGo.SetActive (false);
            }

            // The division is integer division before the ceiling, so 1921 pixels at downsampling
            // 2 give 960.
            int rtWidth = Mathf.CeilToInt (cam.pixelWidth / downsampling);
            int rtHeight = Mathf.CeilToInt (cam.pixelHeight / downsampling);
            if (backFacesRT == null || backFacesRT.width != rtWidth || backFacesRT.height != rtHeight) {
                if (backFacesRT != null) {
                    backFacesRT.Release ();
                    DestroyImmediate (backFacesRT);
                }
                // Single-channel half-float target with a 16-bit depth buffer, point-sampled and
                // without MSAA.
                backFacesRT = new RenderTexture (rtWidth, rtHeight, 16, RenderTextureFormat.RHalf, RenderTextureReadWrite.Linear);
                backFacesRT.antiAliasing = 1;
                backFacesRT.filterMode = FilterMode.Point;
            }
            // Copies every main camera setting first, then overrides the ones the back-face render
            // needs.
            backfacesCam.CopyFrom (cam);
            backfacesCam.cullingMask = cam.cullingMask & computeBackFacesLayerMask;
            backfacesCam.renderingPath = RenderingPath.Forward;
            // Cleared pixels hold the far clip distance in the red channel, the only channel that
            // RHalf keeps.
            backfacesCam.backgroundColor = new Color (cam.farClipPlane, 0, 0, 0);
            backfacesCam.clearFlags = CameraClearFlags.SolidColor;
            backfacesCam.targetTexture = backFacesRT;
            backfacesCam.depthTextureMode = DepthTextureMode.None;
            backfacesCam.allowHDR = false;
            backfacesCam.allowMSAA = false;
            // The far clip is capped at 100, so a main camera reaching 1000 gets back faces only
            // up to 100.
            backfacesCam.farClipPlane = Mathf.Min(100, cam.farClipPlane);
            // Replaces each object's shader according to its RenderType tag; objects whose tag has
            // no match in the replacement shader are not drawn.
            backfacesCam.RenderWithShader (shaderBackFaces, "RenderType");
            Shader.SetGlobalTexture (ShaderParams.DownscaledBackDepthRT, backFacesRT);
            // Detaches the texture from the helper camera; it stays published as a global for the
            // reflection shaders.
            backfacesCam.targetTexture = null;
        }

        #region Skybox

        /// <summary>
        /// Releases and destroys the skybox texture. The field then compares equal to null, so
        /// UpdateSkyboxCubemap creates a new one.
        /// </summary>
        private void ReleaseSkyboxCubemap()
        {
            if (skyboxCubemap == null) return;
            skyboxCubemap.Release();
            DestroyImmediate(this.skyboxCubemap);
        }

        /// <summary>
        /// Renders the skybox (and side objects, if the camera culling mask is enabled) and then renders the reflection cubemap for the shader
        /// </summary>
        public void UpdateSkyboxCubemap() {

            // Custom mode only publishes the user cubemap and skips rendering.
            if (skyboxUpdateMode == SkyboxUpdateMode.CustomCubemap) {
                Shader.SetGlobalTexture(ShaderParams.SkyboxCubemap, skyboxCustomCubemap);
                return;
            }

            if (this.cam == null) return;

            // Store current settings
            int currentCullingMask = cam.cullingMask;
            float currentFarPlane = cam.farClipPlane;

            // An empty culling mask and a 0.1-unit depth range leave only the background in the
            // bake. Both settings are restored after RenderToCubemap.
            cam.cullingMask = 0;
            cam.farClipPlane = cam.nearClipPlane + 0.1f; // lite version for skybox only: no side objects

            // Cubemap definition
            int resSize = (int)Mathf.Pow(2, (int)(skyboxResolution+4));
            // Example: _2048 is index 7 and gives 2^11 = 2048. The clamp keeps any enum value
            // between 16 and 8192.
            resSize = Mathf.Clamp(resSize, 16, 8192);
            // Recreated only when the size changes; cube faces are square, so checking the width
            // is enough.
            if (skyboxCubemap == null || skyboxCubemap.width != resSize)
            {
                ReleaseSkyboxCubemap();
                this.skyboxCubemap = new RenderTexture(resSize, resSize, 0)
                {
                    dimension = UnityEngine.Rendering.TextureDimension.Cube
                };
            }

            cam.RenderToCubemap(skyboxCubemap);
            // Published as a global, so every shader that reads SkyboxCubemap sees the new bake.
            Shader.SetGlobalTexture(ShaderParams.SkyboxCubemap, skyboxCubemap);

            // Restore scene
            cam.cullingMask = currentCullingMask;
            cam.farClipPlane = currentFarPlane;
        }

        #endregion


        /// <summary>
        /// Static, so every ShinySSRR instance draws the same exclusion renderers. The Contains
        /// checks keep each entry in the list at most once.
        /// </summary>
        private static readonly List<ExcludeReflections> excludedReflections = new List<ExcludeReflections>();
        public static void RegisterExcludeReflections(ExcludeReflections o) {
            if (!excludedReflections.Contains(o)) {
                excludedReflections.Add(o);
            }
        }

        public static void UnregisterExcludeReflections(ExcludeReflections o) {
            if (excludedReflections.Contains(o)) {
                excludedReflections.Remove(o);
            }
        }

        #region post-processing
        /// <summary>
        /// Owns the material, noise texture, command buffer and temporal history for one ShinySSRR.
        /// Setup must run before Execute each frame, because Execute reads the settings reference
        /// and the blur pyramid ids that Setup stores.
        /// </summary>
        class SSRPass {
            const string SHINY_CBUFNAME = "Shiny_SSR";
            /// <summary>
            /// Base jitter scale. With animatedJitter at frame 1000 it becomes 0.618034 × (1000 %
            /// 480) = 24.72.
            /// </summary>
            const float GOLDEN_RATIO = 0.618034f;

            Material mat, matExclude;
            Texture noiseTex;

            ShinySSRR settings;
            CommandBuffer cmd;
            /// <summary>
            /// Shader property ids _BlurRTMip0 to _BlurRTMip4 for the blur chain, built once in
            /// Setup.
            /// </summary>
            int[] rtPyramid;
            /// <summary>
            /// Temporal history, a persistent texture that survives between frames, unlike the
            /// command buffer temporaries.
            /// </summary>
            RenderTexture rtAcum;
            const int MIP_COUNT = 5;

            public void Setup (ShinySSRR settings, bool deferred) {
                this.settings = settings;
                if (cmd == null) {
                    cmd = new CommandBuffer () { name = SHINY_CBUFNAME };
                }
                if (mat == null) {
                    // Materials are created lazily; matExclude stays null when its shader is not
                    // found.
                    Shader shader = Shader.Find ("Hidden/Talbenex/SSR");
                    mat = new Material (shader);
                }
                if (matExclude == null) {
                    Shader shader = Shader.Find ("Hidden/Talbenex/SSR_Exclude");
                    if (shader != null) {
                        matExclude = new Material (shader);
                    }
                }
                if (noiseTex == null) {
                    // The blue-noise texture is loaded from Resources once and then rebound every
                    // frame.
                    noiseTex = Resources.Load<Texture> ("SSR/blueNoiseSSR64");
                }
                mat.SetTexture (ShaderParams.NoiseTex, noiseTex);
                mat.SetVector (ShaderParams.SSRSettings2, new Vector4 (settings.jitter, settings.contactHardening, settings.reflectionsMultiplier, 0));
                mat.SetVector(ShaderParams.SSRSettings4, new Vector4(settings.separationPos, settings.reflectionsMinIntensity, settings.reflectionsMaxIntensity, settings.specularSoftenPower));
                mat.SetVector(ShaderParams.SSRBlurStrength, new Vector4(settings.blurStrength.x, settings.blurStrength.y, settings.vignetteSize, settings.vignettePower));
                // x is the absolute fine thickness, thicknessFine × thickness.
                mat.SetVector(ShaderParams.SSRSettings5, new Vector4(settings.thicknessFine * settings.thickness, settings.smoothnessThreshold, settings.skyboxIntensity, 0));
                // Set as a global rather than on the material, so any shader reading SSRSettings6
                // gets the same attenuation distances.
                Shader.SetGlobalVector(ShaderParams.SSRSettings6, new Vector4(settings.nearCameraAttenuationStart, settings.nearCameraAttenuationRange, settings.farCameraAttenuationStart, settings.farCameraAttenuationRange));

                if (settings.specularControl) {
                    mat.EnableKeyword ("SSR_DENOISE");
                }
                else {
                    mat.DisableKeyword ("SSR_DENOISE");
                }
                mat.SetFloat (ShaderParams.MinimumBlur, settings.minimumBlur);
                mat.SetInt (ShaderParams.StencilValue, settings.stencilValue);
                // Passes Always when stencilCheck is off, so the stencil comparison never rejects
                // a pixel.
                mat.SetInt(ShaderParams.StencilCompareFunction, settings.stencilCheck ? (int)settings.stencilCompareFunction : ((int)CompareFunction.Always));

                if (settings.reflectionStyle == ReflectionStyle.DarkReflections)
                {
                    mat.EnableKeyword("SSR_DARK_REFLECTIONS");
                    mat.SetInt(ShaderParams.CombineOp, (int)BlendMode.OneMinusSrcAlpha);
                }
                else
                {
                    mat.DisableKeyword("SSR_DARK_REFLECTIONS");
                    mat.SetInt(ShaderParams.CombineOp, (int)BlendMode.One);
                }

                if (settings.computeBackFaces) {
                    // A global keyword, so it affects every shader that uses it, not only this
                    // material.
                    Shader.EnableKeyword ("SSR_BACK_FACES");
                    Shader.SetGlobalFloat (ShaderParams.MinimumThickness, settings.thicknessMinimum);
                }
                else {
                    Shader.DisableKeyword ("SSR_BACK_FACES");
                }

                // Raycast-only keywords and vectors are written only in deferred; in forward they
                // keep their previous values.
                if (deferred) {
                    if (settings.jitter > 0) {
                        mat.EnableKeyword ("SSR_JITTER");
                    }
                    else {
                        mat.DisableKeyword ("SSR_JITTER");
                    }

                    if (settings.refineThickness) {
                        mat.EnableKeyword ("SSR_THICKNESS_FINE");
                    }
                    else {
                        mat.DisableKeyword ("SSR_THICKNESS_FINE");
                    }


                    mat.SetVector (ShaderParams.SSRSettings, new Vector4 (settings.thickness, settings.sampleCount, settings.binarySearchIterations, settings.maxRayLength));
                    mat.SetVector (ShaderParams.MaterialData, new Vector4 (0, settings.fresnel, settings.fuzzyness, settings.decay));
                    if (settings.useCustomBounds) {
                        mat.EnableKeyword ("SSR_LIMIT_BOUNDS");
                        mat.SetVector (ShaderParams.BoundsMin, settings.boundsMin);
                        mat.SetVector (ShaderParams.BoundsSize, settings.boundsMax - settings.boundsMin);
                    } else {
                        mat.DisableKeyword ("SSR_LIMIT_BOUNDS");
                    }
                }

                // The ids are computed once; the length check rebuilds them only if the array size
                // differs from MIP_COUNT.
                if (rtPyramid == null || rtPyramid.Length != MIP_COUNT) {
                    rtPyramid = new int[MIP_COUNT];
                    for (int k = 0; k < rtPyramid.Length; k++) {
                        rtPyramid[k] = Shader.PropertyToID ("_BlurRTMip" + k);
                    }
                }
            }

            /// <summary>
            /// Builds and runs the command buffer that writes reflections into source. It then
            /// copies source to destination with pass 0, even when ExecuteInternal returned early.
            /// </summary>
            public void Execute (RenderTexture source, RenderTexture destination, Camera cam) {
                ExecuteInternal (source, cam);
                Graphics.Blit (source, destination, mat, 0);
            }

            readonly Plane[] frustumPlanes = new Plane[6];

            void ExecuteInternal (RenderTexture source, Camera cam) {

                // Only Game cameras, and SceneView cameras while showInSceneView is on, get
                // reflections. Other camera types, such as previews, pass through unchanged.
                if (cam.cameraType == CameraType.SceneView) {
                    if (!settings.showInSceneView)
                        return;
                } else if (cam.cameraType != CameraType.Game) {
                    return;
                }

                // Reflection targets copy the source descriptor, with MSAA off and a downsampled
                // size.
                RenderTextureDescriptor desc = source.descriptor;
                desc.colorFormat = settings.lowPrecision ? RenderTextureFormat.ARGB32 : RenderTextureFormat.ARGBHalf;
                desc.width /= settings.downsampling;
                desc.height /= settings.downsampling;
                desc.msaaSamples = 1;

                float jitterScale = GOLDEN_RATIO;
                if (settings.animatedJitter) {
                    jitterScale *= Time.frameCount % 480;
                }
                
                // A global vector holding the downsampled size, for example 640 × 360, so shaders
                // work at the size of the actual target.
                Shader.SetGlobalVector (ShaderParams.SSRSettings3, new Vector4 (desc.width, desc.height, jitterScale, settings.depthBias));

                // firstTime controls whether the per-object pass runs; in deferred it follows
                // useReflectionsScripts.
                bool firstTime = true;
                int count = Reflections.instances.Count;
                // skipDeferredPass turns a deferred camera into the forward-only flow below.
                bool deferredRendering = settings.isDeferredActive && !settings.skipDeferredPass;
                if (deferredRendering) {
                    firstTime = settings.useReflectionsScripts;
                    cmd.Clear ();
                    // Depth is downscaled before the raycast blit reads it.
                    ComputeDepth (desc);
                    mat.SetMatrix (ShaderParams.WorldToViewDir, cam.worldToCameraMatrix);
                    if (settings.skyboxIntensity > 0 && settings.skyboxContributionPass != SkyboxContributionPass.Forward) {
                        cmd.EnableShaderKeyword("SSR_SKYBOX");
                        mat.SetMatrix(ShaderParams.ViewToWorldDir, cam.cameraToWorldMatrix);
                    } else {
                        cmd.DisableShaderKeyword("SSR_SKYBOX");
                    }
                    if (settings.useCustomBounds) {
                        mat.SetMatrix (ShaderParams.ClipToWorld, cam.cameraToWorldMatrix * cam.projectionMatrix.inverse);
                    }
                    cmd.GetTemporaryRT (ShaderParams.RayCast, desc, FilterMode.Point);
                    // When the per-object pass will also draw into the raycast target, that target
                    // is cleared first.
                    if (count > 0 && firstTime) {
                        cmd.SetRenderTarget (ShaderParams.RayCast);
                        cmd.ClearRenderTarget (true, false, new Color (0, 0, 0, 0));
                    }
                    cmd.Blit (source, ShaderParams.RayCast, mat, 8);   // raycast
                }

                // Forward with no Reflections objects has nothing to draw; Execute still copies
                // the frame.
                if (count == 0 && !deferredRendering) {
                    return;
                }

                if (count > 0 && firstTime) {

                    // In forward, the buffer is cleared here, and depth plus the raycast target
                    // are set up lazily on the first renderer that passes every test. A frame
                    // where every object is culled records nothing and returns below.
                    bool noSceneReflections = !deferredRendering;
                    if (noSceneReflections) {
                        cmd.Clear ();
                    }
                    if (settings.skyboxIntensity > 0 && settings.skyboxContributionPass != SkyboxContributionPass.Deferred) {
                        cmd.EnableShaderKeyword("SSR_SKYBOX");
                    } else {
                        cmd.DisableShaderKeyword("SSR_SKYBOX");
                    }

                    // Compute frustum planes
                    GeometryUtility.CalculateFrustumPlanes (cam, frustumPlanes);

                    // Distance culling settings
                    float cullDistance = settings.farCameraAttenuationStart + settings.farCameraAttenuationRange;
                    // Objects farther away than the far attenuation end plus their largest bounds
                    // extent are skipped. Squared distances avoid a square root; for example, 1000
                    // + 20 gives a limit of 1020.
                    Vector3 camPos = cam.transform.position;

                    // Process all objects in viewing frustum
                    for (int i = 0; i < count; i++) {
                        Reflections obj = Reflections.instances [i];
                        if (obj == null)
                            continue;
                        // Layer bit test; for example, layer 8 checks bit 256 of the mask.
                        if ((settings.reflectionsScriptsLayerMask.value & (1 << obj.gameObject.layer)) == 0)
                            continue;

                        int rendererCount = obj.ssrRenderers.Count;
                        for (int k = 0; k < rendererCount; k++) {
                            
                            var ssrObj = obj.ssrRenderers [k];
                            var renderer = ssrObj.renderer;
                            if (renderer == null)
                                continue;

                            // isVisible is true if any camera renders the object, so the frustum
                            // tests below narrow it to this camera.
                            if (!renderer.isVisible)
                            {
                                continue;
                            }

                            Vector3 rendererPos = renderer.transform.position;
                            Vector3 extents = renderer.bounds.extents;
                            float maxExtent = Mathf.Max(extents.x, extents.y);
                            maxExtent = Mathf.Max(maxExtent, extents.z);
                            float maxDistance = cullDistance + maxExtent;
                            if (Vector3.SqrMagnitude(rendererPos - camPos) > maxDistance * maxDistance)
                            {
                                continue;
                            }

                            // While the flag is set, the material change check runs on each
                            // visible, in-range renderer before the frustum test.
                            if (Reflections.needUpdateMaterials) {
                                ssrObj.CheckMaterialChanges(mat);
                            }

                            // Statically batched renderers are tested against stored static
                            // bounds, or else against collider bounds. If they have neither, no
                            // frustum test is applied.
                            if (renderer.isPartOfStaticBatch)
                            {
                                if (ssrObj.hasStaticBounds)
                                {
                                    if (!GeometryUtility.TestPlanesAABB(frustumPlanes, ssrObj.staticBounds)) continue;
                                }
                                else if (ssrObj.collider != null)
                                {
                                    if (!GeometryUtility.TestPlanesAABB(frustumPlanes, ssrObj.collider.bounds))
                                        continue;
                                }
                            } else if(!GeometryUtility.TestPlanesAABB(frustumPlanes, renderer.bounds)) { 
                                continue;
                            }

                            // First use initialises the materials and applies properties. After
                            // that, properties refresh only while needUpdateMaterials is set.
                            if (!ssrObj.isInitialized) {
                                ssrObj.Init (mat);
                                ssrObj.UpdateMaterialProperties (obj, settings);
                            } else if (Reflections.needUpdateMaterials) {
                                ssrObj.UpdateMaterialProperties (obj, settings);
                            }

                            if (ssrObj.exclude) // check if object is excluded for raycasting (but will still be part of backward depth pass in case this pass is use)
                                continue;

                            if (noSceneReflections) {
                                noSceneReflections = false;
                                ComputeDepth (desc);
                                cmd.GetTemporaryRT (ShaderParams.RayCast, desc, FilterMode.Point);
                                cmd.SetRenderTarget (ShaderParams.RayCast);
                                cmd.ClearRenderTarget (true, true, new Color (0, 0, 0, 0));
                            }

                            for (int subMeshIndex = 0; subMeshIndex < ssrObj.ssrMaterials.Length; subMeshIndex++) {
                                // A subMeshMask of zero or less draws every submesh. Otherwise bit
                                // i selects submesh i; for example, 5 draws submeshes 0 and 2,
                                // each with shader pass 1.
                                if (obj.subMeshMask <= 0 || ((1 << subMeshIndex) & obj.subMeshMask) != 0) {
                                    Material ssrObjMat = ssrObj.ssrMaterials [subMeshIndex];
                                    cmd.DrawRenderer (renderer, ssrObjMat, subMeshIndex, 1);
                                }
                            }

                        }
                    }
                    // Cleared after the loop, so a material update request is served once, by the
                    // first pass that reaches this loop.
                    Reflections.needUpdateMaterials = false;
                    if(noSceneReflections) return; // there are no reflections in the scene
                }   

                // Look for exclude reflections areas
                int excludedReflectionCount = excludedReflections.Count;
                // Visible exclusion renderers are drawn with matExclude into the target bound
                // last, which is the raycast texture in every path that reaches here.
                for (int i = 0; i < excludedReflectionCount; i++) {
                    ExcludeReflections o = excludedReflections [i];
                    if (o == null || !o.enabled || o.renderers == null)
                        continue;
                    int rendererCount = o.renderers.Length;
                    for (int k = 0; k < rendererCount; k++) {
                        var rr = o.renderers [k];
                        if (!rr.isVisible)
                            continue;
                        cmd.DrawRenderer (rr, matExclude);
                    }
                }

                RenderTextureDescriptor rtDesc = desc;
                // Colour-only descriptor for the compose, temporal and blur targets.
                rtDesc.depthBufferBits = 0;

                // Combine settings
                if (settings.reflectionStyle == ReflectionStyle.ScreenSpaceReflections) {
                    // Compose enables the skybox whenever its intensity is above zero, independent
                    // of skyboxContributionPass.
                    if (settings.skyboxIntensity > 0)
                    {
                        mat.SetVector(ShaderParams.CameraViewDir, cam.transform.forward);
                        cmd.EnableShaderKeyword("SSR_SKYBOX");
                    } else
                    {
                        cmd.DisableShaderKeyword("SSR_SKYBOX");
                    }

                    // Bilinear filtering only when the reflections are smaller than the screen.
                    FilterMode reflFilterMode = (settings.downsampling > 1) ? FilterMode.Bilinear : FilterMode.Point;
                    cmd.GetTemporaryRT (ShaderParams.ReflectionsTex, rtDesc, reflFilterMode);
                    cmd.Blit (source, ShaderParams.ReflectionsTex, mat, 2); // compose

                    RenderTargetIdentifier src = ShaderParams.ReflectionsTex;
                    // Temporal history is kept only for Game cameras in play mode; otherwise any
                    // existing history is released.
                    if (settings.temporalFilter && cam.cameraType == CameraType.Game && Application.isPlaying) {
                        if (rtAcum != null) {
                            if (rtAcum.width != rtDesc.width || rtAcum.height != rtDesc.height) {
                                rtAcum.Release ();
                                DestroyImmediate (rtAcum);
                                rtAcum = null;
                            }
                        }
                        // A new history is seeded with the current composed frame before the first
                        // blend.
                        if (rtAcum == null) {
                            rtAcum = new RenderTexture (rtDesc);
                            rtAcum.Create ();

                            // initialize acum buffer
                            cmd.CopyTexture (ShaderParams.ReflectionsTex, rtAcum);
                        }
                        mat.SetFloat (ShaderParams.TemporalResponseSpeed, settings.temporalFilterResponseSpeed);
                        Shader.SetGlobalTexture (ShaderParams.PrevResolveNameId, rtAcum);
                        cmd.GetTemporaryRT (ShaderParams.TempAcum, rtDesc, reflFilterMode);

                        // Pass 10 blends the current frame with the history bound as
                        // PrevResolveNameId. The result becomes the new history and the input to
                        // the blur chain.
                        cmd.Blit (ShaderParams.ReflectionsTex, ShaderParams.TempAcum, mat, 10);
                        cmd.CopyTexture (ShaderParams.TempAcum, rtAcum);
                        src = ShaderParams.TempAcum;
                    } else if (rtAcum != null) {
                        rtAcum.Release ();
                        DestroyImmediate (rtAcum);
                    }

                    // blurred keeps the composed or temporally filtered texture, which the output
                    // blit reads; the loop below only moves src down through the mips.
                    RenderTargetIdentifier blurred = src;
                    // Example: 640 × 360 at blurDownsampling 2 starts at 320 × 180, and the five
                    // halvings give 160 × 90, 80 × 45, 40 × 22, 20 × 11 and 10 × 5, never going
                    // below 2.
                    rtDesc.width /= settings.blurDownsampling;
                    rtDesc.height /= settings.blurDownsampling;

                    for (int k = 0; k < MIP_COUNT; k++) {
                        // Halve down
                        rtDesc.width = Mathf.Max (2, rtDesc.width / 2);
                        rtDesc.height = Mathf.Max (2, rtDesc.height / 2);
                        // Each mip is a horizontal then a vertical blur of the previous level,
                        // through the shared BlurRT temporary.
                        cmd.GetTemporaryRT (rtPyramid [k], rtDesc, FilterMode.Bilinear);
                        cmd.GetTemporaryRT (ShaderParams.BlurRT, rtDesc, FilterMode.Bilinear);
                        cmd.Blit (src, ShaderParams.BlurRT, mat, 3); // blurh
                        cmd.Blit (ShaderParams.BlurRT, rtPyramid [k], mat, 4); // blurv
                        cmd.ReleaseTemporaryRT (ShaderParams.BlurRT);
                        src = rtPyramid [k];
                    }

                    // Writes the final image back into source with the pass chosen by outputMode.
                    switch (settings.outputMode) {
                        case OutputMode.Final:
                            cmd.Blit (blurred, source, mat, 6);
                            break;
                        case OutputMode.SideBySideComparison:
                            cmd.Blit (blurred, source, mat, 7);
                            break;
                        default:
                            cmd.Blit (blurred, source, mat, 5);
                            break;
                    }
                } else {
                    // Other styles skip compose, temporal and blur, and write the raycast result
                    // straight into source.
                    switch (settings.outputMode) {
                        case OutputMode.Final:
                            cmd.Blit (ShaderParams.RayCast, source, mat, 6);
                            break;
                        case OutputMode.SideBySideComparison:
                            cmd.Blit (ShaderParams.RayCast, source, mat, 7);
                            break;
                        default:
                            cmd.Blit (ShaderParams.RayCast, source, mat, 5);
                            break;
                    }
                }


                // Round trip through a full-size, depthless temporary, with pass 0 in each
                // direction.
                if (settings.stopNaN) {
                    // Avoid out of range colors - it performs a copy of frame buffer so it's not desirable to always enable it
                    RenderTextureDescriptor nanDesc = source.descriptor;
                    nanDesc.depthBufferBits = 0;
                    nanDesc.msaaSamples = 1;

                    cmd.GetTemporaryRT(ShaderParams.NaNBuffer, nanDesc);
                    cmd.Blit(source, ShaderParams.NaNBuffer, mat, 0);
                    cmd.Blit(ShaderParams.NaNBuffer, source, mat, 0);
                }

                for (int k = 0; k < rtPyramid.Length; k++) {
                    cmd.ReleaseTemporaryRT (rtPyramid [k]);
                }
                cmd.ReleaseTemporaryRT (ShaderParams.RayCast);
                cmd.ReleaseTemporaryRT (ShaderParams.DownscaledDepthRT);
                // The buffer runs at once, so source already holds the reflections when Execute
                // blits it to destination.
                Graphics.ExecuteCommandBuffer (cmd);
            }

            /// <summary>
            /// Pass 11 writes the downscaled depth without a source texture, into two half channels
            /// when back faces are on and one otherwise.
            /// </summary>
            void ComputeDepth (RenderTextureDescriptor desc) {
                desc.colorFormat = settings.computeBackFaces ? RenderTextureFormat.RGHalf : RenderTextureFormat.RHalf;
                desc.sRGB = false;
                desc.depthBufferBits = 0;
                cmd.GetTemporaryRT (ShaderParams.DownscaledDepthRT, desc, FilterMode.Point);
                cmd.Blit (null, ShaderParams.DownscaledDepthRT, mat, 11);
            }

            /// <summary>
            /// Destroys the main material and the temporal history; matExclude, the noise texture
            /// and the command buffer are kept.
            /// </summary>
            public void Cleanup () {
                if (mat != null) {
                    DestroyImmediate (mat);
                }
                if (rtAcum != null) {
                    rtAcum.Release ();
                    DestroyImmediate (rtAcum);
                }
            }
        }
        #endregion
    }
}
