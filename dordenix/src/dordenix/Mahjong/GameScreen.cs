/*
 * Runs one mahjong level screen. When the show transition ends, it resets the start, pause and
 * finish flags and loads GameData's current level into the tile group and the guide. A normal
 * level starts at once, while the guided first run waits for SetGameStart. While the game is
 * started, unpaused and unfinished, Update advances GameTime and the tiles, and a subscription
 * turns GameTime into the countdown bar and star count. gameFinish handles a win by recording the
 * result and showing the win popup half a second later. It handles a dead board by spending a
 * shuffle item or offering one through the item popup before it shows the fail popup.
 */
using BizzyBeeGames;
using Gdx;
using Gdx.Actions;
using System;
using System.Collections.Generic;
using System.Linq;
using dordenix.Mahjong.Data;
using dordenix.Mahjong.UI;
using UniRx;
using UnityEngine;
using brabevo;
using Random = UnityEngine.Random;

namespace dordenix.Mahjong
{
    public class GameScreen : UIScreen
    {
        [SerializeField][Header("GameScreen")]
        private MahjongGroup mahjongGroup;

        [SerializeField]
        private GuideGroup guideGroup;

        [SerializeField][Space]
        private InfoGroup infoGroup;

        [SerializeField]
        private ItemsGroup itemsGroup;

        [SerializeField][Header("Red Envelope")]
        private RedEnvelopeBubble redEnvelopeBubble;

        /// <summary>
        /// Elapsed play seconds. Every write also updates the info group's timer, progress bar and
        /// stars through the subscription made in Start.
        /// </summary>
        private FloatReactiveProperty GameTime = new FloatReactiveProperty();

        /// <summary>
        /// Update advances time only while isGameStart is true and the other two flags are false.
        /// show resets all three flags to false.
        /// </summary>
        private BoolReactiveProperty isGameStart { get; } = new BoolReactiveProperty();
        private BoolReactiveProperty isGamePaused { get; } = new BoolReactiveProperty();
        private BoolReactiveProperty isGameFinish { get; } = new BoolReactiveProperty();

        /// <summary>
        /// Suit order for the guided first-run board. show passes it to initLevel as a list only
        /// when FirstIn is set, and passes null otherwise.
        /// </summary>
        private static readonly int[] GUIDE_SUIT = new int[] { 7, 27, 34, 32, 0, 17, 7, 34, 17, 0, 9, 27, 32, 18, 31, 9, 18, 31 };

        private Level currLevelData;

        /// <summary>
        /// show always sets this false, so victory takes the normal path after any show.
        /// </summary>
        private bool isDaily; // 是否每日挑战

        void Awake()
        {
            // gameFinish queues the delayed victory call on this stage, so the stage must be found
            // before a win happens.
            stage = GetComponentInParent<Stage>();

            var baseScreen = GetComponent<BaseScreen>();
            // Level setup runs only after the show transition has finished. If there is no
            // BaseScreen, neither show nor hide is wired here.
            baseScreen?.OnShowTransitionEnd.AddListener(() => { show(); });
            baseScreen?.OnHideTransition.AddListener(() => { hide(); });

            // The pause button only sets the flag. Time and tiles stay frozen until GameResume or
            // SetGameStart clears it.
            itemsGroup.pauseButton.onClick.AddListener(() => { isGamePaused.Value = true; });
        }

        void Start()
        {
            // The subscription also runs for the current value when it is made. Until a level is
            // loaded, only the timer text is updated.
            GameTime.Subscribe(time =>
            {
                infoGroup.GameTime.Value = time;

                if (currLevelData == null)
                    return;

                // LevelConditions holds four numbers here, with index 3 as the clear time; index 0
                // is not used.
                var twoStarTime = currLevelData.LevelConditions[1];
                var threeStarTime = currLevelData.LevelConditions[2];
                var clear_time = currLevelData.LevelConditions[3];

                // Example: clear_time 120 and time 30 give a countdown of 90 and progress 0.75.
                // Once time passes 120 the countdown stays at 0 instead of going negative.
                var countDownTime = Mathf.Max(clear_time - time, 0);
                infoGroup.Process.Value = countDownTime / clear_time;

                // Three stars while the remaining time is at least threeStarTime, two while it is
                // at least twoStarTime, and otherwise one, so the star count can only drop as time
                // passes.
                if (countDownTime >= threeStarTime)
                    infoGroup.StarNum.Value = 3;
                else if (countDownTime >= twoStarTime)
                    infoGroup.StarNum.Value = 2;
                else
                    infoGroup.StarNum.Value = 1;
            });
        }

