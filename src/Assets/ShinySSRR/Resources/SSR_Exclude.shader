Shader "Hidden/Talbenex/SSR_Exclude" {
    // Blank placeholder for the exclusion areas pass: the GPU side is the renderer's.
    Properties { _MainTex ("", 2D) = "white" {} }
    SubShader {
        Pass { SetTexture [_MainTex] { combine texture } }
    }
}
