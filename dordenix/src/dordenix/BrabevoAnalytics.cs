/*
 * Forwards analytics messages, received by method name, to the matching BrabevoEvent call. A plain
 * string event is sent with a null place, while a PlaceEvent passes its own event name and place.
 */
using UnityEngine;
using dordenix.Utils;
using brabevo;

namespace dordenix {
    public class BrabevoAnalytics : MonoBehaviour {
        void OnEvent(string e) {
            BrabevoEvent.OnEvent(e, null);
        }

        void OnEvent(PlaceEvent e) {
            BrabevoEvent.OnEvent(e.@event, e.place);
        }

        void StartLevel(int level) {
            brabevo.BrabevoEvent.StartLevel(level);
        }

        void FinishLevel(int level) {
            brabevo.BrabevoEvent.FinishLevel(level);
        }

        void LevelFailed(int level) {
            brabevo.BrabevoEvent.LevelFailed(level);
        }

        void ItemUse(string item) {
            brabevo.BrabevoEvent.ItemUse(item);
        }
    }
}