        // Update is called once per frame
        void Update()
        {
            // Together these conditions freeze time and tile updates before the start, while
            // paused and after the finish.
            if (isGameStart.Value && !isGameFinish.Value && !isGamePaused.Value)
            {
                GameTime.Value += Time.deltaTime;
                mahjongGroup.update(Time.deltaTime);
            }
        }

        public void victory()
        {
            if (!isDaily)
                normalVictory();
            else
                dailyVictory();
        }

        private void dailyVictory()
        {
            Debug.LogError("Not Implemented Exception");
        }

        private void normalVictory()
        {
            // The win popup receives stars and elapsed time from this screen, chapter and level
            // indices from GameData, and the first condition time of GameData's current level.
            Dictionary<string, object> data = new Dictionary<string, object> {
                { "StarNum",infoGroup.StarNum.Value},
                { "ChapterName",GameData.Instance.CurrChapterData.Value.name},
                { "CurrLevel",GameData.Instance.CurrLevel.Value},
                { "LevelIndex",GameData.Instance.LevelIndex.Value},
                { "Time",GameTime.Value},
                { "LevelTime",GameData.Instance.CurrLevelData.Value.ConditionTimes[0]},
            };

            SingletonComponent<PopupManager>.Instance.Show("win", data);
        }

        public override void show()
        {
            base.show();

            // On the guided first run, the info and item bars are not shown, the board is built
            // from GUIDE_SUIT, and play stays frozen until SetGameStart is called.
            bool firstIn = GameData.Instance.FirstIn.Value;
            if (!firstIn)
            {
                infoGroup.Show(false);
                itemsGroup.Show(false);
            }

            // 游戏状态
            isGameStart.Value = false;
            isGamePaused.Value = false;
            isGameFinish.Value = false;

            // 数据初始化
            isDaily = false;

            currLevelData = GameData.Instance.CurrLevelData.Value;

            infoGroup.TitleText.Value = $"第{currLevelData.ChapterIndex + 1}-{currLevelData.ChapterLevelIndex + 1}关";
            infoGroup.SetTimes(currLevelData.LevelConditions);
            GameTime.Value = 0f;
            mahjongGroup.initLevel(currLevelData.Data, firstIn ? GUIDE_SUIT.ToList() : null);

            // isGameStart was just reset to false, so the scale is always set for the not-started
            // state.
            mahjongGroup.updateGroupScale(isGameStart.Value);

            guideGroup.start(firstIn);
            guideGroup.show();

            // A restored session keeps its layout. Otherwise shiftOut runs on the new board with
            // false, because the game has not started yet.
            if (!firstIn && !GameData.Instance.isRestore.Value)
            {
                mahjongGroup.shiftOut(isGameStart.Value);
            }

            if (!firstIn)
                SetGameStart();

            AudioManager.instance?.playMusic(null);

            AnalyticsManager.Instance.AnalyticsStartLevel(GameData.Instance.LevelIndex.Value);
        }

        public override void hide()
        {
            base.hide();

            // Stops this screen's coroutines and clears isRestore, so the next show treats its
            // board as new.
            StopAllCoroutines();
            infoGroup.Hide(false);
            itemsGroup.Hide(false);

            GameData.Instance.isRestore.Value = false;

            mahjongGroup.ClearAll();
        }

