/*
 * Enumerations that select the skybox bake mode, composition style, output view, raytracing preset
 * and the passes that get the skybox; ShinySSRR switches on each of them when it configures
 * rendering.
 */
using UnityEngine;

namespace ShinyScreenSpaceRaytracedReflections
{
    public enum SkyboxUpdateMode
    {
        Manual,
        Interval,
        CustomCubemap,
    }

    public enum ReflectionStyle
    {
        PhysicalBased,
        ScreenSpaceReflections,
        DarkReflections,
    }

    public enum OutputMode
    {
        Final,
        DebugView,
        SideBySideComparison,
    }

    public enum RaytracingPreset
    {
        Fast,
        Medium,
        High,
        Superb,
        Ultra,
    }

    public enum SkyboxContributionPass
    {
        Deferred,
        Forward,
        Both,
    }
}
