/*
 * Builds the chapter list and keeps it in step with the player's progress. Start uses the first
 * list entry as the template, clones one more row per chapter into the same parent, and refreshes
 * each row. It then adds a show-transition handler that refreshes every row and scrolls to the
 * current chapter, and invokes it once right away. When the show transition ends, each chapter
 * that CanUnlock with the current star total is unlocked, made current and animated. The list then
 * scrolls to the last one. Rows are appended in chapter order, so an ItemPrefabList index equals a
 * chapter index.
 */
namespace dordenix.Mahjong.UI
{
    using BizzyBeeGames;
    using Gdx;
    using Mahjong.Data;
    using System.Collections.Generic;
    using System.Linq;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;
    using Utils;
    /// <summary>
    /// chapters页面
    /// </summary>
    public class ChaptersPanel : BaseScreen
    {
        [Header("Chapters")]
        public Sprite[] ChapterIcons;
        public ScrollRect ChapterScroll;
        public List<ChaptersItem> ItemPrefabList;
        public TextMeshProUGUI Stars;
        public float verticalNormalizedPosition;
        private void Update()
        {
            // Copies the live scroll position into the public field every frame.
            verticalNormalizedPosition = ChapterScroll.verticalNormalizedPosition;
        }
        protected override void Start()
        {
            base.Start();
            Stars.text = GameData.Instance.TotalStars.ToString();
            // The template row is also the row for chapter 0; it is never cloned for itself.
            ChaptersItem ItemPrefab = ItemPrefabList[0];
            SingletonComponent<LevelData>.Instance.Chapters.IForEach(delegate (LevelData.Chapter chapter, int index)
            {
                ChaptersItem item;
                if (index == 0)
                {
                    item = ItemPrefab;
                }
                else
                {
                    // Clones go under the template's parent; the name is reset because Instantiate
                    // adds "(Clone)".
                    item = Object.Instantiate(ItemPrefab, ItemPrefab.transform.parent);
                    item.name = ItemPrefab.name;
                    ItemPrefabList.Add(item);
                }
                GameData.GameChapter gameChapter = GameData.Instance.GameChapters.get(index);
                item.Refresh(chapter, gameChapter);
            });

            OnShowTransition.AddListener(delegate
            {
                Stars.text = GameData.Instance.TotalStars.ToString();
                SingletonComponent<LevelData>.Instance.Chapters.IForEach(delegate (LevelData.Chapter chapter, int index)
                {
                    ChaptersItem item = ItemPrefabList.get(index);
                    GameData.GameChapter gameChapter = GameData.Instance.GameChapters.get(index);
                    // A chapter without a row is skipped rather than refreshed.
                    if (item == null)
                    {
                        return;
                    }
                    item.Refresh(chapter, gameChapter);
                });
                // When any chapter is about to unlock, scrolling is left to the transition-end
                // handler, which scrolls to the unlocked chapter.
                if (GameData.Instance.GameChapters.Any(chp => chp.CanUnlock(GameData.Instance.TotalStars, SingletonComponent<LevelData>.Instance.Chapters.get(chp.index).unlockStar)))
                {
                    return;
                }
                int i = GameData.Instance.CurrChapter.Value;
                // Position 1 is the top, i.e. chapter 0; with 5 rows, chapter 2 gives 1 - 2/4 =
                // 0.5.
                ChapterScroll.verticalNormalizedPosition = 1 - i / (ItemPrefabList.Count - 1f);
            });
            // Invoked once so the first opening gets the same refresh and scroll as later
            // showings.
            OnShowTransition.Invoke();
            OnShowTransitionEnd.AddListener(delegate
            {
                // ToList fixes the set of chapters before any of them is unlocked in the loop.
                List<GameData.GameChapter> can_unlock = GameData.Instance.GameChapters.Where(chp => chp.CanUnlock(GameData.Instance.TotalStars, SingletonComponent<LevelData>.Instance.Chapters.get(chp.index).unlockStar)).ToList();
                can_unlock.ForEach(delegate (GameData.GameChapter chp)
                {
                    Debug.Log(chp.index);
                    GameData.Instance.UnlockChapter(chp.index);
                    // Overwritten on each pass, so when several chapters unlock, the last one
                    // becomes current.
                    GameData.Instance.CurrChapter.Value = chp.index;
                    GameData.Instance.CurrLevel.Value = 0;
                    ItemPrefabList.get(chp.index).PlayUnlock(SingletonComponent<LevelData>.Instance.Chapters.get(chp.index));
                });
                if (can_unlock.Count > 0)
                {
                    GameData.GameChapter chp = can_unlock.Last();
                    // Same index-to-position mapping as the show handler, aimed at the last
                    // chapter unlocked.
                    ChapterScroll.verticalNormalizedPosition = 1 - chp.index / (ItemPrefabList.Count - 1f);
                }
            });
        }
    }
}
