// Stand-in for the studio's TopOn (AnyThink) ad wrapper: prints each request and answers at once.
// A rewarded video rewards unless a test sets VideoRewards to false.
using System;
using UnityEngine;

namespace AnyThinkAds
{
    public class ToponAds
    {
        public static ToponAds Instance { get; } = new ToponAds();

        /// <summary>Only tests set this.</summary>
        public static bool VideoRewards = true;

        public bool BannerShown { get; private set; }
        public string NativeShown { get; private set; }

        public void ShowBanner()
        {
            Debug.Log("[ToponAds] ShowBanner");
            BannerShown = true;
        }

        public void HideBanner()
        {
            Debug.Log("[ToponAds] HideBanner");
            BannerShown = false;
        }

        public void ShowNative(string style)
        {
            Debug.Log($"[ToponAds] ShowNative {style}");
            NativeShown = style;
        }

        public void CloseNative()
        {
            Debug.Log("[ToponAds] CloseNative");
            NativeShown = null;
        }

        public void ShowInterstitial(string place, Action onClose)
        {
            Debug.Log($"[ToponAds] ShowInterstitial {place}");
            onClose?.Invoke();
        }

        public void ShowVideo(string place, Action<bool> onReward, Action<bool> onClose)
        {
            var reward = VideoRewards;
            Debug.Log($"[ToponAds] ShowVideo {place} reward={reward}");
            onReward?.Invoke(reward);
            onClose?.Invoke(reward);
        }
    }
}

namespace anythink
{
    internal class AnyThinkNamespace
    {
    }
}
