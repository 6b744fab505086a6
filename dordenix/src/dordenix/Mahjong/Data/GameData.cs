/*
 * Turns the stored levels in DBData.Levels and the chapter assets in LevelData into the player's
 * current position and per-chapter progress, and records results when a level ends. Awake runs at
 * order -98, after both singletons. It picks the starting chapter and level from the restore
 * snapshot, or otherwise the highest chapter that has any stored level. It then derives the
 * current chapter, level asset and flat index reactively from CurrChapter and CurrLevel.
 * Per-chapter unlock state, clear counts, stars and TotalStars are seeded from Levels and kept in
 * step through its add and replace events. OnLevelComplete, OnLevelREGet and UnlockChapter all
 * write through Levels, so those counters and the database follow.
 */
using System.Linq;
using System.Collections.Generic;
using UniRx;
using BizzyBeeGames;
using static dordenix.Mahjong.Data.DBData;
using Gdx;
using UnityEngine;
using static dordenix.LevelData;


namespace dordenix.Mahjong.Data
{
    // 先于Levels初始化
    [DefaultExecutionOrder(-98)]
    public class GameData : MonoBehaviour
    {
        public BoolReactiveProperty isRestore { get; private set; } = new BoolReactiveProperty();
        /// <summary>
        /// Set in Awake. GameChapter.CanUnlock reads other chapters through it.
        /// </summary>
        public static GameData Instance { get; private set; }

        /// <summary>
        /// Runtime progress of one chapter. index equals the LevelData chapter index, and
        /// membership is decided from stored level IDs.
        /// </summary>
        public class GameChapter
        {
            public int index;
            public bool Unlock{ get; set; }
            public IntReactiveProperty Process{ get; set; } // 已通关数量
            public int Stars { get; set; }
            public IReadOnlyReactiveProperty<int> ProcessPercent{ get; set; } // 已通关数量比例

            /// <summary>
            /// Uses the packed ID: 205 belongs to chapter 2.
            /// </summary>
            public bool Has(int id)
            {
                return id / 100 == index;
            }

            /// <summary>
            /// True only when the chapter is still locked, the previous chapter is fully cleared
            /// (or its percent is null), and stars reach limit. For example, previous chapter at
            /// 100 and 210 stars against a limit of 200 gives true.
            /// </summary>
            public bool CanUnlock(int stars, int limit)
            {
                var last = Instance.GameChapters.get(index - 1)?.ProcessPercent.Value;
                return !Unlock && (!last.HasValue || last == 100) && stars >= limit;
            }
        }
        public IntReactiveProperty CurrChapter { get; private set; }
        public IntReactiveProperty CurrLevel { get; private set; }
        public IReadOnlyReactiveProperty<int> LevelIndex { get; private set; }
        public BoolReactiveProperty HasRestore { get; private set; }
        public BoolReactiveProperty FirstIn { get; private set; }
        public IReadOnlyReactiveProperty<GameChapter> CurrGameChapter{ get; private set; }
        public IReadOnlyReactiveProperty<Chapter> CurrChapterData{ get; private set; }
        public IReadOnlyReactiveProperty<Data.Level> CurrLevelData{ get; private set; }

