// Stand-in for the Java analytics classes com.yoloogames.gaming.BrabevoEvents and
// com.yoloogames.gaming.toolbox.RedEnvelopeEvents: each prints the event it gets.
using UnityEngine;

namespace com.yoloogames.gaming
{
    [JavaClass("com.yoloogames.gaming.BrabevoEvents")]
    public static class BrabevoEvents
    {
        static void Print(string e, object arg = null) { Debug.Log("BrabevoEvents." + e + "(" + arg + ")"); }

        public static void onLevelStart(int level) { Print("onLevelStart", level); }
        public static void onLevelPassed(int level) { Print("onLevelPassed", level); }
        public static void onLevelFailed(int level) { Print("onLevelFailed", level); }
        public static void onEvent(string e) { Print("onEvent", e); }
        public static void enterLaunchLoading() { Print("enterLaunchLoading"); }
        public static void enterGame() { Print("enterGame"); }
        public static void onFirstBonusSceneShown() { Print("onFirstBonusSceneShown"); }
        public static void onRewardedAdImpression(string place) { Print("onRewardedAdImpression", place); }
        public static void onRewardedAdReward(string place) { Print("onRewardedAdReward", place); }
        public static void onInterstitialAdImpression(string place) { Print("onInterstitialAdImpression", place); }
    }
}

namespace com.yoloogames.gaming.toolbox
{
    [JavaClass("com.yoloogames.gaming.toolbox.RedEnvelopeEvents")]
    public static class RedEnvelopeEvents
    {
        static void Print(string e, object arg = null) { Debug.Log("RedEnvelopeEvents." + e + "(" + arg + ")"); }

        public static void bonusShown(string place) { Print("bonusShown", place); }
        public static void giveUpBonus(string place) { Print("giveUpBonus", place); }
        public static void onBubbleShown() { Print("onBubbleShown"); }
        public static void onBubbleClicked() { Print("onBubbleClicked"); }
        public static void onOpenPageShown() { Print("onOpenPageShown"); }
        public static void onOpenPageClicked() { Print("onOpenPageClicked"); }
        public static void onDoublePageShown() { Print("onDoublePageShown"); }
        public static void onDoublePageClicked() { Print("onDoublePageClicked"); }
        public static void onPassedPageShown() { Print("onPassedPageShown"); }
        public static void onPassedPageClicked() { Print("onPassedPageClicked"); }
    }
}
