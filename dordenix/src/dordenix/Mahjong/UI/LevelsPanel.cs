/*
 * Each time the levels screen plays its show transition, it refreshes the total stars text and
 * rebuilds the level pages for the current chapter.
 */
using TMPro;
using dordenix.Mahjong.Data;
using UnityEngine;

namespace dordenix.Mahjong.UI
{
public class LevelsPanel : BaseScreen
{
    [Header("Levels")]
    public LevelScrollView scrollView;
    public TextMeshProUGUI Stars;

    protected override void Awake()
    {
        base.Awake();
        OnShowTransition.AddListener(() =>
        {
            Stars.text = GameData.Instance.TotalStars.ToString();
            scrollView.Show();
        });
    }
}
}
