Shader "Hidden/Talbenex/SSR_BackFaces" {
    // Blank placeholder for the back faces depth pass: the GPU side is the renderer's.
    Properties { _MainTex ("", 2D) = "white" {} }
    SubShader {
        Pass { SetTexture [_MainTex] { combine texture } }
    }
}
