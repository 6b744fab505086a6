/*
 * Game-wide singleton with three jobs: it logs entry to the game, keeps the ad banner off screen
 * while popups are open, and sends game-screen commands. Each command checks that the current
 * screen's Id is "game" and then calls SendMessage on it by name; on any other screen it does
 * nothing. Level selection writes to GameData before switching screens, so the new screen reads
 * the updated chapter or level.
 */
using System.Collections;
using UnityEngine;
using BizzyBeeGames;
using UniRx;
using dordenix.Mahjong.Data;
using AnyThinkAds;
using dordenix.Utils;

namespace dordenix.Mahjong {
    public class GameManager : SingletonComponent<GameManager> {
        public FloatReactiveProperty timeScale = new FloatReactiveProperty(1f);
        public bool Debug = true;

        protected override void Awake()
        {
            base.Awake();
            AnalyticsManager.Instance.AnalyticsEvent(AnalyticsManager.enterGame);
            // Keeps the pending banner coroutine so that a popup opening during the two-second
            // delay can cancel it.
            Coroutine BannerShowCoroutine = null;
            IEnumerator BannerShow() {
                yield return new WaitForSeconds(2);
                ToponAds.Instance.ShowBanner();
                BannerShowCoroutine = null;
            }
            PopupManager.Instance.onShow += popup => {
                if (BannerShowCoroutine != null) StopCoroutine(BannerShowCoroutine);
                ToponAds.Instance.HideBanner();
            };
            PopupManager.Instance.onHide += (popup, num) => {
                print($"{popup}, {num}");
                // The banner returns two seconds later, and only when the hide reports num as 0.
                if (num == 0) BannerShowCoroutine = StartCoroutine(BannerShow());
            };
            Utils.Utils.LinkType(typeof(GdxUnity.AnchorMoveAction));
            Utils.Utils.LinkType(typeof(GdxUnity.ScrollRectMoveToAction));
            // Setting timeScale changes Unity's Time.timeScale. The subscription also applies the
            // current value of 1 right away.
            timeScale.Subscribe(scale => Time.timeScale = scale);
            // Shows the first banner two seconds after startup.
            BannerShowCoroutine = StartCoroutine(BannerShow());
        }

        public void ShowLevels(int chapter) {
            GameData.Instance.CurrChapter.Value = chapter;
            ScreenManager.Instance.Show("levels");
        }

        public void PlayLevel(int level) {
            GameData.Instance.CurrLevel.Value = level;
            ScreenManager.Instance.Show("game");
        }

        public void NextLevel() {
            if (ScreenManager.Instance.CurrentScreen.Id == "game") {
                // Advances the level data before telling the screen to "show", so the screen
                // rebuilds with the next level.
                GameData.Instance.NextLevel();
                ScreenManager.Instance.CurrentScreen.SendMessage("show");
            }
        }

        public void Shuffle() {
            if (ScreenManager.Instance.CurrentScreen.Id == "game") {
                ScreenManager.Instance.CurrentScreen.SendMessage("shuffle");
            }
        }

        public void AutoPlay() {
            if (ScreenManager.Instance.CurrentScreen.Id == "game") {
                ScreenManager.Instance.CurrentScreen.SendMessage("autoPlay");
            }
        }
        public void Hint(bool isGuide) 
        {
            if (ScreenManager.Instance.CurrentScreen.Id == "game") {
                ScreenManager.Instance.CurrentScreen.SendMessage("showHint", isGuide);
            }
        }

        public void PlayReset() {
            if (ScreenManager.Instance.CurrentScreen.Id == "game") {
                ScreenManager.Instance.CurrentScreen.SendMessage("playReset");
            }
        }

        public void GamePause() {
            if (ScreenManager.Instance.CurrentScreen.Id == "game") {
                ScreenManager.Instance.CurrentScreen.SendMessage("GamePause");
            }
        }

        public void GameResume() {
            if (ScreenManager.Instance.CurrentScreen.Id == "game") {
                ScreenManager.Instance.CurrentScreen.SendMessage("GameResume");
            }
        }

        public void SetDebug(string enable) {
            // Only the exact lowercase string "true" turns debug on. Any other value, including
            // "True", turns it off.
            Debug = enable == "true";
        }
    }
}
