// Stand-in for the namespaces UnityEngine.Audio and UnityEngine.Rendering, which the game only imports.
namespace UnityEngine.Audio
{
    internal class AudioNamespace
    {
    }
}

namespace UnityEngine.Rendering
{
    internal class RenderingNamespace
    {
    }
}
