/*
 * Wraps one renderer for the reflection pass. The constructor captures its collider and, if it is
 * not statically batched, its bounds. Init clones one shared SSR material per sub-material and
 * keeps the original array as a snapshot. CheckMaterialChanges compares the current materials with
 * that snapshot and, on any difference, destroys the clones and clears isInitialized, so only a
 * new Init call produces clones that match. UpdateMaterialProperties needs Init to have run: it
 * copies each original's smoothness and normal map onto its clone and packs the effect settings
 * into vectors.
 */
using UnityEngine;

namespace ShinyScreenSpaceRaytracedReflections {
    /// <summary>
    /// A renderer of an object with a Reflections script and its SSR materials, one per sub-mesh
    /// </summary>
    public class SSRRenderer {

        public Renderer renderer;
        public Collider collider;
        public bool hasStaticBounds;
        public Bounds staticBounds;
        public bool isInitialized;

        [Tooltip ("Skips this renderer in the raycast")]
        public bool exclude;

        public Material[] ssrMaterials;
        Material[] originalMaterials;

        public SSRRenderer (Renderer renderer) {
            this.renderer = renderer;
            collider = renderer.GetComponent<Collider> ();
            // keep own bounds before static batching merges them
            if (!renderer.isPartOfStaticBatch) {
                hasStaticBounds = true;
                staticBounds = renderer.bounds;
            }
        }

        public void Init (Material ssrMat) {
            // This array reference is the snapshot that CheckMaterialChanges compares against.
            originalMaterials = renderer.sharedMaterials;
            ssrMaterials = new Material[originalMaterials.Length];
            for (int k = 0; k < ssrMaterials.Length; k++) {
                // Each clone gets its own copy of the properties, so values set for one sub-mesh
                // do not reach another.
                ssrMaterials [k] = new Material (ssrMat);
            }
            isInitialized = true;
        }

        public void CheckMaterialChanges (Material ssrMat) {
            // Before Init there is no snapshot, so nothing is checked.
            if (!isInitialized) return;
            Material[] materials = renderer.sharedMaterials;
            // A length mismatch already counts as a change and skips the loop. For example, with
            // originals [A, B] and current [A, C], index 0 matches and index 1 differs, so the
            // loop stops there with changed true.
            bool changed = materials.Length != originalMaterials.Length;
            for (int k = 0; k < materials.Length && !changed; k++) {
                // Compares material references, not their contents, so editing a property on the
                // same material is not a change.
                changed = materials [k] != originalMaterials [k];
            }
            if (changed) {
                DestroyMaterials ();
            }
        }

        public void DestroyMaterials () {
            // This is null when Init never ran, yet isInitialized is still cleared below.
            if (ssrMaterials != null) {
                foreach (Material mat in ssrMaterials) {
                    Object.DestroyImmediate (mat);
                }
            }
            isInitialized = false;
        }

        public void UpdateMaterialProperties (Reflections reflections, ShinySSRR settings) {
            // The clone at index k pairs with the original sub-material at index k.
            for (int k = 0; k < ssrMaterials.Length; k++) {
                Material mat = ssrMaterials [k];
                Material original = originalMaterials [k];
                float smoothness = 0;
                Texture normalMap = null;
                // A missing original sub-material leaves smoothness at 0 and the normal map at
                // null.
                if (original != null) {
                    // _Smoothness wins over _Glossiness when a material has both.
                    if (original.HasProperty (ShaderParams.Smoothness)) {
                        smoothness = original.GetFloat (ShaderParams.Smoothness);
                    } else if (original.HasProperty (ShaderParams.Glossiness)) {
                        smoothness = original.GetFloat (ShaderParams.Glossiness);
                    }
                    if (original.HasProperty (ShaderParams.BumpMap)) {
                        normalMap = original.GetTexture (ShaderParams.BumpMap);
                    }
                }
                // This is set even when null, so a clone loses a normal map that its original no
                // longer has.
                mat.SetTexture (ShaderParams.BumpMap, normalMap);

                // Any jitter above zero turns the keyword on; zero or less turns it off.
                if (settings.jitter > 0) {
                    mat.EnableKeyword ("SSR_JITTER");
                } else {
                    mat.DisableKeyword ("SSR_JITTER");
                }
                if (settings.refineThickness) {
                    mat.EnableKeyword ("SSR_THICKNESS_FINE");
                } else {
                    mat.DisableKeyword ("SSR_THICKNESS_FINE");
                }
                // x holds thickness, y the sample count, z the binary search iterations and w the
                // maximum ray length.
                mat.SetVector (ShaderParams.SSRSettings, new Vector4 (settings.thickness, settings.sampleCount, settings.binarySearchIterations, settings.maxRayLength));
                // Smoothness comes from the material, while fresnel, fuzzyness and decay come from
                // the shared settings.
                mat.SetVector (ShaderParams.MaterialData, new Vector4 (smoothness, settings.fresnel, settings.fuzzyness, settings.decay));
            }
        }
    }
}
