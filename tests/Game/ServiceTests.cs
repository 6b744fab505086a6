/*
 * Confirms that the service-side singletons behave through the Fixture: analytics forwarding,
 * audio settings and their saving, a popup shown by name with its native ad, and a component that
 * logs stored objects. Each test reads the results back from the fixture's log or from the live
 * objects. The settings test also rebuilds a Fixture from the first one's Data to check the saved
 * audio flags.
 */
using System.Linq;
using AnyThinkAds;
using BizzyBeeGames;
using brabevo;
using dordenix;
using dordenix.Mahjong;
using dordenix.Mahjong.Data;
using dordenix.Mahjong.UI;
using UnityEngine;
using Xunit;

namespace Mahjong.Tests.Game
{
    [Collection("Host")]
    public class ServiceTests
    {
        [Fact]
        public void EveryAnalyticsCallReachesTalkingDataAndBrabevo()
        {
            using (var f = new Fixture())
            {
                var analytics = AnalyticsManager.Instance;
                // Each analytics call must leave one line in each of the two logging sinks. An
                // event with no place is logged with place=none.
                analytics.AnalyticsEvent(AnalyticsManager.onBubbleClicked);
                analytics.AnalyticsEvent("bonusShown", "pass");
                analytics.AnalyticsStartLevel(3);
                analytics.AnalyticsFinishLevel(3);
                analytics.AnalyticsLevelFailed(4);
                analytics.AnalyticsItemUse("shuffle");
                // Subset passes when every expected line is present in the log, whatever else was
                // logged.
                Assert.Subset(f.Log.ToHashSet(), new[]
                {
                    "[TalkingData] OnEvent onBubbleClicked place=none", "RedEnvelopeEvents.onBubbleClicked()",
                    "[TalkingData] OnEvent bonusShown place=pass", "RedEnvelopeEvents.bonusShown(pass)",
                    "[TalkingData] Mission OnBegin 3", "BrabevoEvents.onLevelStart(3)",
                    "[TalkingData] Mission OnCompleted 3", "BrabevoEvents.onLevelPassed(3)",
                    "[TalkingData] Mission OnFailed 4 ", "BrabevoEvents.onLevelFailed(4)",
                    "[TalkingData] Item OnUse shuffle 1", "BrabevoEvents.onEvent(item_shuffle)",
                }.ToHashSet());
            }
        }

        [Fact]
        public void TheSettingsSwitchTheAudioAreSavedAndClosingThemResumesPlay()
        {
            string data;
            using (var f = new Fixture())
            {
                data = f.Data;
                var audio = AudioManager.instance;
                // Music starts at 0.3 volume and sounds at full volume.
                Assert.Equal((0.3f, 1f), (audio.musicPlayer.volume, audio.soundPlayer.volume));
                f.Play(0);
                f.Click(f.Items.pauseButton);
                var setting = (SettingPopup)f.Popup("setting");
                f.Click(setting.musicButton);
                f.Click(setting.soundButton);
                Assert.Equal((0f, 0f), (audio.musicPlayer.volume, audio.soundPlayer.volume));
                Assert.True(setting.musicOff.enabled && setting.soundOff.enabled);
                float paused = f.Info.GameTime.Value;
                Host.Run(1);
                // With the settings open from the pause button, the game clock does not move.
                Assert.Equal(paused, f.Info.GameTime.Value);
                f.Click(setting.closeButton);
                Host.Run(1);
                Assert.False(setting.gameObject.activeSelf);
                // Closing the settings resumes play, so the clock runs again.
                Assert.True(f.Info.GameTime.Value > paused);
            }
            using (var f = new Fixture(data))
            {
                // Both audio switches were saved off and are read back on reload, and music volume
                // starts at 0.
                Assert.False(DBData.Instance.Music.Value || DBData.Instance.Sound.Value);
                Assert.Equal(0f, AudioManager.instance.musicPlayer.volume);
                PopupManager.Instance.Show("setting", "main");
                var setting = (SettingPopup)f.Popup("setting");
                // The off icon reflects the saved state as soon as the popup is shown, and one
                // click turns music back on.
                Assert.True(setting.musicOff.enabled);
                f.Click(setting.musicButton);
                Assert.True(DBData.Instance.Music.Value);
                Assert.False(setting.musicOff.enabled);
            }
        }

        [Fact]
        public void PopupManagerShowsAndClosesABrabevoPopup()
        {
            using (var f = new Fixture())
            {
                PopupManager.Instance.Show("RedEnvelopeNormal");
                var normal = f.Popup("RedEnvelopeNormal").GetComponent<RedEnvelopeNormal>();
                Assert.True(normal.gameObject.activeSelf);
                Assert.EndsWith("元", normal.amount.text);
                // While this popup is open, a native ad is shown with the value "white". Closing
                // the popup clears it.
                Assert.Equal("white", ToponAds.Instance.NativeShown);
                f.Click(normal.btnClose);
                Assert.False(normal.gameObject.activeSelf);
                Assert.Null(ToponAds.Instance.NativeShown);
            }
        }

        [Fact]
        public void LanlaNixTestLogsTheStoredObjectAfterItsUpdate()
        {
            using (var f = new Fixture())
            {
                new GameObject("Test").AddComponent<lanlaNixTest>();
                // One frame is enough for the component to store its objects and log them.
                Host.Frame();
                var stored = f.Log.Where(l => l.Contains("\"Name\"")).ToList();
                // Two stored objects are logged in order, each line containing a "Name" key with
                // the expected value.
                Assert.Equal(2, stored.Count);
                Assert.Contains("Andy", stored[0]);
                Assert.Contains("Kelly", stored[1]);
            }
        }
    }
}
