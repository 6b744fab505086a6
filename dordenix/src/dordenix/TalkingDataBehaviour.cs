/*
 * Sends game analytics to TalkingData. Awake opens a session under the app key and the channel
 * from Utils.GetChannel, and sets an anonymous account keyed by the device identifier. OnDestroy
 * ends the session.
 */
using System.Collections.Generic;
using UnityEngine;
using dordenix.Utils;
using UnityEngine.Networking;

namespace dordenix {
    /// <summary>
    /// Private handlers named by message, like BrabevoAnalytics, so one message name reaches both
    /// analytics components.
    /// </summary>
    public class TalkingDataBehaviour : MonoBehaviour {
        public string appkey { get; } = "YOUR_TALKINGDATA_APP_KEY";

        void Awake () {            
            TalkingDataGA.OnStart(appkey, Utils.Utils.GetChannel());
            TDGAAccount.SetAccount(SystemInfo.deviceUniqueIdentifier).SetAccountType(AccountType.ANONYMOUS);
        }

        void OnDestroy() {
            TalkingDataGA.OnEnd ();
        }

        void OnEvent(string e) {
            TalkingDataGA.OnEvent(e, null);
        }

        void OnEvent(PlaceEvent e) {
            var id = e.@event;
            // A null place is reported as "none", so the place parameter is always present.
            var dic = new Dictionary<string, object>(){
                { "place", e.place ?? "none" }
            };
            TalkingDataGA.OnEvent(id, dic);
        }

        void StartLevel(int level) {
            // Level numbers are used as mission ids in text form, e.g. level 12 becomes "12".
            TDGAMission.OnBegin(level.ToString());
        }

        void FinishLevel(int level) {
            TDGAMission.OnCompleted(level.ToString());
        }

        void LevelFailed(int level) {
            // Failures are reported with an empty reason.
            TDGAMission.OnFailed(level.ToString(), "");
        }

        void ItemUse(string item) {
            // Each message counts as exactly one use of the item.
            TDGAItem.OnUse(item, 1);
        }
    }
}
