/*
 * Starts the game from the Launch scene into Main, both registered from Scenes, and finds objects
 * by hierarchy path to click them through Host. Each test checks one player-facing job: the launch
 * progress, the start button, the level list, hints, the tutorial, red-envelope popups and
 * cash-out, ads, and small test components. The constructor resets Host, seeds Unity's random
 * generator and puts the static red-envelope settings into a known state. Dispose restores those
 * settings from server and also restores the video reward flag and deletes the data folder. Tests
 * call Start or StartLevel2 first; Tap, Pair and Settle run Host time between steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AnyThinkAds;
using BizzyBeeGames;
using brabevo;
using com.yoloolibrary;
using dordenix.Mahjong;
using dordenix.Mahjong.Data;
using dordenix.Mahjong.UI;
using Gdx;
using GdxUnity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Mahjong.Tests.Game
{
    /// <summary>
    /// The jobs of the guide, each from the real start (example's Launch and Main scenes), acted on by path.
    /// </summary>
    [Collection("Host")]
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Screens sit under the Stage object inside Canvas, while popups sit directly under
        /// Canvas.
        /// </summary>
        const string Screens = "Canvas/Stage/Screens/", Popups = "Canvas/Popups/";
        readonly List<string> log = new List<string>();
        /// <summary>
        /// A fresh folder per test instance, so no test sees another's saved progress.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), "job-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the settings before
        /// they are overwritten below.
        /// </summary>
        readonly (int, string, bool) server = (RedEnvelopeSettings.Balance, RedEnvelopeSettings.Config, RedEnvelopeSettings.WxLogined);

        public JobTests()
        {
            Host.Reset();
            Host.Rethrow = true;
            Host.DataPath = data;
            // The same seed for every test, so the random choices in a deal repeat from run to
            // run.
            UnityEngine.Random.InitState(1);
            RedEnvelopeBehaviour.isLogin.Value = false;
            RedEnvelopeSettings.Balance = 0;
            // Tests that depend on when a pair brings a claim popup overwrite this config before
            // starting.
            RedEnvelopeSettings.Config = "{\"P1\":[0],\"P2\":[0]}";
            // A new helper is made after the settings are set; the cash-out test changes the
            // settings and makes another one the same way.
            RedEnvelopeHelper.Instance = new RedEnvelopeHelper();
            Application.logMessageReceived += OnLog;
            // The names registered here are the ones passed to LoadScene and compared with
            // ActiveScene.
            Host.AddScene("Launch", Scenes.LaunchScene);
            Host.AddScene("Main", Scenes.MainScene);
        }

        void OnLog(string text, string stack, LogType type)
        {
            log.Add(text);
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            Host.Reset();
            // One test turns video rewards off, so the flag is set back to true for the tests that
            // follow.
            ToponAds.VideoRewards = true;
            (RedEnvelopeSettings.Balance, RedEnvelopeSettings.Config, RedEnvelopeSettings.WxLogined) = server;
            // The folder only exists if something was saved, hence the check.
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }

        /// <summary>
        /// Loads Launch, waits up to 10 s for Main to become active, then runs 0.5 s more so the
        /// main menu settles.
        /// </summary>
        void Start()
        {
            Host.LoadScene("Launch");
            Assert.True(Host.RunUntil(() => Host.ActiveScene == "Main", 10));
            Host.Run(0.5f);
        }

        /// <summary>Start, past the tutorial (level 1 cleared), then the first chapter: level 2 is played.</summary>
        void StartLevel2()
        {
            Start();
            // Marks level 0 (the tutorial) cleared with 3 stars and time 30, so Start then leads
            // to the chapters instead of the tutorial.
            GameData.Instance.OnLevelComplete(0, 3, 30);
            Tap(Screens + "MainMenu/Start");
            // Taps the first chapter; Settle then waits for the deal to end.
            Tap(Screens + "Chapters/Scroll/Content/Chapter");
            Settle();
        }

        static void Tap(string path, float wait = 0.5f)
        {
            // The path is passed as the assert message, so a failed tap names the object it
            // missed.
            Assert.True(Host.Click(Host.Find(path)), path);
            Host.Run(wait);
        }

        static T Get<T>(string path) => Host.Find(path).GetComponent<T>();

        static string Screen => ScreenManager.Instance.CurrentScreen.Id;

        /// <summary>
        /// A popup counts as open while its object is active.
        /// </summary>
        static bool Open(string popup) => Host.Find(Popups + popup).activeSelf;

        static MahjongGroup Board => Get<MahjongGroup>(Screens + "Game/Board");

        static List<MahjongImage> Tiles => Board.GetComponentsInChildren<MahjongImage>().Where(t => t.GetComponent<CanvasGroup>()?.interactable != false).ToList();

        /// <summary>
        /// The game clock as the info group's GameTime value.
        /// </summary>
        static float Clock => Get<InfoGroup>(Screens + "Game/Top/Info").GameTime.Value;

        static void Settle()
        {
            // Unlike the fixture's Settle, there is no short run first: it only waits up to 10 s
            // for the board's CanvasGroup to be interactable, then runs 0.2 s.
            Assert.True(Host.RunUntil(() => Board.GetComponent<CanvasGroup>()?.interactable == true, 10));
            Host.Run(0.2f);
        }

        /// <summary>Taps a free pair, the hinted one when there is one.</summary>
        static void Pair()
        {
            // Only tiles that are still interactable and free are candidates.
            var free = Tiles.Where(t => t.isLight).ToList();
            // Starts from a hinted free tile when there is one, otherwise from the first free tile
            // whose suit occurs at least twice among the free tiles.
            var a = free.FirstOrDefault(t => t.isHint) ?? free.First(t => free.Count(o => o.getSuit() == t.getSuit()) > 1);
            Assert.True(Host.Click(a.gameObject));
            // When the first tile is hinted its partner must be hinted too, so the hinted pair is
            // played together; otherwise any other free tile of the same suit will do.
            Assert.True(Host.Click(free.First(t => t != a && t.getSuit() == a.getSuit() && (!a.isHint || t.isHint)).gameObject));
            Host.Run(1);
        }

        [Fact]
        public void LaunchFillsTheProgressMaskThenLoadsMain()
        {
            // Loads only Launch here, so the progress mask can be sampled from the first frame.
            Host.LoadScene("Launch");
            var mask = (RectTransform)Host.Find("Canvas/LaunchScreen/Progress").transform;
            var widths = new List<float>();
            // Records the mask width on every check while Launch is still active and stops once
            // Main is.
            Assert.True(Host.RunUntil(() =>
            {
                if (Host.ActiveScene == "Launch") widths.Add(mask.sizeDelta.x);
                return Host.ActiveScene == "Main";
            }, 10));
            // The mask stays at width 0 for at least 29 samples before it starts to grow.
            Assert.True(widths.Count(w => w == 0) >= 29);
            // Distinct keeps the order in which widths first appear, so the mask has to pass
            // through exactly these rounded widths in this order.
            Assert.Equal(new[] { 0, 40, 160, 280, 400 }, widths.Distinct().Select(w => (int)Math.Round(w)));
            Host.Run(0.5f);
            Assert.Equal("main", Screen);
        }

        [Fact]
        public void StartLogsInThenOpensTheTutorialFirstElseTheChapters()
        {
            Start();
            // The player is not logged in before the first tap and is logged in after it.
            Assert.False(RedEnvelopeBehaviour.isLogin.Value);
            Tap(Screens + "MainMenu/Start");
            Assert.True(RedEnvelopeBehaviour.isLogin.Value);
            Assert.True(Host.Find(Screens + "MainMenu/Cash").activeSelf);
            Assert.Equal("game", Screen);
            Assert.Equal(0, GameData.Instance.CurrLevelData.Value.LevelID);

            // Once level 0 is recorded as cleared, going back and pressing Start again opens the
            // chapters instead of the game.
            GameData.Instance.OnLevelComplete(0, 3, 30);
            Tap(Screens + "Game/Back");
            Assert.Equal("main", Screen);
            // The first Start press went to the tutorial (LevelID 0); this second one goes to the
            // chapters.
            Tap(Screens + "MainMenu/Start");
            Assert.Equal("chapters", Screen);
        }

        [Fact]
        public void TheLevelListShowsSixAPageWithStarsTimeAndEnvelopeAndPlaysATappedLevel()
        {
            Start();
            // Completes levels 0 to 7, with 2 stars for level 0 and 3 for the rest, all in 125 s;
            // CurrLevel is set before each completion, so it ends on the eighth level.
            for (int level = 0; level < 8; level++)
            {
                GameData.Instance.CurrLevel.Value = level;
                GameData.Instance.OnLevelComplete(level, level == 0 ? 2 : 3, 125);
            }
            Tap(Screens + "MainMenu/Start");
            Tap(Screens + "Chapters/Scroll/Content/Chapter");
            Assert.Equal("levels", Screen);
            var view = Get<LevelScrollView>(Screens + "Levels/LevelScrollView");
            LevelItem[] Page(int i) => view.mLoopListView.GetShownItemByItemIndex(i).GetComponent<LevelPage>().items;
            // Six items per page: page 0 shows 1 to 6, and page 1 has only 7 and 8 active.
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "6" }, Page(0).Select(i => i.levelText.text));
            Assert.Equal(new[] { "7", "8" }, Page(1).Where(i => i.gameObject.activeSelf).Select(i => i.levelText.text));
            var first = Page(0)[0];
            // Level 1 got 2 stars, so two sprites are on and one off; its 125 s appear as 02:05.
            Assert.Equal(new[] { "star_on", "star_on", "star_off" }, first.stars.Select(s => s.sprite.texture.name));
            Assert.Equal("02:05", first.timeText.text);
            // On page 0 only the item at index 4 has its red-envelope image enabled.
            Assert.Equal(new[] { 4 }, Page(0).Select((item, i) => item.RedEnvelope.enabled ? i : -1).Where(i => i >= 0));

            // The list opens on the current level's page (the last, 8th); the arrows hide at the ends.
            Assert.Equal(1, view.mLoopListView.CurSnapNearestItemIndex);
            Assert.False(view.mRightButton.gameObject.activeSelf);
            Tap(Screens + "Levels/LevelScrollView/Left");
            Assert.Equal(0, view.mLoopListView.CurSnapNearestItemIndex);
            Assert.False(view.mLeftButton.gameObject.activeSelf);
            // Fakes the end of a leftward drag with a velocity, which snaps the list forward to
            // page 1.
            view.mLoopListView.ScrollRect.velocity = new Vector2(-500, 0);
            view.mLoopListView.mOnEndDragAction();
            Host.Run(0.5f);
            Assert.Equal(1, view.mLoopListView.CurSnapNearestItemIndex);

            // Taps the first item on page 1, which is level 7.
            Assert.True(Host.Click(Page(1)[0].gameObject));
            Settle();
            Assert.Equal("game", Screen);
            // LevelID is zero-based, so level 7 is 6; that level deals 20 tiles.
            Assert.Equal(6, GameData.Instance.CurrLevelData.Value.LevelID);
            Assert.Equal(20, Tiles.Count);
        }

        // The shuffle button's path (video, redeal) is PlayTests.TheShuffleButtonRedealsTheSameSuitsAndLeavesAFreePair.
        [Fact]
        public void HintAfterAVideoAutoplayAndReset()
        {
            StartLevel2();
            // With video rewards off, the hint button produces no hint.
            ToponAds.VideoRewards = false;
            Tap(Screens + "Game/Items/Hint");
            Assert.DoesNotContain(Tiles, t => t.isHint);
            ToponAds.VideoRewards = true;
            // Once rewards are back on, the hint marks two free tiles of one suit.
            Tap(Screens + "Game/Items/Hint");
            var hinted = Tiles.Where(t => t.isHint).ToList();
            Assert.Equal(2, hinted.Count);
            Assert.True(hinted[0].getSuit() == hinted[1].getSuit() && hinted.All(t => t.isLight));
            // Both taps tried to show a video, the failed one included, so there are two hint
            // video log lines.
            Assert.Equal(2, log.Count(l => l.StartsWith("[ToponAds] ShowVideo hint")));
            Tap(Screens + "Game/Items/Hint");
            // A third tap while a hint is showing only puts up a tip and tries no video.
            Assert.Equal("已经存在提示!", Get<Text>("Canvas/Tips/Tip").text);

            Pair();
            // Playing the hinted pair takes the board from 12 tiles to 10.
            Assert.Equal(10, Tiles.Count);
            Host.Run(3);
            Assert.True(Clock > 3);
            // After more than 3 s of play, reset deals the 12 tiles again and the clock starts
            // again below 1.
            GameManager.Instance.PlayReset();
            Settle();
            Assert.Equal(12, Tiles.Count);
            Assert.True(Clock < 1);

            // AutoPlay is sent by name to the GameManager object and clears the board until the
            // Win popup opens.
            Host.Find("GameManager").SendMessage("AutoPlay");
            Assert.True(Host.RunUntil(() => Open("Win"), 10));
            Assert.Empty(Tiles);
        }

        [Fact]
        public void TheTutorialDealsFixedSuitsWithTwoGuideMessagesAndFreeHints()
        {
            Start();
            // The tutorial deal gets a longer 1.5 s wait than other taps.
            Tap(Screens + "MainMenu/Start", 1.5f);
            var label = Get<LabelActor>(Screens + "Game/Guide/Label");
            Assert.Equal(GuideGroup.GUIDE_STRINGS[0], label.GetComponent<Text>().text);
            // The tutorial's 18 suits are compared after sorting, so only the multiset of suits is
            // checked, not where each tile lies.
            var suits = new[] { 7, 27, 34, 32, 0, 17, 7, 34, 17, 0, 9, 27, 32, 18, 31, 9, 18, 31 };
            Assert.Equal(suits.OrderBy(s => s), Tiles.Select(t => t.getSuit()).OrderBy(s => s));
            Assert.Equal(2, Tiles.Count(t => t.isHint));
            Assert.False(Host.Find(Screens + "Game/Items").activeSelf);
            // The items bar is hidden and the clock stays at 0 until the first pair is played.
            Assert.Equal(0, Clock);

            Pair();
            Assert.True(Clock > 0);
            // After the first pair the second guide message shows and a new pair is hinted.
            Assert.Equal(GuideGroup.GUIDE_STRINGS[1], label.GetComponent<Text>().text);
            Assert.Equal(2, Tiles.Count(t => t.isHint));
            Pair();
            // After the second pair the guide is hidden, and the tutorial's hints never showed a
            // video.
            Assert.False(Host.Find(Screens + "Game/Guide").activeSelf);
            Assert.DoesNotContain(log, l => l.StartsWith("[ToponAds] ShowVideo"));
        }

        [Fact]
        public void APairBringsTheClaimPopupByTheTablesThenNormalOrDoublePopupsUpdateTheBalance()
        {
            // As traced by this test, P1 = [0,100] means no claim popup after the first pair and a
            // claim popup after the second.
            RedEnvelopeSettings.Config = "{\"P1\":[0,100],\"P2\":[0]}";
            StartLevel2();
            var cash = Get<Text>(Screens + "Game/Cash/Balance");
            Pair();
            Assert.False(Open("ClaimNewplayer"));
            // The second pair opens the new-player claim popup, and the clock stays still while it
            // is open.
            Pair();
            Assert.True(Open("ClaimNewplayer"));
            float clock = Clock;
            Host.Run(1);
            // One second passes but the clock keeps its value.
            Assert.Equal(clock, Clock);
            Tap(Popups + "ClaimNewplayer/Open");
            Assert.True(Open("RedEnvelopeNormal"));
            int balance = RedEnvelopeBehaviour.Instance.Balance.Value;
            Assert.True(balance > 0);
            // Amounts show as the balance divided by 100 with two decimals plus a suffix; a
            // balance of 150 would read 1.50.
            Assert.Equal(Get<TextMeshProUGUI>(Popups + "RedEnvelopeNormal/Amount").text, (balance / 100f).ToString("0.00") + "元");
            Assert.Equal((balance / 100f).ToString("0.00"), cash.text);
            Tap(Popups + "RedEnvelopeNormal/Close");
            Host.Run(1);
            // Closing the normal popup lets the clock run again, and the new-player claim showed
            // no video.
            Assert.True(Clock > clock);
            Assert.DoesNotContain(log, l => l.StartsWith("[ToponAds] ShowVideo ingaming"));

            // Opening keeps the open table (P1) and its count starts again: a miss, then a hit.
            Pair();
            Assert.False(Open("ClaimInGame"));
            Pair();
            // After the opening, P1 starts counting again, so the next pair misses and the one
            // after it brings ClaimInGame.
            Assert.True(Open("ClaimInGame"));
            Tap(Popups + "ClaimInGame/Open");
            Assert.Contains("[ToponAds] ShowVideo ingaming reward=True", log);
            Assert.True(Open("RedEnvelopeDouble"));
            // Opening this claim plays a rewarded video and shows the double popup; Double then
            // swaps it for the normal popup.
            Tap(Popups + "RedEnvelopeDouble/Double");
            Assert.True(Open("RedEnvelopeNormal") && !Open("RedEnvelopeDouble"));
            int amount = RedEnvelopeBehaviour.Instance.doubleRedEnvelopeRet.amount;
            // The balance grows by the doubled amount, and the normal popup shows that amount.
            Assert.Equal(balance + amount, RedEnvelopeBehaviour.Instance.Balance.Value);
            Assert.Equal((amount / 100f).ToString("0.00") + "元", Get<TextMeshProUGUI>(Popups + "RedEnvelopeNormal/Amount").text);
        }

        [Fact]
        public void CashOutFromTheMenuButtonWithdrawsToTheNamedAccount()
        {
            // The balance and login flags are set before the helper is recreated and before the
            // game starts.
            RedEnvelopeSettings.Balance = 200;
            RedEnvelopeSettings.WxLogined = true;
            // The helper is made again after the settings change, as the constructor does.
            RedEnvelopeHelper.Instance = new RedEnvelopeHelper();
            Start();
            Tap(Screens + "MainMenu/Start");
            Tap(Screens + "Game/Back");
            Tap(Screens + "MainMenu/Cash");
            Assert.True(Open("CashOut"));
            Assert.Equal("2.00元", Get<Text>(Popups + "CashOut/Wallet/Balance").text);
            Tap(Popups + "CashOut/Wallet/Withdraw");
            Tap(Popups + "CashOut/Amounts/Amount1");
            // Withdraws the first amount option after filling in the name field.
            Tap(Popups + "CashOut/Amounts/Withdraw");
            Host.Find(Popups + "CashOut/Withdrawal/Form/Name").GetComponent<InputField>().text = "张三";
            Tap(Popups + "CashOut/Withdrawal/Form/Submit");
            Assert.True(Host.Find(Popups + "CashOut/Withdrawal/Done").activeSelf);
            // 200 minus the withdrawal leaves 100, shown on the menu as 1.00.
            Assert.Equal(100, RedEnvelopeBehaviour.Instance.Balance.Value);
            Assert.Equal("1.00元", Get<TextMeshProUGUI>(Screens + "MainMenu/Cash/Balance").text);
        }

        [Fact]
        public void TheCashButtonsWakeWithoutAnEnvelopeInstanceAndTellItIsUnavailable()
        {
            Start();
            // With no envelope instance, two kinds of cash buttons are built after the scene is
            // already running.
            RedEnvelopeBehaviour.Instance = null;
            var buttons = new List<Button>();
            // Host.Build adds the buttons to the running scene under Canvas.
            Host.Build(() =>
            {
                var menu = Scenes.Add<REButton>("MenuCash", Host.Find("Canvas").transform);
                menu.CashButton = menu.gameObject.AddComponent<Button>();
                menu.CashText = Scenes.Add<TextMeshProUGUI>("Balance", menu.transform);
                var game = Scenes.Add<RedEnvleopeButton>("GameCash", Host.Find("Canvas").transform);
                game.CashButton = game.gameObject.AddComponent<Button>();
                game.CashText = Scenes.Add<Text>("Balance", game.transform);
                buttons.AddRange(new[] { menu.CashButton, game.CashButton });
            });
            var tip = Get<Text>("Canvas/Tips/Tip");
            foreach (var button in buttons)
            {
                // The tip is cleared before each click, so the assert sees only that button's
                // message.
                tip.text = "";
                button.gameObject.SetActive(true);
                Assert.True(Host.Click(button.gameObject));
                Assert.Equal("红包暂不可用", tip.text);
            }
        }

        [Fact]
        public void BannerHidesUnderPopupsNativeAdComesWithFailAndInterstitialOnTheSecondClose()
        {
            // With both tables set to [100], each of the next two pairs brings a claim popup,
            // ClaimNewplayer first and then ClaimInGame.
            RedEnvelopeSettings.Config = "{\"P1\":[100],\"P2\":[100]}";
            StartLevel2();
            Assert.True(ToponAds.Instance.BannerShown);
            int interstitials = 0;
            // The banner hides while a claim is open and stays hidden 1.5 s after Close, then
            // shows again within 0.6 s more.
            foreach (var claim in new[] { "ClaimNewplayer", "ClaimInGame" })
            {
                Pair();
                Assert.True(Open(claim));
                Assert.False(ToponAds.Instance.BannerShown);
                Host.Run(3);
                Tap(Popups + claim + "/Close", 1.5f);
                Assert.False(ToponAds.Instance.BannerShown);
                Host.Run(0.6f);
                Assert.True(ToponAds.Instance.BannerShown);
                // The count is read from the whole log on each pass, so after the loop it is the
                // total, and only one interstitial was shown across both closes.
                interstitials = log.Count(l => l == "[ToponAds] ShowInterstitial InGame");
            }
            Assert.Equal(1, interstitials);

            // DebugGameFail is sent to the game screen; the ItemAds popup comes first and has to
            // be closed before Fail opens.
            Host.Find(Screens + "Game").SendMessage("DebugGameFail");
            Tap(Popups + "ItemAds/Close");
            Assert.True(Open("Fail"));
            // The fail popup shows the native ad, and going back hides it and returns to the level
            // list.
            Assert.Equal("white", ToponAds.Instance.NativeShown);
            Tap(Popups + "Fail/Back");
            Assert.Null(ToponAds.Instance.NativeShown);
            Assert.Equal("levels", Screen);
        }

        [Fact]
        public void TipsButtonSoundsChapterBackgroundsAndVersionLabels()
        {
            Start();
            // The version label is v plus Application.version.
            Assert.Equal("v" + Application.version, Get<Text>(Screens + "MainMenu/Version").text);
            Assert.Equal("headless-headless", Get<Text>(Screens + "MainMenu/SdkVersion").text);
            GameData.Instance.OnLevelComplete(0, 3, 30);
            Tap(Screens + "MainMenu/Start");
            // Pressing Start plays the button sound, logged through SoundPlayer at volume 1.
            Assert.Contains("AudioSource SoundPlayer plays once button at volume 1", log);
            var background = Get<RawImage>("Canvas/Background");
            Assert.Equal("bg_chapter1", background.texture.name);

            var chapters = Host.Find(Screens + "Chapters/Scroll/Content").GetComponentsInChildren<ChaptersItem>();
            // The second chapter is still locked, so tapping it only shows a tip.
            Assert.True(Host.Click(chapters[1].gameObject));
            var tip = Host.Find("Canvas/Tips/Tip");
            Assert.True(tip.activeSelf);
            Assert.Equal("请先通关上一个章节才能解锁!", tip.GetComponent<Text>().text);
            // The tip hides on its own after a little over 3 s.
            Host.Run(3.2f);
            Assert.False(tip.activeSelf);

            // Once chapter 1 is unlocked, tapping it switches the background to that chapter's
            // image.
            GameData.Instance.UnlockChapter(1);
            Assert.True(Host.Click(chapters[1].gameObject));
            Assert.Equal("bg_chapter2", background.texture.name);
        }

        [Fact]
        public void TestActionMovesAndRegroupsAndPositionTestKeepsTheWorldPosition()
        {
            TestAction action = null;
            PositionTest position = null;
            Host.Build(() =>
            {
                var stage = new GameObject("Stage", typeof(RectTransform), typeof(Stage));
                var group = new GameObject("Group", typeof(RectTransform), typeof(Gdx.Group));
                group.transform.SetParent(stage.transform, false);
                // The group sits at x = 50 under the stage, while the action starts directly under
                // the stage.
                group.transform.localPosition = new Vector3(50, 0, 0);
                action = new GameObject("Action", typeof(RectTransform)).AddComponent<TestAction>();
                action.transform.SetParent(stage.transform, false);
                action.parent = group.GetComponent<Gdx.Group>();

                position = new GameObject("Position").AddComponent<PositionTest>();
                position.parent1 = new GameObject("P1").transform;
                position.parent2 = new GameObject("P2").transform;
                position.parent2.position = new Vector3(5, 5, 0);
                position.child = new GameObject("Child").transform;
                position.child.SetParent(position.parent1, false);
                position.child.localPosition = new Vector3(1, 2, 0);
            });
            // After TestRun and one second the action is at local x = 100.
            action.SendMessage("TestRun");
            Host.Run(1);
            Assert.Equal(100, action.transform.localPosition.x, 3);
            // TestMoveStay reparents the action into the group while keeping its place: local 100
            // minus the group's 50 gives local 50, and world x stays 100.
            action.SendMessage("TestMoveStay");
            Assert.Equal(action.parent.transform, action.transform.parent);
            Assert.Equal(50, action.transform.localPosition.x, 3);
            Assert.Equal(100, action.transform.position.x, 3);

            // The child starts at local (1, 2) under parent1 at the origin, so its world position
            // is (1, 2).
            position.SendMessage("TestPosition");
            Assert.Equal(position.parent2, position.child.parent);
            Assert.Equal(new Vector3(1, 2, 0), position.child.position);
            // Moved under parent2 at (5, 5) with its world position kept, the local position
            // becomes (1 - 5, 2 - 5) = (-4, -3).
            Assert.Equal(new Vector3(-4, -3, 0), position.child.localPosition);
        }
    }
}
