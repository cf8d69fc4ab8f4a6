Shader "Hidden/Talbenex/SSR" {
    // Blank placeholder: the GPU side is the renderer's. Passes 0 to 11 are the indices ShinySSRR selects, each a plain copy.
    Properties { _MainTex ("", 2D) = "white" {} }
    SubShader {
        ZTest Always ZWrite Off Cull Off
        Pass { SetTexture [_MainTex] { combine texture } } // 0: copy / output
        Pass { SetTexture [_MainTex] { combine texture } } // 1: reflections script objects
        Pass { SetTexture [_MainTex] { combine texture } } // 2: compose
        Pass { SetTexture [_MainTex] { combine texture } } // 3: blur horizontal
        Pass { SetTexture [_MainTex] { combine texture } } // 4: blur vertical
        Pass { SetTexture [_MainTex] { combine texture } } // 5: debug view
        Pass { SetTexture [_MainTex] { combine texture } } // 6: final combine
        Pass { SetTexture [_MainTex] { combine texture } } // 7: side by side comparison
        Pass { SetTexture [_MainTex] { combine texture } } // 8: raycast
        Pass { SetTexture [_MainTex] { combine texture } } // 9: unused
        Pass { SetTexture [_MainTex] { combine texture } } // 10: temporal accumulation
        Pass { SetTexture [_MainTex] { combine texture } } // 11: downscale depth
    }
}
