// Stand-in for the host program's RhinoCommon API: the four members RhinoCommon has on types that come from
// Rhino3dm here, as C# 14 extension members (ObjectAttributes.UserDictionary, Layer.RenderMaterial,
// Layer.GetDefaultLayerProperties(), HostUtils.RunningInDarkMode), and a minimal Rhino.Render.RenderMaterial.
using Rhino.Collections;
using Rhino.Render;
using Rhino.Runtime;

namespace Rhino.DocObjects
{
    public static class RhinoCommonDocObjectMembers
    {
        extension(ObjectAttributes attributes)
        {
            /// <summary>The attributes' user dictionary; it travels with ModifyAttributes, Duplicate() and the .3dm file.</summary>
            public ArchivableDictionary UserDictionary => UserDictionaries.Get(attributes);
        }

        extension(Layer layer)
        {
            /// <summary>The layer's render material, or null when the layer has none.</summary>
            public RenderMaterial RenderMaterial => layer.RenderMaterialIndex >= 0 ? new RenderMaterial(layer.RenderMaterialIndex) : null;
        }

        extension(Layer)
        {
            /// <summary>A new layer with the application's default layer properties.</summary>
            public static Layer GetDefaultLayerProperties() => new();
        }
    }
}

namespace Rhino
{
    public static class RhinoCommonRuntimeMembers
    {
        extension(HostUtils)
        {
            /// <summary>This host draws in the light theme.</summary>
            public static bool RunningInDarkMode => false;
        }
    }
}

namespace Rhino.Render
{
    /// <summary>A render material as a layer refers to it: by the index of the document material.</summary>
    public class RenderMaterial
    {
        internal RenderMaterial(int materialIndex) => MaterialIndex = materialIndex;
        internal int MaterialIndex { get; }
    }
}
