// Namespaces the game imports but uses nothing from (DOTween, LTX, BizzyBeeGames' audio); each holds
// one internal placeholder so that `using` finds it.
namespace DG.Tweening
{
    internal class DOTweenNamespace
    {
    }
}

namespace LTX
{
    internal class LTXNamespace
    {
    }
}

namespace BizzyBeeGames.Audio
{
    internal class AudioNamespace
    {
    }
}
