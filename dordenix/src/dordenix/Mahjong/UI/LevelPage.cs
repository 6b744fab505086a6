/*
 * Fills one page of level buttons from the current chapter. SetData slices the chapter's levels by
 * page number and LevelScrollView.PER_PAGE_NUM. It pairs each level with its DB record and hides
 * slots past the end of the slice.
 */
namespace dordenix.Mahjong.UI
{
    using Mahjong.Data;
    using System.Linq;
    using UnityEngine;
    using Utils;
    /// <summary>
    /// levelPage 关卡页面
    /// </summary>
    public class LevelPage : MonoBehaviour
    {
        public LevelItem[] items;

        int page;
        public void SetData(int page)
        {
            // Page p covers level indices p × N up to (p + 1) × N − 1; with N = 20, page 1 gives
            // indices 20–39.
            var datalevels = GameData.Instance.CurrChapterData.Value.levels
                .Where((level, index) => index >= page * LevelScrollView.PER_PAGE_NUM && index < (page + 1) * LevelScrollView.PER_PAGE_NUM).ToList();
            gameObject.SetActive(true);
            this.page = page;
            for (int i = 0; i < items.Length; i++)
            {
                LevelItem item = items[i];
                if (i < datalevels.Count)
                {
                    Level level = datalevels[i];
                    Mahjong.Data.DBData.Level levelData;
                    // If the ID is missing, levelData stays null and is passed on as is.
                    DBData.Instance.Levels.TryGetValue(level.LevelID, out levelData);
                    item.SetDat(level, levelData);
                }
                else
                {
                    // Only the last page of a chapter can be part-filled; the leftover slots are
                    // hidden.
                    item.Hide();
                }
            }
        }
    }
}
