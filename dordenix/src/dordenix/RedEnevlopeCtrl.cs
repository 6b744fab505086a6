/*
 * Wires the red-envelope module to the rest of the game. Init hands it callbacks for analytics,
 * pausing, popups, ads and tips, and feeds parsed login configs to RedEnvelopeLevel. The callbacks
 * are assigned before CheckAllEvent runs. DefaultExecutionOrder(-1) makes this Awake run before
 * scripts at the default order. It also offers two login helpers that report their outcome through
 * a bool callback.
 */
using UnityEngine;
using UniRx;
using brabevo;
using BizzyBeeGames;
using dordenix.Mahjong;
using dordenix.Mahjong.Data;
using anythink;
using AnyThinkAds;

namespace dordenix {
[DefaultExecutionOrder(-1)]
public class RedEnevlopeCtrl : SingletonComponent<RedEnevlopeCtrl>
{
    protected override void Awake() {
        Init();
    }

    /// <summary>
    /// Holds the P1 and P2 arrays parsed from the config JSON and passed to RedEnvelopeLevel.Init.
    /// </summary>
    public class RELoginConfig {
        public int[] P1 = new int[]{30,60,80,100};
        public int[] P2 = new int[]{0, 0, 0, 0, 0, 10, 15, 20, 25, 30, 40, 60, 80, 100};
    }
    
    public void Init() {
        // Each config string that arrives is parsed and re-initializes the level settings.
        RedEnvelopeBehaviour.Instance.RELoginConfig.Subscribe(s => {
            print($"RELoginConfig:{s}");
            var loginConfig = JsonUtility.FromJson<RELoginConfig>(s);
            RedEnvelopeLevel.Instance.Init(loginConfig.P1, loginConfig.P2);
        });

        //事件
        RedEnvelopeBehaviour.OnAnalyticsEvent = AnalyticsManager.Instance.AnalyticsEvent;
        //大红包领取回调
        RedEnvelopeBehaviour.OnOpenRedEnvelopRet = (type, success) => {
            // Only a successful MODE_PASS opening records the reward, against the level currently
            // in CurrLevelData.
            if (type == RedEnvelopeBehaviour.MODE_PASS) {
                if (success) {
                    GameData.Instance.OnLevelREGet(GameData.Instance.CurrLevelData.Value.LevelID);
                }
            }
        };
        //开启大红包回调
        RedEnvelopeBehaviour.OnOpenRedEnvelop = (type, isopen) => {
            // For MODE_IN_GAME, sets the level state to StateOpen when isopen is true and to
            // StateClose when it is false.
            if (type == RedEnvelopeBehaviour.MODE_IN_GAME) {
                print($"change re level to {isopen}");
                RedEnvelopeLevel.Instance.CurrState.Value = isopen ? RedEnvelopeLevel.StateOpen : RedEnvelopeLevel.StateClose;
            }
        };
        RedEnvelopeBehaviour.OnPauseGame = () => GameManager.Instance.GamePause();
        RedEnvelopeBehaviour.OnResumeGame = () => GameManager.Instance.GameResume();
        RedEnvelopeBehaviour.OnShowPopup = popup => PopupManager.Instance.Show(popup);
        RedEnvelopeBehaviour.OnSetNativeAds = set => {
            if (set) ToponAds.Instance.ShowNative("white");
            else ToponAds.Instance.CloseNative();
        };
        RedEnvelopeBehaviour.OnShowInterstitialAds = (place, onclose) => {
            ToponAds.Instance.ShowInterstitial(place, onclose);
        };
        RedEnvelopeBehaviour.OnShowVideoAds = (place, callback) => {
            ToponAds.Instance.ShowVideo(place, callback, null);
        };
        RedEnvelopeBehaviour.OnTips = TipsManager.Instance.Show;
        // Called last, after every callback above is set.
        RedEnvelopeBehaviour.CheckAllEvent();
    }

    public void RELogin(System.Action<bool> callback) {
        // When the module isn't Valid, the caller is told true at once and no login is attempted.
        if (!RedEnvelopeBehaviour.Instance.Valid) {
            callback?.Invoke(true);
            return;
        }
        RedEnvelopeBehaviour.Instance.Login(() => {
            // Success is read from isLogin after Login finishes. On failure the caller gets false
            // and a network tip appears.
            if (RedEnvelopeBehaviour.isLogin.Value) {
                callback?.Invoke(true);
            } else {
                callback?.Invoke(false);
                TipsManager.Instance.Show("登陆失败, 请检查网络!");
            }
        });
    }

    public void SocialLogin(System.Action<bool> callback) {
        // If social login isn't enabled, a tip is shown and false is returned without calling
        // SocialCtrl.
        if (!RedEnvelopeBehaviour.Instance.SocialValid) {
            TipsManager.Instance.Show("微信登陆未开启!");
            callback?.Invoke(false);
            return;
        }
        SocialCtrl.Login(success => {
            if (success) {
                TipsManager.Instance.Show("微信登陆成功!");
            } else {
                // The failure tip includes SocialCtrl.LoginError.
                TipsManager.Instance.Show("微信登陆失败!\n"+SocialCtrl.LoginError);
            }
            callback?.Invoke(success);
        });
    }
}
}
