/*
 * Marks renderers as areas that receive no reflections. On enable it falls back to the renderers
 * of this object and its children when none are set, then registers itself with ShinySSRR. On
 * disable it unregisters.
 */
using UnityEngine;

namespace ShinyScreenSpaceRaytracedReflections {
    [ExecuteInEditMode]
    public class ExcludeReflections : MonoBehaviour {

        [Tooltip ("Renderers whose area receives no reflections. If not set, the renderers of this object and its children are used.")]
        public Renderer[] renderers;

        void OnEnable () {
            // The fallback is written back into the field, so a later re-enable reuses that same
            // array.
            if (renderers == null || renderers.Length == 0) {
                renderers = GetComponentsInChildren<Renderer> ();
            }
            ShinySSRR.RegisterExcludeReflections (this);
        }

        void OnDisable () {
            ShinySSRR.UnregisterExcludeReflections (this);
        }
    }
}
