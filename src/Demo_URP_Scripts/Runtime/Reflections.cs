/*
 * Marks an object as receiving reflections. While enabled, it sits in the shared static instances
 * list and holds one SSRRenderer per renderer in itself and its children. When disabled, it leaves
 * the list and destroys the cloned materials of those wrappers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShinyScreenSpaceRaytracedReflections {
    [ExecuteInEditMode]
    public class Reflections : MonoBehaviour {

        public static readonly List<Reflections> instances = new List<Reflections> ();
        public static bool needUpdateMaterials;

        [Tooltip ("Sub-meshes that receive reflections: 0 for all, else one bit per sub-mesh index")]
        public int subMeshMask;

        [System.NonSerialized]
        public List<SSRRenderer> ssrRenderers = new List<SSRRenderer> ();

        void OnEnable () {
            // Cleared first so that disabling and re-enabling does not add a second wrapper for
            // each renderer.
            ssrRenderers.Clear ();
            foreach (Renderer renderer in GetComponentsInChildren<Renderer> ()) {
                ssrRenderers.Add (new SSRRenderer (renderer));
            }
            instances.Add (this);
        }

        void OnDisable () {
            instances.Remove (this);
            foreach (SSRRenderer ssrRenderer in ssrRenderers) {
                ssrRenderer.DestroyMaterials ();
            }
        }
    }
}
