using BizzyBeeGames;
using UnityEngine;

namespace dordenix {
    /// <summary>
    /// Sends each analytics call as a message to its own object, so every service component beside
    /// it (TalkingDataBehaviour, BrabevoAnalytics) gets it through its handler of the same name.
    /// </summary>
    public class AnalyticsManager : SingletonComponent<AnalyticsManager> {
        // Same texts as the BrabevoEvent names, which BrabevoEvent.OnEvent compares by value.
        public static string enterLaunchLoading { get; } = "enterLaunchLoading";
        public static string enterGame { get; } = "enterGame";
        public static string onFirstBonusSceneShown { get; } = "onFirstBonusSceneShown";
        public static string onBubbleClicked { get; } = "onBubbleClicked";

        public void AnalyticsEvent(string e, string place = null) {
            SendMessage("OnEvent", new PlaceEvent { @event = e, place = place });
        }

        public void AnalyticsStartLevel(int level) {
            SendMessage("StartLevel", level);
        }

        public void AnalyticsFinishLevel(int level) {
            SendMessage("FinishLevel", level);
        }

        public void AnalyticsLevelFailed(int level) {
            SendMessage("LevelFailed", level);
        }

        public void AnalyticsItemUse(string item) {
            SendMessage("ItemUse", item);
        }
    }

    public class PlaceEvent {
        public string @event;
        public string place;
    }
}
