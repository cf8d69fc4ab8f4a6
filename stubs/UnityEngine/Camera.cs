// Stands in for the Unity engine's camera: its lens and matrices, and the frame that the host renders.
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine {
    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1, DeferredShading = 3 }
    [System.Flags] public enum DepthTextureMode { None = 0, Depth = 1, MotionVectors = 4 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour {
        /// <summary>
        /// These are settable fields here, 1920 by 1080 unless changed. In Unity they are read-only
        /// and follow the screen or target texture.
        /// </summary>
        public int pixelWidth = 1920, pixelHeight = 1080;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public int cullingMask = -1;
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        public DepthTextureMode depthTextureMode;
        public CameraType cameraType = CameraType.Game;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public RenderTexture targetTexture;
        public bool allowHDR = true, allowMSAA = true;

        // The player settings of the stand-in render forward.
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;

        // View space looks down -Z, as in Unity.
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.localToWorldMatrix.inverse;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, (float)pixelWidth / pixelHeight, nearClipPlane, farClipPlane);

        public void CopyFrom(Camera other) {
            foreach (FieldInfo field in typeof(Camera).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)) {
                field.SetValue(this, field.GetValue(other));
            }
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
            gameObject.layer = other.gameObject.layer;
        }

        // The host's frame: OnPreCull, then each image effect gets the camera's source and destination.
        public void Render() {
            SendToScripts("OnPreCull");
            // Nothing is culled or drawn, and each call creates new empty textures. Unity renders
            // the scene into the source that the image effect receives.
            var source = new RenderTexture(pixelWidth, pixelHeight, 24) { name = "source" };
            var destination = new RenderTexture(pixelWidth, pixelHeight, 24) { name = "destination" };
            SendToScripts("OnRenderImage", source, destination);
        }

        void SendToScripts(string message, params object[] args) {
            foreach (MonoBehaviour script in gameObject.components.OfType<MonoBehaviour>().Where(s => s.enabled).ToArray()) {
                script.Send(message, args);
            }
        }

        // Drawing is the renderer's: these only record that they were asked for.
        public void RenderWithShader(Shader shader, string replacementTag) {
            Graphics.log.Add($"RenderWithShader {gameObject.name} {shader?.name} -> {(RenderTargetIdentifier)targetTexture}");
        }

        public bool RenderToCubemap(RenderTexture cubemap) {
            Graphics.log.Add($"RenderToCubemap {gameObject.name} -> {(RenderTargetIdentifier)cubemap}");
            // This is always true here, whereas Unity returns false when the rendering fails.
            return true;
        }
    }
}
