// Stand-in for the namespaces UnityEngine.Audio and UnityEngine.Rendering, which the game only imports.
namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}
