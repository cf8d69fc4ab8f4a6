/*
 * Cube face sizes for skybox baking; ShinySSRR uses 2^(index + 4).
 */
using UnityEngine;

namespace ShinyScreenSpaceRaytracedReflections
{

    public enum SkyboxResolution {
        _16=0,
        _32,
        _64,
        _128,
        _256,
        _512,
        _1024,
        _2048,
        _4096
    }
}
