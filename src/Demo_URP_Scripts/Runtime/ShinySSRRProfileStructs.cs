using UnityEngine;

namespace ShinyScreenSpaceRaytracedReflections
{
    public enum SkyboxUpdateMode
    {
        Manual,
        Interval,
        CustomCubemap,
    }
}
