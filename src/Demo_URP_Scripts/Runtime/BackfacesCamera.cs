using UnityEngine;

namespace ShinyScreenSpaceRaytracedReflections {
    /// <summary>
    /// Marks the hidden camera that renders the back faces depth
    /// </summary>
    public class BackfacesCamera : MonoBehaviour {
    }
}