        /// <summary>
        /// 游戏完成钩子
        /// </summary>
        /// <param name="win"></param>
        public void gameFinish(bool win)
        {
            if (win)
            {
                // Setting the finish flag first freezes Update, so the recorded time and stars
                // stop changing. The time is rounded up to whole seconds, so 41.2 is stored as 42.
                isGameFinish.Value = true;
                GameData.Instance.isRestore.Value = false;
                GameData.Instance.OnLevelComplete(currLevelData.LevelID, infoGroup.StarNum.Value, Mathf.CeilToInt(GameTime.Value));
                // The win popup appears 0.5 s later through the stage's action queue.
                stage.addAction(Actions.sequence(Actions.delay(0.5f), Actions.run(victory)));
                AnalyticsManager.Instance.AnalyticsFinishLevel(GameData.Instance.LevelIndex.Value);
            }
            else
            {
                // The game stays paused while this is decided. If a stored shuffle item exists,
                // one is spent, play resumes and the board is shifted out at once.
                GamePause();
                GameData.Instance.isRestore.Value = false;
                if (SingletonComponent<DBData>.Instance.Shuffle.Value > 0)
                {
                    SingletonComponent<DBData>.Instance.Shuffle.Value--;
                    GameResume();
                    mahjongGroup.shiftOut(true);
                    SingletonComponent<TipsManager>.Instance.Show("无可消除, 消耗刷新道具-1");
                }
                else
                {
                    // A cancelled popup leads to the fail popup. Otherwise the shuffle count is
                    // checked again, since the popup may have added items: one is spent and play
                    // resumes, or the fail popup shows if none is left.
                    SingletonComponent<PopupManager>.Instance.Show("ItemAds", null, (cancelled, data) =>
                    {
                        if (cancelled)
                        {
                            SingletonComponent<PopupManager>.Instance.Show("fail");
                        }
                        else
                        {
                            if (SingletonComponent<DBData>.Instance.Shuffle.Value > 0)
                            {
                                GameResume();
                                SingletonComponent<DBData>.Instance.Shuffle.Value--;
                                mahjongGroup.shiftOut(true);
                            }
                            else
                            {
                                SingletonComponent<PopupManager>.Instance.Show("fail");
                            }
                        }
                    });
                }
                // The failure is sent to analytics even when a shuffle item lets the level
                // continue.
                AnalyticsManager.Instance.AnalyticsLevelFailed(GameData.Instance.LevelIndex.Value);
            }
        }

        public void showHint(bool isGuide)
        {
            // Guide hints are free. Outside the guide, a second hint is refused while one is still
            // shown, and a new hint requires a completed video.
            if (isGuide)
            {
                mahjongGroup.hint();
                return;
            }
            else if (mahjongGroup.isHint())
            {
                SingletonComponent<TipsManager>.Instance.Show("已经存在提示!");
                return;
            }
            AnyThinkAds.ToponAds.Instance.ShowVideo("hint", reward =>
            {
                if (reward)
                    mahjongGroup.hint();
            }, null);
        }

        public void shuffle()
        {
            // Unlike showHint, the reward is read from the second callback and the first callback
            // does nothing.
            AnyThinkAds.ToponAds.Instance.ShowVideo("shuffle", reward => { }, reward =>
            {
                if (reward)
                {
                    mahjongGroup.shiftOut(true);
                    AnalyticsManager.Instance.AnalyticsItemUse("shuffle");
                }
            });
        }

        public void autoPlay()
        {
            mahjongGroup.AutoPlay();
        }

        public void playReset()
        {
            // Clears isRestore so that show calls shiftOut on the rebuilt board. show then resets
            // all the flags.
            isGameFinish.Value = true;
            GameData.Instance.isRestore.Value = false;
            show();
        }

        public void SetGameStart()
        {
            // The first call only starts the game. Later calls resume play if it is paused and
            // otherwise do nothing.
            if (!isGameStart.Value)
            {
                UnityEngine.MonoBehaviour.print("Game Start");
                isGameStart.Value = true;
                return;
            }
            if (isGamePaused.Value)
                this.GameResume();
        }

        public void GamePause()
        {
            this.isGamePaused.Value = true;
        }

        public void GameResume()
        {
            this.isGamePaused.Value = false;
        }

        /// <summary>
        /// Editor context-menu entries that run the win and fail paths directly.
        /// </summary>
        [ContextMenu("DebugGameWin")]
        public void DebugGameWin()
        {
            gameFinish(true);
        }

        [ContextMenu("DebugGameFail")]
        public void DebugGameFail()
        {
            gameFinish(false);
        }
    }
}