        public List<GameChapter> GameChapters{ get; private set; }
        public int TotalStars{ get; private set; }
        void Awake()
        {
            Instance = this;
            // A single stored row is DBData's seeded state, so that counts as a first launch. Any
            // later add clears the flag.
            FirstIn = new BoolReactiveProperty(SingletonComponent<DBData>.Instance.Levels.Count == 1);
            SingletonComponent<DBData>.Instance.Levels.ObserveAdd().Subscribe(e => 
            {
                FirstIn.Value = false;
            });
            HasRestore = new BoolReactiveProperty(SingletonComponent<DBData>.Instance.LevelRestore.Value != null); 
            // A snapshot's LevelId of 305 starts in chapter 3. Without a snapshot, Max picks the
            // highest stored chapter. Levels is never empty here because DBData seeds a row.
            var startChapter = HasRestore.Value ? SingletonComponent<DBData>.Instance.LevelRestore.Value.LevelId / 100 : SingletonComponent<DBData>.Instance.Levels.Max(p => p.Value.Chapter);
            CurrChapter = new IntReactiveProperty(
                startChapter
            );
            // Without a snapshot, play starts at the first level of the starting chapter.
            CurrLevel = new IntReactiveProperty(
                SingletonComponent<DBData>.Instance.LevelRestore.Value != null ? 
                SingletonComponent<DBData>.Instance.LevelRestore.Value.LevelId % 100:
                0
            );

            CurrChapterData = CurrChapter.Select(v => {
                return SingletonComponent<LevelData>.Instance.Chapters.get(v);
            }).ToReactiveProperty();

            // Recomputed whenever either the chapter or the level changes. It emits only once both
            // have values.
            CurrLevelData = Observable.CombineLatest<int>(CurrChapter, CurrLevel).Select(x => {
                return SingletonComponent<LevelData>.Instance.GetLevel(x[0], x[1]);
            }).ToReactiveProperty();

            GameChapters =
            SingletonComponent<LevelData>.Instance.Chapters.Select(chapter => {
                var ret = new GameChapter{ index = chapter.index };
                // Stored rows include levels that are unlocked but not played yet (zero stars), so
                // a single row opens the chapter.
                ret.Unlock = SingletonComponent<DBData>.Instance.Levels.Any(pair => ret.Has(pair.Key));
                // Only stored levels with at least one star count as cleared.
                ret.Process = new IntReactiveProperty(
                     SingletonComponent<DBData>.Instance.Levels.Count(pair => ret.Has(pair.Key) && pair.Value.stars > 0)
                );
                ret.Stars = SingletonComponent<DBData>.Instance.Levels.Sum(e => ret.Has(e.Key) ? e.Value.stars : 0);
                // Integer percent: 7 cleared out of 12 gives 58. A chapter with no levels would
                // divide by zero here.
                ret.ProcessPercent = ret.Process.Select(v => v * 100 / chapter.levels.Count).ToReactiveProperty();
                // A new row marks the chapter unlocked. It counts as a clear only if it already
                // has stars.
                SingletonComponent<DBData>.Instance.Levels.ObserveAdd().Where(e => ret.Has(e.Key)).Subscribe(e => 
                {
                    ret.Unlock = true;
                    ret.Process.Value += e.Value.stars > 0 ? 1 : 0;
                    ret.Stars += e.Value.stars;
                });
                SingletonComponent<DBData>.Instance.Levels.ObserveReplace().Where(e => ret.Has(e.Key)).Subscribe(e => 
                {
                    // A replace counts as a new clear only when it brings the first stars, which
                    // holds because OnLevelComplete never lowers stars.
                    if (e.OldValue.stars == 0 && e.NewValue.stars > 0)
                    {
                        ret.Process.Value++;
                    }
                    // Applies only the star difference, so replaying a 2-star level for 3 stars
                    // adds 1.
                    ret.Stars += e.NewValue.stars - e.OldValue.stars;
                });

                return ret;
            }).ToList();
            // Summed once from storage and then adjusted by the same add and replace deltas the
            // chapters use.
            TotalStars = SingletonComponent<DBData>.Instance.Levels.Sum(e => e.Value.stars); 
            SingletonComponent<DBData>.Instance.Levels.ObserveAdd().Subscribe(e => 
            {
                TotalStars += e.Value.stars;
            });
            SingletonComponent<DBData>.Instance.Levels.ObserveReplace().Subscribe(e => 
            {
                TotalStars += e.NewValue.stars - e.OldValue.stars;
            });

            // One-based, because it uses GameData.GetLevelIndex.
            LevelIndex = Observable.CombineLatest<int>(CurrChapter, CurrLevel).Select(x => {
                return GetLevelIndex(x[0], x[1]);
            }).ToReactiveProperty();
        }

