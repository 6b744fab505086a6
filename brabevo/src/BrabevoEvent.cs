/*
 * Forwards game analytics to two Java classes through the Unity Android bridge. Level and item
 * helpers call fixed Java methods on BrabevoEvents. OnEvent maps an event name to the static Java
 * method of the same name: system and ad events go to BrabevoEvents, and red-envelope events go to
 * RedEnvelopeEvents. Names it does not recognise are sent as a generic onEvent. Callers use the
 * public name properties, or matching literals for the private names.
 */
using UnityEngine;

namespace brabevo
{
    public class BrabevoEvent
    {
        /// <summary>
        /// Both Java classes are looked up once, when this type is first used, and every call below
        /// shares them.
        /// </summary>
        internal static AndroidJavaClass BrabevoEvents = new AndroidJavaClass("com.yoloogames.gaming.BrabevoEvents");
        internal static AndroidJavaClass RedEnvelopeEvents = new AndroidJavaClass("com.yoloogames.gaming.toolbox.RedEnvelopeEvents");

        //------------------------------------------------
        //systems events
        public static string enterLaunchLoading { get; } = "enterLaunchLoading";

        /// <summary>
        /// These names have no public accessor, so callers reach them only by passing the same
        /// string value to OnEvent, which compares strings by value.
        /// </summary>
        private static readonly string enterGame = "enterGame";
        private static readonly string onFirstBonusSceneShown = "onFirstBonusSceneShown";

        private static readonly string onRewardedAdImpression = "onRewardedAdImpression";
        private static readonly string onRewardedAdReward = "onRewardedAdReward";
        private static readonly string onInterstitialAdImpression = "onInterstitialAdImpression";

        //red envelope events
        public static string bonusShown { get; } = "bonusShown";
        public static string giveUpBonus { get; } = "giveUpBonus";

        private static readonly string onBubbleShown = "onBubbleShown";
        private static readonly string onBubbleClicked = "onBubbleClicked";

        public static string onOpenPageShown { get; } = "onOpenPageShown";
        public static string onOpenPageClicked { get; } = "onOpenPageClicked";

        public static string onDoublePageShown { get; } = "onDoublePageShown";
        public static string onDoublePageClicked { get; } = "onDoublePageClicked";

        public static string onPassedPageShown { get; } = "onPassedPageShown";
        public static string onPassedPageClicked { get; } = "onPassedPageClicked";

        public static string Event_PageOfWithdrawal { get; } = "Event_PageOfWithdrawal";
        /// <summary>
        /// Unlike the names above, this is a plain mutable field, not a read-only property.
        /// </summary>
        public static string RE_Place_InGame = "ingame";

        public static void StartLevel(int level)
        {
            BrabevoEvents?.CallStatic("onLevelStart", level);
        }

        public static void FinishLevel(int level)
        {
            BrabevoEvents?.CallStatic("onLevelPassed", level);
        }

        public static void LevelFailed(int level)
        {
            BrabevoEvents?.CallStatic("onLevelFailed", level);
        }

        /// <summary>
        /// The item name gets a prefix and is sent as a generic event: ItemUse("bomb") calls
        /// onEvent with "item_bomb".
        /// </summary>
        public static void ItemUse(string item)
        {
            BrabevoEvents?.CallStatic("onEvent", "item_" + item);
        }

        /// <summary>
        /// Checks the name against each known event in turn and calls the Java method of the same
        /// name. Place is passed only to the three ad events and the two bonus events and is
        /// ignored for all others. For example, OnEvent("onRewardedAdReward", "double") calls
        /// BrabevoEvents.onRewardedAdReward("double").
        /// </summary>
        public static void OnEvent(string @event, string place = null)
        {
            if (@event == enterLaunchLoading)
            {
                BrabevoEvents?.CallStatic("enterLaunchLoading");
            }
            else if (@event == enterGame)
            {
                BrabevoEvents?.CallStatic("enterGame");
            }
            else if (@event == onFirstBonusSceneShown)
            {
                BrabevoEvents?.CallStatic("onFirstBonusSceneShown");
            }
            else if (@event == onRewardedAdImpression)
            {
                // When place is omitted it defaults to null and is passed on as null.
                BrabevoEvents?.CallStatic("onRewardedAdImpression", place);
            }
            else if (@event == onRewardedAdReward)
            {
                BrabevoEvents?.CallStatic("onRewardedAdReward", place);
            }
            else if (@event == onInterstitialAdImpression)
            {
                BrabevoEvents?.CallStatic("onInterstitialAdImpression", place);
            }
            else if (@event == bonusShown)
            {
                // From here on, matched events go to RedEnvelopeEvents rather than BrabevoEvents.
                RedEnvelopeEvents?.CallStatic("bonusShown", place);
            }
            else if (@event == giveUpBonus)
            {
                RedEnvelopeEvents?.CallStatic("giveUpBonus", place);
            }
            else if (@event == onBubbleShown)
            {
                RedEnvelopeEvents?.CallStatic("onBubbleShown");
            }
            else if (@event == onBubbleClicked)
            {
                RedEnvelopeEvents?.CallStatic("onBubbleClicked");
            }
            else if (@event == onOpenPageShown)
            {
                RedEnvelopeEvents?.CallStatic("onOpenPageShown");
            }

            else if (@event == onOpenPageClicked)
            {
                RedEnvelopeEvents?.CallStatic("onOpenPageClicked");
            }

            else if (@event == onDoublePageShown)
            {
                RedEnvelopeEvents?.CallStatic("onDoublePageShown");
            }

            else if (@event == onDoublePageClicked)
            {
                RedEnvelopeEvents?.CallStatic("onDoublePageClicked");
            }
            else if (@event == onPassedPageShown)
            {
                RedEnvelopeEvents?.CallStatic("onPassedPageShown");
            }

            else if (@event == onPassedPageClicked)
            {
                RedEnvelopeEvents?.CallStatic("onPassedPageClicked");
            }
            else
            {
                // An unmatched name, such as "level_skip", is passed whole as the argument of
                // onEvent, so unknown names still reach the Java side.
                BrabevoEvents?.CallStatic("onEvent", @event);
            }
        }
    }
}
