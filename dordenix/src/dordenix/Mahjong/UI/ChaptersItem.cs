/*
 * Shows one chapter row in the chapter list and decides what a tap on it does. ChaptersPanel calls
 * Refresh with the chapter's static definition and the player's progress for it. Refresh sets the
 * lock, progress and star widgets and caches the chapter index, plus the message for a locked tap.
 * The click listener added in Awake reads that cached index back on every tap. PlayUnlock switches
 * the row to a freshly unlocked look and plays the unlock animation. Refresh reads icons from
 * Root, so the row must sit under a ChaptersPanel and Awake must run first.
 */
namespace dordenix.Mahjong.UI
{
    using Gdx;
    using Mahjong.Data;
    using System.Linq;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;
    using Utils;
    /// <summary>
    /// chapters 关卡信息
    /// </summary>
    public class ChaptersItem : MonoBehaviour
    {
        public Image RangeIcon;
        public TextMeshProUGUI Name;
        public Text Progress;
        public Text UnlockInfo;
        public Button button;
        public GameObject lockMask;
        public GameObject unlockRight;
        public TextMeshProUGUI Stars;
        public GameObject starsRight;
        public GameObject cupRight;
        public Animation animation;

        /// <summary>
        /// Set only by Refresh; the click handler uses it to look the chapter up again in GameData.
        /// </summary>
        private int chapterIndex;
        /// <summary>
        /// Assigned only in the locked branch of Refresh and shown only when a locked row is
        /// tapped.
        /// </summary>
        private string unlock_condition;
        ChaptersPanel Root;
        private void Awake()
        {
            Root = GetComponentInParent<ChaptersPanel>();
            button.onClick.AddListener(delegate
            {
                // The chapter is looked up again on each tap, so unlocks since the last Refresh
                // are seen; a null chapter makes both comparisons false and the tap does nothing.
                if (GameData.Instance.GameChapters.get(chapterIndex)?.Unlock == false)
                {
                    TipsManager.Instance.Show(unlock_condition);
                }
                else if (GameData.Instance.GameChapters.get(chapterIndex)?.Unlock == true)
                {
                    GameData.GameChapter gameChapter = GameData.Instance.GameChapters.get(chapterIndex);
                    // Takes the highest Lvl among the DB levels the chapter Has; Max needs at
                    // least one match.
                    int lvlNum = DBData.Instance.Levels
                        .Where(lvl => gameChapter.Has(lvl.Key))
                        .Max(lvl => lvl.Value.Lvl);
                    GameData.Instance.CurrChapter.Value = chapterIndex;
                    GameData.Instance.CurrLevel.Value = lvlNum;
                    // A chapter at 100% opens its level list; otherwise the tap jumps straight
                    // into level lvlNum.
                    if (gameChapter.ProcessPercent.Value == 100)
                    {
                        GameManager.Instance.ShowLevels(chapterIndex);
                    }
                    else
                    {
                        GameManager.Instance.PlayLevel(lvlNum);
                    }
                }
            });
        }
        public void Refresh(LevelData.Chapter chapter, GameData.GameChapter gameChapter)
        {
            int index = gameChapter.index;
            // Icons repeat by modulo: with 4 sprites, chapter index 5 gets sprite 1.
            RangeIcon.sprite = Root.ChapterIcons[index % Root.ChapterIcons.Length];
            chapterIndex = index;
            Name.text = chapter.name;
            bool isunlock = gameChapter.Unlock;
            this.Progress.gameObject.SetActive(isunlock);
            unlockRight.gameObject.SetActive(isunlock);
            UnlockInfo.transform.parent.gameObject.SetActive(!isunlock);
            lockMask.SetActive(!isunlock);
            if (isunlock)
            {
                this.Progress.text = string.Format("已完成{0}%", gameChapter.ProcessPercent.Value);
                // Each level is worth three stars, so a 10-level chapter shows the cup only at
                // exactly 30 stars.
                var allStars = gameChapter.Stars == chapter.levels.Count * 3;
                cupRight.SetActive(allStars);
                starsRight.SetActive(!allStars);
                if (!allStars)
                    Stars.text = $"{gameChapter.Stars}/{chapter.levels.Count * 3}";
                return;
            }
            UnlockInfo.text = string.Format("{0}以上解锁", chapter.unlockStar);
            // If there is no previous chapter (null), the star-shortfall message is used instead.
            GameData.GameChapter lastChapter = GameData.Instance.GameChapters.get(index - 1);
            if (lastChapter != null && lastChapter.ProcessPercent.Value < 100)
            {
                unlock_condition = "请先通关上一个章节才能解锁!";
            }
            else
            {
                // Example: unlockStar 50 and TotalStars 42 give a shortfall of 8.
                unlock_condition = string.Format(
                    "还差{0}个星星才能解锁!",
                    chapter.unlockStar - GameData.Instance.TotalStars);
            }
        }
        /// <summary>
        /// Sets the look of an unlocked chapter with no progress: 0%, zero stars out of levels × 3,
        /// star counter shown and cup hidden, before the animation plays.
        /// </summary>
        public void PlayUnlock(LevelData.Chapter chapter)
        {
            Progress.text = "已完成0%";
            unlockRight.SetActive(true);
            starsRight.SetActive(true);
            cupRight.SetActive(false);
            button.enabled = true;
            Stars.text = $"0/{chapter.levels.Count * 3}";
            animation.Play("chapter_unlock");
            Progress.gameObject.SetActive(true);
            UnlockInfo.transform.parent.gameObject.SetActive(false);
        }
    }
}