        /// <summary>
        /// Counts chapters before chapter, then adds level and 1. With chapters of 10 and 12
        /// levels, (1, 3) gives 14. A chapter number past the end sums every chapter.
        /// </summary>
        public static int GetLevelIndex(int chapter, int level)
        {
            List<LevelData.Chapter> previousChapters = new List<LevelData.Chapter>();
            for (int index = 0; index < SingletonComponent<LevelData>.Instance.Chapters.Count; ++index)
            {
                if (index < chapter)
                    previousChapters.Add(SingletonComponent<LevelData>.Instance.Chapters[index]);
            }
            return previousChapters.Sum(it => it.levels.Count) + level + 1;
        }

       /// <summary>
       /// Keeps the best result. Stars take the maximum, and time takes the minimum, with a stored
       /// time of 0 read as int.MaxValue so the first finish time always wins. Old 2 stars in 90s
       /// plus a new 3 stars in 120s stores 3 stars in 90s. The r flag is carried over.
       /// </summary>
       public void OnLevelComplete(int levelId, int stars, int time)
        {
            DBData.Level oldInfo = SingletonComponent<DBData>.Instance.Levels.TryGetValue(levelId, out var v) ? v : null;
            int oldStar = oldInfo != null ? oldInfo.stars : 0;
            int oldTime = oldInfo != null && oldInfo.time != 0 ? oldInfo.time : int.MaxValue;
            bool isGetRE = oldInfo != null ? oldInfo.IsGetRE : false;


            SingletonComponent<DBData>.Instance.Levels[levelId] = new DBData.Level
            {
                id = levelId,
                stars = Mathf.Max(stars, oldStar),
                time = Mathf.Min(oldTime, time),
                r = isGetRE
            };

            // The last-level test uses CurrLevel and CurrChapterData, not levelId. The next level
            // is stored empty only if it has no row yet, so an earlier result is never
            // overwritten. The insert also clears FirstIn through the add handlers.
            if(!IsLastLevel() && !SingletonComponent<DBData>.Instance.Levels.ContainsKey(levelId + 1)) // 如果不是最后1关，通过当前关开启下一关
            {
                SingletonComponent<DBData>.Instance.Levels[levelId + 1] = new DBData.Level
                {
                    id = levelId + 1,
                };
            }
        }

        /// <summary>
        /// The flag is set on the stored object and then a clone is assigned. That assignment
        /// raises Replace, so DBData saves the row. Stars are unchanged, so the counters stay the
        /// same.
        /// </summary>
        public void OnLevelREGet(int levelId)
        {
            if(SingletonComponent<DBData>.Instance.Levels.TryGetValue(levelId, out var v) && !v.IsGetRE)
            {
                v.IsGetRE = true;
                SingletonComponent<DBData>.Instance.Levels[levelId] = v.Clone();          
            }
            else
            {
                Debug.LogWarning("关卡无数据 或者 已经领取过红包了");
            }     
        }

                // 为了防止 每个关卡可以领取多次红包
        public bool CanGetRE(int levelIndex)
        {
            // Matches by the one-based flat index. If no stored level matches, the reward counts
            // as available.
            var storedLevel = SingletonComponent<DBData>.Instance.Levels.Values.FirstOrDefault(it => it.LevelIndex == levelIndex);

            return storedLevel == null || !storedLevel.IsGetRE;
        }

        public bool IsLastLevel() // 当前章节已经为最后1关
        {
            // CurrLevel is zero-based, so a 12-level chapter ends at 11.
            return CurrLevel.Value == CurrChapterData.Value.levels.Count - 1;
        }

        /// <summary>
        /// Stops at the chapter's last level and never moves on to the next chapter.
        /// </summary>
        public void NextLevel() // 切换到下一关
        {
            if(CurrLevel.Value < CurrChapterData.Value.levels.Count - 1)
            {
                CurrLevel.SetValueAndForceNotify(CurrLevel.Value + 1);
            }
        }

        /// <summary>
        /// Writes the chapter's first level (chapter 2 gives ID 200) with zero stars and time. An
        /// existing record for that level is overwritten.
        /// </summary>
        public void UnlockChapter(int chapter) // 解锁章节
        {
            var levelId = chapter * 100;
            SingletonComponent<DBData>.Instance.Levels[levelId] = new DBData.Level
            {
                id = levelId,
            };
        }
    }
}
