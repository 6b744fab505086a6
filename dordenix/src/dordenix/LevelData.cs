/*
 * Holds the chapter and level assets set in the inspector and converts between two ways of
 * addressing a level: a chapter plus a position inside it, or one flat index counted across all
 * chapters. Awake runs at order -100, before DBData and GameData. It stamps every level with its
 * chapter, its position and a chapterIndex*100+levelIndex ID, and it fills LevelConditions from
 * ConditionTimes. GameData reads the chapters through GetLevel to resolve the current level asset.
 */
using System.Collections.Generic;
using UnityEngine;
using BizzyBeeGames;
using dordenix.Mahjong.Data;
using UniRx;
using System;
using dordenix.Utils;
using Gdx;

namespace dordenix
{
    // 先于游戏启动
    [DefaultExecutionOrder(-100)]
    public class LevelData : BizzyBeeGames.SingletonComponent<LevelData>
    {
        [System.Serializable]
        public class Chapter
        {
            public string name;
            public List<Level> levels;
            public int index {get; set;}

            public int unlockStar = 200;
        }

        [SerializeField]
        List<Chapter> _Chapters;

        public List<Chapter> Chapters => _Chapters;
        [SerializeField]
        List<Level> Dailys;

        protected override void Awake() 
        {
            base.Awake();

            //关卡的编号
            Chapters.IForEach((chapter, chapterIndex) => {
                chapter.index = chapterIndex;
                chapter.levels.IForEach((level, levelIndex) => {
                    level.ChapterIndex = chapterIndex;
                    level.ChapterLevelIndex = levelIndex;
                    // The ID packs chapter and position, so chapter 2 level 5 becomes 205.
                    // DBData.Level and GameData decode it with /100 and %100, which holds only
                    // while a chapter has fewer than 100 levels.
                    level.LevelID = chapterIndex * 100 + levelIndex;
                    // With fewer than three times, only the first is used and its multiples are
                    // built: {60} gives {0, 60, 120, 180}. An empty ConditionTimes throws at index
                    // 0.
                    if (level.ConditionTimes.Length < 3)
                    {
                        var c1 = level.ConditionTimes[0];
                        level.LevelConditions = new float[]{0, c1, c1 * 2, c1 * 3};
                    }
                    else
                    {
                        // Three or more entries are used as given, so LevelConditions and
                        // ConditionTimes are the same array object.
                        level.LevelConditions = level.ConditionTimes;
                    }
                    
                });
            });
        }


        //根据章节编号获取关卡
        public Level GetLevel(int chapterId, int level)
        {
            // The null-conditional chain turns a missing chapter or level list into null, which is
            // logged and returned to the caller.
            Level result = _Chapters.get(chapterId)?.levels?.get(level);
            if (result == null)
            {
                Debug.LogError($"{chapterId}-{level} doesn't exist !");
            }
            return result;
        }

        /// <summary>
        /// Gives a zero-based flat index: it sums the level counts of the chapters before chapterId
        /// and adds level. With chapters of 10 and 12 levels, (1, 3) gives 13.
        /// GameData.GetLevelIndex gives 14 for the same input because it counts from one.
        /// </summary>
        public int GetLevelIndex(int chapterId, int level)
        {
            int levelIndex = 0;
            for(int i = 0; i < Chapters.Count; i++)
            {
                if(i==chapterId)
                {
                    break;
                }

                levelIndex += Chapters[i].levels.Count;
            }

            return levelIndex + level;
        }

        /// <summary>
        /// Does the inverse of GetLevelIndex. It subtracts each chapter's level count until the
        /// remainder fits, so index 13 over chapters of 10 and 12 lands on chapter 1, level 3. An
        /// index past the total ends on the last chapter with an out-of-range remainder, which is
        /// then logged.
        /// </summary>
        public Level GetLevel(int level) // LevelIndex
        {
            int chapterLevelIndex = level;
            Chapter chapter = Chapters[0];

            for (int i = 0; i < Chapters.Count; i++)
            {
                chapter = Chapters[i];
                if (chapterLevelIndex < chapter.levels.Count)
                {

                    break;
                }
                chapterLevelIndex -= chapter.levels.Count;
            }
            var ret = chapter.levels.get(chapterLevelIndex);
            if (ret == null)
            {
                Debug.LogError($"{chapter.index}-{chapterLevelIndex} doesn't exist !");
            }
            return ret;
        }

        public Level GetDailyLevel(int level)
        {
            return null;
        }
    }
}
