// Stands in for the Unity engine's script and inspector attributes, as plain attributes.
using System;

namespace UnityEngine {
    public sealed class ExecuteInEditMode : Attribute { }
    public sealed class ImageEffectAllowedInSceneView : Attribute { }
    public sealed class HideInInspector : Attribute { }
    /// <summary>
    /// The type is discarded here. Unity adds the required component along with the script.
    /// </summary>
    public sealed class RequireComponent : Attribute { public RequireComponent(Type requiredComponent) { } }
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }

    public sealed class CreateAssetMenuAttribute : Attribute {
        public string menuName, fileName;
        public int order;
    }
}
