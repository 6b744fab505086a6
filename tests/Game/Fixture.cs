/*
 * Builds a trimmed Main scene in code for game tests. The constructor resets Host, points it at a
 * data folder and hands it Build, which creates two chapters of tiny levels, the SDK, data and
 * audio objects, a screen manager whose game screen is fully wired, and the popups the game opens.
 * Private fields the game reads are filled through Host.Set and public ones directly, then one
 * frame runs. Tests then act as a player through Play, Settle, Click and Solve, which look at the
 * board's tiles and its CanvasGroup. Log gathers each Unity log message until Dispose unhooks the
 * handler and resets Host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BizzyBeeGames;
using brabevo;
using dordenix;
using dordenix.Mahjong;
using dordenix.Mahjong.Data;
using dordenix.Mahjong.UI;
using Gdx;
using GdxUnity;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Scenes;

namespace Mahjong.Tests.Game
{
    /// <summary>
    /// The Main scene as its scene file wires it, trimmed to what the game screen, its popups and
    /// the data objects need. Every fixture starts a fresh host on its own data folder.
    /// </summary>
    public class Fixture : IDisposable
    {
        /// <summary>
        /// Text of each message logged while the fixture lives, so tests can search it.
        /// </summary>
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// The folder given to Host.DataPath; a second fixture given the same path starts on the
        /// same saved data.
        /// </summary>
        public readonly string Data;
        /// <summary>
        /// These four are assigned inside Build, through GameScreen, so they are null until the
        /// constructor has run.
        /// </summary>
        public MahjongGroup Board;
        public InfoGroup Info;
        public ItemsGroup Items;
        public GameScreen Game;

        // Chapter 0: a row of four tiles (ends free, middles blocked), a stack (two tiles under
        // one), then three more rows; chapter 1 holds one row.
        static readonly int[][][] Row = { new[] { new[] { 0, 0 }, new[] { 2, 0 }, new[] { 4, 0 }, new[] { 6, 0 } } };
        static readonly int[][][] Stack = { new[] { new[] { 0, 0 }, new[] { 2, 0 } }, new[] { new[] { 1, 0 }, new[] { 5, 0 } } };

        /// <summary>
        /// Pass an earlier fixture's Data to start again on what it saved; leave it null for a
        /// fresh folder.
        /// </summary>
        public Fixture(string data = null)
        {
            // Clears whatever an earlier fixture or test left in Host before anything is built.
            Host.Reset();
            Host.Rethrow = true;
            // A restarted app starts logged out of the red-envelope service.
            RedEnvelopeBehaviour.isLogin.Value = false;
            // A new GUID-named folder each time, so fixtures without a path never share saved
            // state.
            Data = data ?? Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
            Host.DataPath = Data;
            // Hooked before Build so messages logged while the scene is built are captured too.
            Application.logMessageReceived += OnLog;
            Host.Build(Build);
            // One frame runs before the constructor returns, so tests start on a scene that has
            // already ticked once.
            Host.Frame();
        }

        void OnLog(string text, string stack, LogType type)
        {
            Log.Add(text);
        }

        public void Dispose()
        {
            // The log event is static, so without this a disposed fixture would keep collecting
            // messages from later tests.
            Application.logMessageReceived -= OnLog;
            Host.Reset();
        }

        void Build()
        {
            // Chapter 0 holds five levels in the order Row, Stack, Row, Row, Row; chapter 1 holds
            // one Row; both have unlockStar set to 3.
            var chapters = new List<LevelData.Chapter>
            {
                new LevelData.Chapter { name = "c0", unlockStar = 3, levels = new[] { Row, Stack, Row, Row, Row }.Select(NewLevel).ToList() },
                new LevelData.Chapter { name = "c1", unlockStar = 3, levels = new List<Level> { NewLevel(Row) } },
            };
            // _Chapters is private, so it is filled through Host.Set rather than assigned.
            Host.Set(Go("LevelData", null, typeof(LevelData)).GetComponent<LevelData>(), "_Chapters", chapters);
            var sdk = Go("SDK", null, typeof(RedEnvelopeBehaviour), typeof(TalkingDataBehaviour), typeof(BrabevoAnalytics), typeof(AnalyticsManager));
            // _dailyValid is set to true, another private field reached through Host.Set.
            Host.Set(sdk.GetComponent<RedEnvelopeBehaviour>(), "_dailyValid", true);
            // All five data components share one GameObject named Data.
            Go("Data", null, typeof(DBData), typeof(GameData), typeof(RedEnevlopeCtrl), typeof(GameManager), typeof(RedEnvelopeLevel));
            var audio = Add<AudioManager>("Audio", null);
            audio.musicPlayer = Add<AudioSource>("Music", audio.transform);
            audio.soundPlayer = Add<AudioSource>("Sound", audio.transform);
            audio.sounds = new AudioClip[0];

            // The parent is deactivated, so the tile and effect templates put under it stay
            // inactive while the board copies them.
            var prefabs = Go("Prefabs", null);
            prefabs.SetActive(false);
            var canvas = Go("Canvas", null, typeof(Stage)).transform;
            var tips = Add<TipsManager>("Tips", canvas);
            tips.textActor = Go("Tip", tips.transform, typeof(Text), typeof(Actor)).GetComponent<Actor>();
            var screens = Add<ScreenManager>("Screens", canvas);
            // Three screens, with ids chapters, levels and game, in that order; only the game
            // screen gets real content.
            screens.screens = new List<BizzyBeeGames.Screen> { NewScreen("chapters", screens.transform), NewScreen("levels", screens.transform), GameScreen(screens.transform, prefabs.transform) };

            var popups = Add<PopupManager>("Popups", canvas);
            var win = NewPopup<WinPopup>("win", popups.transform);
            // Three star images, plus the level, time and next-button parts of the win popup.
            win.stars = Enumerable.Range(0, 3).Select(i => Add<Image>("Star", win.transform)).ToArray();
            win.levelText = Add<TextMeshProUGUI>("Level", win.transform);
            win.timeText = Add<TextMeshProUGUI>("Time", win.transform);
            win.nextButton = Add<Button>("Next", win.transform);
            var fail = NewPopup<FailPopup>("fail", popups.transform);
            fail.BackButton = Add<Button>("Back", fail.transform);
            fail.ResetButton = Add<Button>("Retry", fail.transform);
            var ads = NewPopup<ItemAdsPopup>("ItemAds", popups.transform);
            ads.NumText = Add<TextMeshProUGUI>("Num", ads.transform);
            ads.ConfirmBtn = Add<Button>("Watch", ads.transform);
            ads.CloseBtn = Add<Button>("Close", ads.transform);
            var setting = NewPopup<SettingPopup>("setting", popups.transform);
            setting.musicButton = Add<Button>("Music", setting.transform);
            setting.musicOff = Add<Image>("Off", setting.musicButton.transform);
            setting.soundButton = Add<Button>("Sound", setting.transform);
            setting.soundOff = Add<Image>("Off", setting.soundButton.transform);
            setting.closeButton = Add<Button>("Close", setting.transform);
            // Every popup has to be in this list, which is assigned to PopupManager at the end of
            // Build; the Popup method looks popups up here by id.
            var list = new List<Popup> { win, fail, ads, setting };
            // Both claim popups are built identically and differ only in id; their buttons are
            // wired with AddListener because there is no scene file doing it.
            foreach (var id in new[] { "ClaimNewplayer", "ClaimInGame" })
            {
                var claim = NewPopup<RedEnvelopeClaim>(id, popups.transform);
                // ConutDown is the type's name as declared; its root is an empty child object.
                claim.countDown = new RedEnvelopeClaim.ConutDown { root = Go("CountDown", claim.transform) };
                claim.mTitle2 = Add<TextMeshProUGUI>("Title", claim.transform);
                claim.btnOpen = Add<Button>("Open", claim.transform);
                claim.btnOpen.onClick.AddListener(claim.OpenRedEnvelop);
                claim.btnClose = Add<Button>("Close", claim.transform);
                claim.btnClose.onClick.AddListener(claim.popClose);
                // NewPopup returns the RedEnvelopeClaim component, so the Popup on the same object
                // is fetched for the list.
                list.Add(claim.GetComponent<Popup>());
            }
            var normal = NewPopup<RedEnvelopeNormal>("RedEnvelopeNormal", popups.transform);
            normal.amount = Add<TextMeshProUGUI>("Amount", normal.transform);
            normal.balance = Add<TextMeshProUGUI>("Balance", normal.transform);
            normal.btnWithdrawal = Add<Button>("Withdraw", normal.transform);
            normal.btnClose = Add<Button>("Close", normal.transform);
            list.Add(normal.GetComponent<Popup>());
            popups.popups = list;
        }

        /// <summary>
        /// Builds the game screen, the tile template and the board with its helpers, stores them in
        /// Game, Board, Info and Items, and returns the screen for the screen list.
        /// </summary>
        BizzyBeeGames.Screen GameScreen(Transform parent, Transform prefabs)
        {
            var screen = NewScreen("game", parent);
            Game = screen.gameObject.AddComponent<GameScreen>();
            // The tile template lives under the inactive prefabs parent and gets Button and
            // Animation before MahjongImage is added.
            var tile = Go("Tile", prefabs, typeof(Button), typeof(Animation)).AddComponent<MahjongImage>();
            ((RectTransform)tile.transform).sizeDelta = new Vector2(80, 110);
            // Both button and anim point at the tile's own GameObject.
            Host.Set(tile, "button", tile.gameObject);
            Host.Set(tile, "anim", tile.gameObject);
            Host.Set(tile, "mahjong_bg", Add<Image>("Bg", tile.transform));
            Host.Set(tile, "mahjong_suit", Add<Image>("Suit", tile.transform));
            Host.Set(tile, "selectedSpine", Add<SkeletonGraphic>("Selected", tile.transform));

            // The board is 480 by 700 and each tile 80 by 110.
            Board = Add<MahjongGroup>("Board", screen.transform);
            ((RectTransform)Board.transform).sizeDelta = new Vector2(480, 700);
            Board.EffectLayer = Go("Effects", screen.transform).transform;
            var pairs = Add<RemovedPairGroup>("Pairs", screen.transform);
            // The removed-pair group's back field gets a Tray object with a Group component.
            Host.Set(pairs, "back", Go("Tray", pairs.transform, typeof(Group)));
            var guide = Add<GuideGroup>("Guide", screen.transform);
            guide.guideLabel = Add<LabelActor>("Label", guide.transform);
            // The board's private references to the tile template, pair tray and guide are filled
            // here, after all three exist.
            Host.Set(Board, "mahjongPrefab", tile);
            Host.Set(Board, "removedPairGroup", pairs);
            Host.Set(Board, "guideGroup", guide);
            Host.Set(Board, "pengEffect", Go("Peng", prefabs, typeof(ShowSpineActor)));
            // An array of 42 null entries, so tiles are dealt without suit art.
            Host.Set(Board, "mahjong_suit", new Sprite[42]);

            // Info sits under a Top object on the game screen, with an Animation component that is
            // also stored in its animation field.
            Info = Go("Info", Go("Top", screen.transform).transform, typeof(Animation)).AddComponent<InfoGroup>();
            Info.animation = Info.GetComponent<Animation>();
            Host.Set(Info, "Title", Add<TextMeshProUGUI>("Title", Info.transform));
            Host.Set(Info, "timeLabel", Add<TextMeshProUGUI>("Time", Info.transform));
            // The condition bar gets three star images and four time labels; its private bar image
            // is set before the bar is handed to Info.
            var bar = new InfoGroup.ConditionBar
            {
                Starts = Enumerable.Range(0, 3).Select(i => Add<Image>("Star", Info.transform)).ToArray(),
                Times = Enumerable.Range(0, 4).Select(i => Add<TextMeshProUGUI>("StarTime", Info.transform)).ToArray(),
            };
            Host.Set(bar, "bar", Add<Image>("Bar", Info.transform));
            Host.Set(Info, "conditionBar", bar);

            // The item bar gets pause, hint and shuffle buttons; the game screen then gets its
            // four private references below.
            Items = Go("Items", screen.transform, typeof(Animation)).AddComponent<ItemsGroup>();
            Items.anim = Items.GetComponent<Animation>();
            Items.pauseButton = Add<Button>("Pause", Items.transform);
            Items.hintButton = Add<Button>("Hint", Items.transform);
            Items.shuffleButton = Add<Button>("Shuffle", Items.transform);
            // The game screen's private fields point at the same board, guide, info and items
            // objects built above.
            Host.Set(Game, "mahjongGroup", Board);
            Host.Set(Game, "guideGroup", guide);
            Host.Set(Game, "infoGroup", Info);
            Host.Set(Game, "itemsGroup", Items);
            return screen;
        }

        /// <summary>
        /// Turns [x, y] pairs into one Layer per array of tiles; for example Row becomes one layer
        /// with tiles (0,0), (2,0), (4,0), (6,0). Every level gets the single condition time 60.
        /// </summary>
        static Level NewLevel(int[][][] layers)
        {
            var level = ScriptableObject.CreateInstance<Level>();
            level.Data = layers.Select(l => new Level.Layer { Tiles = l.Select(t => new Vector2Int(t[0], t[1])).ToList() }).ToList();
            level.ConditionTimes = new float[] { 60 };
            return level;
        }

        /// <summary>
        /// The id is used both as the object's name and as the screen id.
        /// </summary>
        static BaseScreen NewScreen(string id, Transform parent)
        {
            var screen = Add<BaseScreen>(id, parent);
            screen.id = id;
            return screen;
        }

        /// <summary>
        /// Adds T to a new object under parent; if T is itself a Popup that one is used, otherwise
        /// a BrabevoPopup is added beside it. The object is left inactive and the T component is
        /// returned.
        /// </summary>
        static T NewPopup<T>(string id, Transform parent) where T : Component
        {
            var go = Go(id, parent, typeof(T));
            // GetComponent<Popup> finds T here when T derives from Popup, so no second Popup is
            // added.
            var popup = go.GetComponent<Popup>() ?? go.AddComponent<BrabevoPopup>();
            popup.id = id;
            // Deactivated so the popup stays hidden until it is opened.
            go.SetActive(false);
            return go.GetComponent<T>();
        }

        // ---- acting on the scene, as a player would ----

        public Popup Popup(string id)
        {
            // Returns the first popup with that id, or null when none matches.
            return PopupManager.Instance.popups.Find(p => p.id == id);
        }

        public bool Click(Component c)
        {
            // Host.Click's result is passed through, so tests can assert that a click landed.
            return Host.Click(c.gameObject);
        }

        /// <summary>The tiles still on the board (a removed pair is untouchable while it flies off).</summary>
        public List<MahjongImage> Tiles => Board.GetComponentsInChildren<MahjongImage>().Where(t => t.GetComponent<CanvasGroup>()?.interactable != false).ToList();

        /// <summary>Plays a level of chapter 0 past the tutorial and waits for the deal to end.</summary>
        public void Play(int level)
        {
            // Clearing FirstIn skips the tutorial; the level number is passed straight to
            // PlayLevel.
            GameData.Instance.FirstIn.Value = false;
            GameManager.Instance.PlayLevel(level);
            Settle();
        }

        /// <summary>Runs until the board takes taps again (the deal or shuffle has ended).</summary>
        public void Settle()
        {
            // Runs 0.1 s, then waits up to 10 s for the board's CanvasGroup to be interactable
            // (the assert fails if it never is), then another 0.2 s.
            Host.Run(0.1f);
            Assert.True(Host.RunUntil(() => Board.GetComponent<CanvasGroup>()?.interactable == true, 10));
            Host.Run(0.2f);
        }

        /// <summary>Taps free pairs until the board is empty.</summary>
        public void Solve()
        {
            // Repeats while any free (isLight) tile remains.
            while (Tiles.Any(t => t.isLight))
            {
                var free = Tiles.Where(t => t.isLight).ToList();
                // Picks the first free tile whose suit occurs at least twice among the free tiles;
                // First throws if no free pair exists.
                var a = free.First(t => free.Count(o => o.getSuit() == t.getSuit()) > 1);
                Assert.True(Click(a));
                // Taps a different free tile of the same suit, which completes the pair.
                Assert.True(Click(free.First(t => t != a && t.getSuit() == a.getSuit())));
                // Lets the removed pair finish before Tiles is read again; tiles whose CanvasGroup
                // is not interactable are left out of Tiles.
                Host.Run(1.5f);
            }
        }
    }
}
