// The two scenes of the game as their scene files would build them: objects, components, serialized field
// references set by name, blank placeholder art, and the level data loaded into LevelData's fields.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using brabevo;
using dordenix;
using dordenix.Mahjong;
using dordenix.Mahjong.Data;
using dordenix.Mahjong.UI;
using Gdx;
using GdxUnity;
using Newtonsoft.Json.Linq;
using Spine.Unity;
using SuperScrollView;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using BizzyBeeGames;

/// <summary>
/// Builds the objects of the Launch and Main scenes in code; the names given here form the paths
/// that Program looks up and prints, such as Canvas/LaunchScreen/Progress and Canvas/Tips/Tip.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// AppContext.BaseDirectory is the folder the program runs from, so levels.json must sit beside
    /// the executable; MainScene reads it on every load of Main.
    /// </summary>
    static readonly string LevelFile = Path.Combine(AppContext.BaseDirectory, "levels.json");

    /// <summary>
    /// Program finds the progress object by the exact path Canvas/LaunchScreen/Progress, so the
    /// three names here must not change.
    /// </summary>
    public static void LaunchScene()
    {
        // The SDK object keeps itself across the load (RedEnvelopeBehaviour calls DontDestroyOnLoad), so the
        // analytics components beside it, which AnalyticsManager reaches by message, stay for the Main scene.
        var sdk = Go("SDK", null, typeof(RedEnvelopeBehaviour), typeof(TalkingDataBehaviour), typeof(BrabevoAnalytics), typeof(AnalyticsManager));
        // Host.Set names the field by string, as everywhere in this file, so a renamed field is
        // not caught by the compiler.
        Host.Set(sdk.GetComponent<RedEnvelopeBehaviour>(), "_dailyValid", true);

        // Canvas has no parent, so it is a root and LaunchScreen sits directly under it.
        var launch = Add<LaunchScreen>("LaunchScreen", Go("Canvas", null).transform);
        launch.Logo = Add<RawImage>("Logo", launch.transform);
        launch.Logo.texture = Tex("logo");
        launch.Logo.rectTransform.sizeDelta = new Vector2(400, 160);
        // Every object made by Go has a RectTransform, so this cast holds.
        launch.Mask = (RectTransform)Go("Progress", launch.transform).transform;
        // The mask starts 0 wide and 20 high; Program starts its width at -1, so its first check
        // prints "0 wide" even if nothing has grown yet.
        launch.Mask.sizeDelta = new Vector2(0, 20);
    }

    public static void MainScene()
    {
        // LevelData's serialized fields (_Chapters, Dailys) come from the level file shipped beside the game's code.
        var levelData = Go("LevelData", null, typeof(LevelData)).GetComponent<LevelData>();
        // Each top-level JSON property must name a LevelData field; its value is converted by
        // Newtonsoft ToObject into that field's declared type before it is stored.
        foreach (var p in JObject.Parse(File.ReadAllText(LevelFile)).Properties())
        {
            // NonPublic is included so private serialized fields such as _Chapters are found;
            // static fields are not searched.
            var field = typeof(LevelData).GetField(p.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // If no field has the property's name, field is null and reading FieldType throws, so
            // the file may only hold LevelData's instance field names.
            Host.Set(levelData, p.Name, p.Value.ToObject(field.FieldType));
        }
        Go("DBData", null, typeof(DBData));
        Go("GameData", null, typeof(GameData));
        Go("RedEnevlopeCtrl", null, typeof(RedEnevlopeCtrl));
        Go("GameManager", null, typeof(GameManager));
        Go("RedEnvelopeLevel", null, typeof(RedEnvelopeLevel));
        // The audio objects are AudioManager children; the clips carry names only and no sound
        // data.
        var audio = Add<AudioManager>("AudioManager", null);
        audio.musicPlayer = Add<AudioSource>("MusicPlayer", audio.transform);
        audio.musicPlayer.clip = new AudioClip { name = "bgm" };
        audio.soundPlayer = Add<AudioSource>("SoundPlayer", audio.transform);
        // The six names include "button", the soundId that Btn gives every ButtonSound in this
        // file.
        audio.sounds = new[] { "button", "shuffle", "begin", "selected", "selected_fail", "eliminate" }.Select(n => new AudioClip { name = n }).ToArray();

        // Prefabs (the tile, the pair effect, the level page) sit under an inactive root, so only their copies wake.
        var prefabs = Go("Prefabs", null);
        prefabs.SetActive(false);
        // A new root Canvas for Main; Program reads Canvas/Background and Canvas/Tips/Tip under
        // it.
        var canvas = Go("Canvas", null).transform;
        var bg = Add<BackGroundControl>("Background", canvas);
        // The RawImage sits on the Background object itself, and Program prints its texture name
        // after the screen id.
        bg.backGround = bg.gameObject.AddComponent<RawImage>();
        // Three textures, bg_chapter1 to bg_chapter3, matching the three chapter icons built in
        // Chapters.
        bg.backGrounds = Enumerable.Range(1, 3).Select(i => Tex("bg_chapter" + i)).ToList();

        // The Stage component is on its own object, and the screens sit below it at
        // Canvas/Stage/Screens.
        var screens = Add<ScreenManager>("Screens", Go("Stage", canvas, typeof(Stage)).transform);
        // The order is menu, chapters, levels, game; only the menu is created active.
        screens.screens = new List<BizzyBeeGames.Screen> { Menu(screens.transform), Chapters(screens.transform), Levels(screens.transform, prefabs.transform), Game(screens.transform, prefabs.transform) };

        var popups = Add<PopupManager>("Popups", canvas);
        // Children of Popups keep this creation order; Program walks them in sibling order and
        // treats the last active one as the top popup that blocks taps.
        var list = new List<Popup> { Win(popups.transform), Fail(popups.transform), ItemAds(popups.transform), Setting(popups.transform), Res(popups.transform) };
        // The two claim popups come from one builder and differ only in id; WinPopup chooses
        // between them by isFirst.
        list.AddRange(new[] { "ClaimNewplayer", "ClaimInGame" }.Select(id => Claim(popups.transform, id)));
        // CashOut is built twice, once as CashOut and once as CashOutDaily, with different amount
        // views.
        list.AddRange(new[] { Normal(popups.transform), Double(popups.transform), CashOut(popups.transform, "CashOut"), CashOut(popups.transform, "CashOutDaily"), Daily(popups.transform) });
        popups.popups = list;

        var tips = Add<TipsManager>("Tips", canvas);
        tips.textActor = Go("Tip", tips.transform, typeof(Text), typeof(Actor)).GetComponent<Actor>();
        // The tip starts hidden; Program lists it only while it is active.
        tips.textActor.gameObject.SetActive(false);
    }

    static BizzyBeeGames.Screen Menu(Transform parent)
    {
        // The menu is the only screen created active, so it is what shows once Main loads.
        var menu = NewScreen<MainMenu>("MainMenu", "main", parent, true);
        menu.StartBtn = Btn("Start", menu.transform);
        menu.SettingBtn = Btn("Setting", menu.transform);
        menu.ContactBtn = Btn("Contact", menu.transform);
        menu.StoreBtn = Btn("Store", menu.transform);
        menu.QuestBtn = Btn("Quest", menu.transform);
        menu.DailyBtn = Btn("Daily", menu.transform);
        // DaliyButton is added to the button's own object, and its Btn field points back to that
        // button.
        menu.DailyBtn.gameObject.AddComponent<DaliyButton>().Btn = menu.DailyBtn;
        var cash = Add<REButton>("Cash", menu.transform);
        // The button is on the Cash object itself, so tapping Cash hits it, while the balance is a
        // child TextMeshPro label.
        cash.CashButton = cash.gameObject.AddComponent<Button>();
        cash.CashText = Tmp("Balance", cash.transform);
        var version = Add<VersionText>("Version", menu.transform);
        version.version = version.gameObject.AddComponent<Text>();
        var sdkVersion = Add<BrabevoVersionText>("SdkVersion", menu.transform);
        sdkVersion.version = sdkVersion.gameObject.AddComponent<Text>();
        return menu;
    }

    static BizzyBeeGames.Screen Chapters(Transform parent)
    {
        var panel = NewScreen<ChaptersPanel>("Chapters", "chapters", parent, false);
        // Three icons, chapter_icon1 to chapter_icon3, one per chapter background.
        panel.ChapterIcons = Enumerable.Range(1, 3).Select(i => Art("chapter_icon" + i)).ToArray();
        panel.Stars = Tmp("Stars", panel.transform);
        // The back button is wired here to the panel's Back, not inside the panel.
        Btn("Back", panel.transform).onClick.AddListener(panel.Back);
        panel.ChapterScroll = Add<ScrollRect>("Scroll", panel.transform);
        panel.ChapterScroll.content = (RectTransform)Go("Content", panel.ChapterScroll.transform).transform;
        // The single chapter template sits under Scroll/Content and is the only entry in
        // ItemPrefabList.
        var item = Go("Chapter", panel.ChapterScroll.content, typeof(Button), typeof(Animation)).AddComponent<ChaptersItem>();
        item.button = item.GetComponent<Button>();
        item.animation = item.GetComponent<Animation>();
        item.RangeIcon = Img("Icon", item.transform);
        item.Name = Tmp("Name", item.transform);
        item.Progress = Txt("Progress", item.transform);
        item.UnlockInfo = Txt("Info", Go("Unlock", item.transform).transform);
        item.lockMask = Img("Lock", item.transform, "lock").gameObject;
        item.unlockRight = Go("Right", item.transform);
        item.starsRight = Go("StarsRight", item.unlockRight.transform);
        item.Stars = Tmp("Stars", item.starsRight.transform);
        item.cupRight = Img("Cup", item.unlockRight.transform, "cup").gameObject;
        panel.ItemPrefabList = new List<ChaptersItem> { item };
        return panel;
    }

    static BizzyBeeGames.Screen Levels(Transform parent, Transform prefabs)
    {
        var panel = NewScreen<LevelsPanel>("Levels", "levels", parent, false);
        panel.Stars = Tmp("Stars", panel.transform);
        Btn("Back", panel.transform).onClick.AddListener(panel.Back);
        var view = panel.scrollView = Add<LevelScrollView>("LevelScrollView", panel.transform);
        view.mLoopListView = Go("List", view.transform, typeof(ScrollRect)).AddComponent<LoopListView2>();
        ((RectTransform)view.mLoopListView.transform).sizeDelta = new Vector2(600, 800);
        view.TurnPageParent = Go("Dots", view.transform).transform;
        // Two dots start as dot_on and dot_off.
        view.TurnPages = new List<Image> { Img("Dot", view.TurnPageParent, "dot_on"), Img("Dot", view.TurnPageParent, "dot_off") };
        view.mLeftButton = Btn("Left", view.transform);
        view.mRightButton = Btn("Right", view.transform);

        // The page template goes under the inactive Prefabs root, with the same 600 by 800 size as
        // the list.
        var page = Go("LevelsPage", prefabs, typeof(LoopListViewItem2)).AddComponent<LevelPage>();
        ((RectTransform)page.transform).sizeDelta = new Vector2(600, 800);
        // The page holds PER_PAGE_NUM buttons named Level1, Level2 and so on, each with a
        // background, thumbnail, number, time, three stars (first on) and a red envelope mark.
        page.items = Enumerable.Range(1, LevelScrollView.PER_PAGE_NUM).Select(i =>
        {
            var item = Go("Level" + i, page.transform, typeof(Button)).AddComponent<LevelItem>();
            item.button = item.GetComponent<Button>();
            item.background = Add<RawImage>("Bg", item.transform);
            item.levelThumb = Add<LevelThumb>("Thumb", item.transform);
            item.levelText = Tmp("Number", item.transform);
            item.timeText = Tmp("Time", item.transform);
            item.stars = new[] { "star_on", "star_off", "star_off" }.Select(s => Img("Star", item.transform, s)).ToArray();
            item.RedEnvelope = Img("RedEnvelope", item.transform, "red_envelope");
            return item;
        }).ToArray();
        // The page object is the only prefab the loop list can copy.
        view.mLoopListView.itemPrefabs = new List<GameObject> { page.gameObject };
        return panel;
    }

    static BizzyBeeGames.Screen Game(Transform parent, Transform prefabs)
    {
        var screen = NewScreen<BaseScreen>("Game", "game", parent, false);
        // GameScreen is added beside BaseScreen on the same object, so the game screen has both.
        var game = screen.gameObject.AddComponent<GameScreen>();
        Btn("Back", screen.transform).onClick.AddListener(screen.Back);

        // The tile template is 80 by 110 and lives under Prefabs, so only its copies on the board
        // wake.
        var tile = Go("Mahjong", prefabs, typeof(Button), typeof(Animation)).AddComponent<MahjongImage>();
        ((RectTransform)tile.transform).sizeDelta = new Vector2(80, 110);
        // Both fields get the tile's own object, which carries the Button and the Animation.
        Host.Set(tile, "button", tile.gameObject);
        Host.Set(tile, "anim", tile.gameObject);
        // Program's Describe finds the children Bg, Suit, HintMark and Selected by these names;
        // renaming any breaks show. A Bg red channel below 1 prints as dim.
        Host.Set(tile, "mahjong_bg", Img("Bg", tile.transform, "tile"));
        Host.Set(tile, "mahjong_suit", Img("Suit", tile.transform));
        Host.Set(tile, "hintAnim", Img("HintMark", tile.transform, "hint").gameObject);
        Host.Set(tile, "selectedSpine", Add<SkeletonGraphic>("Selected", tile.transform));
        // HintMark starts hidden; show adds " hint" to a tile only while it is active.
        tile.transform.Find("HintMark").gameObject.SetActive(false);

        // Program prints a tile line only when the tile's parent has MahjongGroup, so tiles
        // counted here are the ones on the board.
        var board = Add<MahjongGroup>("Board", screen.transform);
        ((RectTransform)board.transform).sizeDelta = new Vector2(480, 700);
        var range = Go("Range", screen.transform, typeof(ImageActor));
        board.EffectLayer = Go("Effects", screen.transform).transform;
        var pairs = Add<RemovedPairGroup>("RemovedPairs", screen.transform);
        // The tray is a Group object under RemovedPairs, set into its back field.
        Host.Set(pairs, "back", Go("Tray", pairs.transform, typeof(Group)));
        var guide = Add<GuideGroup>("Guide", screen.transform);
        guide.guideLabel = Add<LabelActor>("Label", guide.transform);
        // Board and game both get this one guide, which starts hidden.
        guide.gameObject.SetActive(false);
        Host.Set(board, "mahjongPrefab", tile);
        Host.Set(board, "mahjongRange", range);
        Host.Set(board, "removedPairGroup", pairs);
        Host.Set(board, "guideGroup", guide);
        // The pair effect template sits under Prefabs with a ShowSpineActor.
        Host.Set(board, "pengEffect", Go("Peng", prefabs, typeof(ShowSpineActor)));
        // Forty-two sprites, suit_0 to suit_41; show prints the Suit child's sprite name for each
        // tile.
        Host.Set(board, "mahjong_suit", Enumerable.Range(0, 42).Select(i => Art("suit_" + i)));

        var top = Go("Top", screen.transform);
        // Top starts inactive, which hides the info group under it.
        top.SetActive(false);
        var info = Go("Info", top.transform, typeof(Animation)).AddComponent<InfoGroup>();
        info.animation = info.GetComponent<Animation>();
        Host.Set(info, "Title", Tmp("Title", info.transform));
        Host.Set(info, "timeLabel", Tmp("Time", info.transform));
        // The bar gets three stars (first on) and four time labels; its own private bar field is
        // set next, before it is handed to the info group.
        var bar = new InfoGroup.ConditionBar
        {
            Starts = new[] { "star_on", "star_off", "star_off" }.Select(s => Img("Star", info.transform, s)).ToArray(),
            Times = Enumerable.Range(0, 4).Select(i => Tmp("StarTime", info.transform)).ToArray(),
        };
        Host.Set(bar, "bar", Img("Bar", info.transform, "bar"));
        Host.Set(info, "conditionBar", bar);

        var items = Go("Items", screen.transform, typeof(Animation)).AddComponent<ItemsGroup>();
        items.anim = items.GetComponent<Animation>();
        items.pauseButton = Btn("Pause", items.transform);
        items.hintButton = Btn("Hint", items.transform);
        items.shuffleButton = Btn("Shuffle", items.transform);
        items.TipNum = Tmp("TipNum", items.hintButton.transform);
        items.ShuffleNum = Tmp("ShuffleNum", items.shuffleButton.transform);
        // Pause, hint and shuffle start hidden; each count label is a child of its button.
        items.gameObject.SetActive(false);

        var cash = Add<RedEnvleopeButton>("Cash", screen.transform);
        cash.CashButton = cash.gameObject.AddComponent<Button>();
        // Unlike the menu's Cash, this balance is a UI Text, not TextMeshPro.
        cash.CashText = Txt("Balance", cash.transform);

        Host.Set(game, "mahjongGroup", board);
        Host.Set(game, "guideGroup", guide);
        Host.Set(game, "infoGroup", info);
        Host.Set(game, "itemsGroup", items);
        Host.Set(game, "redEnvelopeBubble", Go("Bubble", screen.transform, typeof(RedEnvelopeBubble)));
        return screen;
    }

    static Popup Win(Transform parent)
    {
        var win = NewPopup<WinPopup>("Win", "win", parent);
        // All three stars use star_on art; WinPopup shows only the first StarNum of them.
        win.stars = Enumerable.Range(0, 3).Select(i => Img("Star", win.transform, "star_on")).ToArray();
        win.levelText = Tmp("Level", win.transform);
        win.timeText = Tmp("Time", win.transform);
        win.nextButton = Btn("Next", win.transform);
        return win;
    }

    static Popup Fail(Transform parent)
    {
        var fail = NewPopup<FailPopup>("Fail", "fail", parent);
        fail.BackButton = Btn("Back", fail.transform);
        fail.ResetButton = Btn("Retry", fail.transform);
        return fail;
    }

    static Popup ItemAds(Transform parent)
    {
        var ads = NewPopup<ItemAdsPopup>("ItemAds", "ItemAds", parent);
        ads.NumText = Tmp("Num", ads.transform);
        ads.ConfirmBtn = Btn("Watch", ads.transform);
        ads.CloseBtn = Btn("Close", ads.transform);
        return ads;
    }

    static Popup Setting(Transform parent)
    {
        var setting = NewPopup<SettingPopup>("Setting", "setting", parent);
        setting.musicButton = Btn("Music", setting.transform);
        // Each Off image is a child of its switch; SettingPopup enables it while that setting is
        // off.
        setting.musicOff = Img("Off", setting.musicButton.transform, "off");
        setting.soundButton = Btn("Sound", setting.transform);
        setting.soundOff = Img("Off", setting.soundButton.transform, "off");
        setting.closeButton = Btn("Close", setting.transform);
        return setting;
    }

    static Popup Res(Transform parent)
    {
        // A plain Popup is found by NewPopup's lookup, so no BrabevoPopup is added; Close is its
        // only control.
        var res = NewPopup<Popup>("ContinueOrReset", ResPopup.ContinueOrReset, parent);
        Btn("Close", res.transform).onClick.AddListener(res.Hide);
        return res;
    }

    static Popup Claim(Transform parent, string id)
    {
        // The object's Popup component is returned, the one PopupManager lists.
        var claim = NewPopup<RedEnvelopeClaim>(id, id, parent);
        claim.countDown = new RedEnvelopeClaim.ConutDown { root = Go("CountDown", claim.transform) };
        claim.countDown.textCountDonw = Tmp("Text", claim.countDown.root.transform);
        claim.mTitle2 = Tmp("Title", claim.transform);
        claim.Text_giftRemainder = Tmp("Remaining", claim.transform);
        claim.mTextSignin = Tmp("Signin", claim.transform);
        claim.btnOpen = Btn("Open", claim.transform);
        // Open and Close are wired here, not inside the claim component.
        claim.btnOpen.onClick.AddListener(claim.OpenRedEnvelop);
        claim.btnClose = Btn("Close", claim.transform);
        claim.btnClose.onClick.AddListener(claim.popClose);
        return claim.GetComponent<Popup>();
    }

    static Popup Normal(Transform parent)
    {
        var normal = NewPopup<RedEnvelopeNormal>("RedEnvelopeNormal", "RedEnvelopeNormal", parent);
        normal.amount = Tmp("Amount", normal.transform);
        normal.balance = Tmp("Balance", normal.transform);
        normal.btnWithdrawal = Btn("Withdraw", normal.transform);
        normal.btnClose = Btn("Close", normal.transform);
        return normal.GetComponent<Popup>();
    }

    static Popup Double(Transform parent)
    {
        var dbl = NewPopup<RedEnvelopeDouble>("RedEnvelopeDouble", "RedEnvelopeDouble", parent);
        dbl.countDown = new RedEnvelopeDouble.ConutDown { root = Go("CountDown", dbl.transform) };
        dbl.countDown.textCountDonw = Tmp("Text", dbl.countDown.root.transform);
        dbl.amount = Tmp("Amount", dbl.transform);
        dbl.doubleAmount = Tmp("DoubleAmount", dbl.transform);
        // The Double button is kept only through its listener; Close hides with true.
        Btn("Double", dbl.transform).onClick.AddListener(dbl.DoubleGet);
        dbl.btnClose = Btn("Close", dbl.transform);
        dbl.btnClose.onClick.AddListener(() => dbl.Hide(true));
        return dbl.GetComponent<Popup>();
    }

    static Popup CashOut(Transform parent, string id)
    {
        var cash = NewPopup<CashOut>(id, id, parent);
        // One dialog per cash-out popup, shared by the amount view and the form through mDialog,
        // and hidden at start.
        var dialog = Add<CashOutDialog>("Dialog", cash.transform);
        dialog.text = Txt("Text", dialog.transform);
        dialog.btnConfirm = Btn("Confirm", dialog.transform);
        dialog.btnClose = Btn("Close", dialog.transform);
        dialog.gameObject.SetActive(false);

        // Each sub-view starts inactive through View and is shown later by CashOut.
        var wallet = View<CashOutWallet>("Wallet", cash.transform);
        wallet.balance = Txt("Balance", wallet.transform);
        wallet.btnWithdrawal = Btn("Withdraw", wallet.transform);
        wallet.BtnHistory = Btn("History", wallet.transform);
        wallet.btnClose = Btn("Close", wallet.transform);

        // The conditional's type is CashOutSelectAmount, so the daily view is set up through the
        // same fields and then its extra part below.
        var select = id == "CashOutDaily" ? View<CashOutSelectAmountDaily>("Amounts", cash.transform) : View<CashOutSelectAmount>("Amounts", cash.transform);
        select.balance = Txt("Balance", select.transform);
        select.typeArray = RedEnvelopeBehaviour.WITHDRAW_MONEY_ARRAY.Select(money =>
        {
            // Names use the amount over 100 in the current culture, so a value of 500 gives
            // Amount5 and 50 gives Amount0.5.
            var button = Btn("Amount" + money / 100f, select.transform);
            return new CashOutSelectAmount.WithdrawalType { root = button, Choose = Img("Chosen", button.transform, "chosen") };
        }).ToArray();
        select.btnWithdrawal = Btn("Withdraw", select.transform);
        select.btnClose = Btn("Close", select.transform);
        select.mHead = Img("Head", select.transform, "head");
        select.mDialog = dialog;
        if (select is CashOutSelectAmountDaily daily)
        {
            // Only the daily amount view gets this condition block with state, text, progress, bar
            // and the two markers.
            var c = daily.mDailyCondition = new CashOutSelectAmountDaily.DailyCondition { root = Go("Daily", select.transform) };
            c.currState = Txt("State", c.root.transform);
            c.mConditionText = Txt("Condition", c.root.transform);
            c.dailyInfo = Txt("Progress", c.root.transform);
            c.mask = (RectTransform)Go("Bar", c.root.transform).transform;
            c.Unfinished = Img("Unfinished", c.root.transform, "unfinished").gameObject;
            c.Finish = Img("Finished", c.root.transform, "finished").gameObject;
        }

        var form = View<CashOutWithdrawal>("Withdrawal", cash.transform);
        // The form has two panels: Form, the entry step, and Done, the finished step.
        form.messagePanel = new CashOutWithdrawal.MessagePanel { root = Go("Form", form.transform) };
        form.messagePanel.textAmount = Txt("Amount", form.messagePanel.root.transform);
        form.messagePanel.inputName = Add<InputField>("Name", form.messagePanel.root.transform);
        form.messagePanel.btnSubmit = Btn("Submit", form.messagePanel.root.transform);
        form.messagePanel.btnClose = Btn("Back", form.messagePanel.root.transform);
        form.finishPanel = new CashOutWithdrawal.FinishPanel { root = Go("Done", form.transform) };
        form.finishPanel.order = Txt("Order", form.finishPanel.root.transform);
        form.finishPanel.name = Txt("Name", form.finishPanel.root.transform);
        form.finishPanel.btnClose = Btn("Back", form.finishPanel.root.transform);
        form.btnClose = Btn("Close", form.transform);
        form.btnRecord = Btn("Records", form.transform);
        form.mDialog = dialog;

        var record = View<WithdrawalRecord>("Records", cash.transform);
        record.textEmpty = Txt("Empty", record.transform);
        record.content = Go("Content", record.transform).transform;
        // The row template lies inside Content but is inactive, so Program never lists it and only
        // the copies WithdrawalRecord activates appear.
        record.itemPrefab = Txt("Row", record.content);
        record.itemPrefab.gameObject.SetActive(false);
        record.btnClose = Btn("Close", record.transform);
        // CashOut's four view fields are private, so they are set by name after every view is
        // built.
        Host.Set(cash, "wallet", wallet);
        Host.Set(cash, "selectAmount", select);
        Host.Set(cash, "cashOutWithdrawal", form);
        Host.Set(cash, "withdrawalRecord", record);
        return cash.GetComponent<Popup>();
    }

    static Popup Daily(Transform parent)
    {
        var daily = NewPopup<DailyPopup>("Daily", "daily", parent);
        daily.DayText = Tmp("Days", daily.transform);
        daily.TodayREText = Tmp("TodayRE", daily.transform);
        daily.backButton = Btn("Back", daily.transform);
        // Twenty day cells, Day1 to Day20, each with today, red envelope and check images.
        daily.Days = Enumerable.Range(1, 20).Select(i =>
        {
            var day = Add<DailyDay>("Day" + i, daily.transform);
            day.TodayUnreach = Img("Today", day.transform, "today");
            day.RedEnvelope = Img("RedEnvelope", day.transform, "red_envelope");
            day.Check = Img("Check", day.transform, "check");
            return day;
        }).ToList();
        return daily.GetComponent<Popup>();
    }

    // Screens other than the menu start hidden; their back buttons call BaseScreen.Back, as the scene wires them.
    static T NewScreen<T>(string name, string id, Transform parent, bool active) where T : BizzyBeeGames.Screen
    {
        var screen = Add<T>(name, parent);
        screen.id = id;
        // Only Menu passes true; the other screens start hidden.
        screen.gameObject.SetActive(active);
        return screen;
    }

    // A popup object starts hidden; brabevo's popups get the BrabevoPopup beside them, which PopupManager shows.
    static T NewPopup<T>(string name, string id, Transform parent) where T : Component
    {
        var go = Go(name, parent, typeof(T));
        // A T that is itself a Popup is found here; otherwise a BrabevoPopup is added to let
        // PopupManager show it.
        var popup = go.GetComponent<Popup>() ?? go.AddComponent<BrabevoPopup>();
        popup.id = id;
        // It is hidden after its id is set; Program's popup list counts only active children.
        go.SetActive(false);
        return go.GetComponent<T>();
    }

    static T View<T>(string name, Transform parent) where T : Component
    {
        var view = Add<T>(name, parent);
        // Starts hidden; a view such as WithdrawalRecord activates itself in Show.
        view.gameObject.SetActive(false);
        return view;
    }

    public static GameObject Go(string name, Transform parent, params Type[] components)
    {
        // Every object gets a RectTransform, which the RectTransform casts in this file and in
        // Program rely on.
        var go = new GameObject(name, typeof(RectTransform));
        // Passing false keeps local values, and a null parent makes the object a root.
        go.transform.SetParent(parent, false);
        foreach (var type in components)
        {
            go.AddComponent(type);
        }
        return go;
    }

    public static T Add<T>(string name, Transform parent) where T : Component
    {
        return Go(name, parent, typeof(T)).GetComponent<T>();
    }

    static Button Btn(string name, Transform parent)
    {
        var button = Add<Button>(name, parent);
        // Every button gets a ButtonSound with soundId "button", one of the clip names set up for
        // AudioManager.
        Host.Set(button.gameObject.AddComponent<ButtonSound>(), "soundId", "button");
        return button;
    }

    static Text Txt(string name, Transform parent, string text = "")
    {
        var label = Add<Text>(name, parent);
        // Text defaults to empty, and Describe prints no text for an empty string.
        label.text = text;
        return label;
    }

    static TextMeshProUGUI Tmp(string name, Transform parent, string text = "")
    {
        var label = Add<TextMeshProUGUI>(name, parent);
        label.text = text;
        return label;
    }

    static Image Img(string name, Transform parent, string art = null)
    {
        var image = Add<Image>(name, parent);
        // Without art the sprite stays null, and Describe lists an image only when its sprite is
        // set.
        image.sprite = art == null ? null : Art(art);
        return image;
    }

    static Texture2D Tex(string name)
    {
        // A blank 64 by 64 texture; only its name tells it apart, and show prints that name.
        return new Texture2D(64, 64) { name = name };
    }

    static Sprite Art(string name)
    {
        // The sprite covers the whole 64 by 64 texture, with its pivot in the centre.
        return Sprite.Create(Tex(name), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
    }
}
