/*
 * Checks what the save data keeps across a reload and how progress opens further content. The
 * tests cover best stars and time per level, the stored saved game, chapter unlocking by stars,
 * the in-game envelope tables and the pass envelope the win popup offers. Most tests call
 * GameData, DBData and the envelope singletons directly rather than going through clicks. Two of
 * them rebuild a Fixture from the first one's Data to check what survived.
 */
using System.Collections.Generic;
using System.Linq;
using BizzyBeeGames;
using brabevo;
using dordenix;
using dordenix.Mahjong;
using dordenix.Mahjong.Data;
using dordenix.Mahjong.UI;
using UnityEngine;
using Xunit;

namespace Mahjong.Tests.Game
{
    [Collection("Host")]
    public class ProgressTests
    {
        [Fact]
        public void ALevelKeepsItsBestStarsAndTimeAndOpensTheNext()
        {
            string data;
            using (var f = new Fixture())
            {
                data = f.Data;
                // Stars and time are kept as separate bests. Stars 2 then 1 keep 2, times 90 then
                // 120 keep 90, and a later 3 stars at 100 s gives (3, 90).
                GameData.Instance.OnLevelComplete(0, 2, 90);
                GameData.Instance.OnLevelComplete(0, 1, 120);
                Assert.Equal((2, 90), (DBData.Instance.Levels[0].stars, DBData.Instance.Levels[0].time));
                GameData.Instance.OnLevelComplete(0, 3, 100);
                Assert.Equal((3, 90), (DBData.Instance.Levels[0].stars, DBData.Instance.Levels[0].time));
                // Completing level 0 adds level 1 with no stars yet.
                Assert.Equal(0, DBData.Instance.Levels[1].stars);
                Assert.Equal(3, GameData.Instance.TotalStars);
                // A newer saved game replaces the one stored before it.
                DBData.Instance.LevelRestore.Value = Restore(0);
                // Only the second Restore is expected after the reload.
                DBData.Instance.LevelRestore.Value = Restore(1);
            }
            // This second fixture starts from the Data value taken from the first fixture and must
            // see its saved levels and saved game.
            using (var f = new Fixture(data))
            {
                Assert.Equal((3, 90), (DBData.Instance.Levels[0].stars, DBData.Instance.Levels[0].time));
                var restore = DBData.Instance.LevelRestore.Value;
                Assert.Equal(1, restore.LevelId);
                Assert.Equal(new[] { (2, 4, 7) }, restore.tiles.Select(t => (t.x, t.y, t.suit)));
            }
        }

        /// <summary>
        /// Builds a saved game holding one tile at (2, 4) with suit 7, 30 s of time and no
        /// removals, tagged with the given level.
        /// </summary>
        static DBData.Restore Restore(int level)
        {
            var tile = new DBData.RestoreTile { x = 2, y = 4, suit = 7 };
            return new DBData.Restore { LevelId = level, tiles = new List<DBData.RestoreTile> { tile }, time = 30, removes = new List<int>() };
        }

        [Fact]
        public void AChapterUnlocksOnceThePreviousIsClearedWithEnoughStars()
        {
            using (var f = new Fixture())
            {
                var chapters = GameData.Instance.GameChapters;
                Assert.True(chapters[0].Unlock);
                Assert.False(chapters[1].Unlock);
                GameData.Instance.OnLevelComplete(0, 3, 10);
                // Chapter 0 holds five levels, so clearing one of them shows 20 percent.
                Assert.Equal(20, chapters[0].ProcessPercent.Value);
                // Three stars meet a requirement of 3, yet chapter 1 still cannot unlock while
                // chapter 0 is unfinished.
                Assert.False(chapters[1].CanUnlock(GameData.Instance.TotalStars, 3));

                // Levels 1 to 4 are completed at one star each, bringing the total to 3 + 4 = 7.
                for (int level = 1; level < 5; level++)
                {
                    GameData.Instance.CurrLevel.Value = level;
                    GameData.Instance.OnLevelComplete(level, 1, 10);
                }
                Assert.Equal(100, chapters[0].ProcessPercent.Value);
                Assert.False(chapters[1].Unlock);
                Assert.False(chapters[1].CanUnlock(GameData.Instance.TotalStars, 8));
                // With chapter 0 cleared, a requirement of 7 is met and 8 is not.
                Assert.True(chapters[1].CanUnlock(GameData.Instance.TotalStars, 7));
                GameData.Instance.UnlockChapter(1);
                Assert.True(chapters[1].Unlock);
                // Once unlocked, the chapter no longer reports that it can unlock.
                Assert.False(chapters[1].CanUnlock(GameData.Instance.TotalStars, 7));
            }
        }

        [Fact]
        public void InGameEnvelopesFollowTheTableOfTheCurrentState()
        {
            using (var f = new Fixture())
            {
                var level = RedEnvelopeLevel.Instance;
                level.Init(new[] { 0, 0, 100 }, new[] { 100 });
                // Successive calls follow the first table in order: entries 0, 0, 100 give false,
                // false, true, and the fourth call gives false.
                Assert.Equal(new[] { false, false, true, false }, Enumerable.Range(0, 4).Select(i => level.GetRE()));
                level.CurrState.Value = RedEnvelopeLevel.StateClose;
                // In the closed state GetRE reads the second table, whose single entry of 100
                // gives true.
                Assert.True(level.GetRE());
                level.Init(new[] { 0 }, new[] { 0 });
                Assert.False(level.GetRE());
            }
        }

        [Fact]
        public void TheWinPopupOffersAPassEnvelopeOncePerLevelAndLeadsBackToTheChapters()
        {
            using (var f = new Fixture())
            {
                bool? login = null;
                RedEnevlopeCtrl.Instance.RELogin(ok => login = ok);
                // RunUntil advances the host until the callback has reported, and it returns false
                // if that never happens.
                Assert.True(Host.RunUntil(() => login != null));
                Assert.True(login.Value);
                RedEnvelopeLevel.Instance.Init(new[] { 0 }, new[] { 0 });
                int daily = DailyCtrl.GetTodayRE();

                // Level 5 of the game (chapter 0's last) is a pass-envelope level.
                Assert.Equal(0, 5 % WinPopup.REProcessInterval);
                f.Play(4);
                f.Solve();
                // The claim can arrive as either of two popups, so the helper returns whichever
                // one is active.
                Popup Claim() => new[] { "ClaimNewplayer", "ClaimInGame" }.Select(f.Popup).FirstOrDefault(p => p.gameObject.activeSelf);
                Assert.True(Host.RunUntil(() => Claim() != null, 2));
                var claim = Claim().GetComponent<RedEnvelopeClaim>();
                Assert.True(f.Click(claim.btnOpen));
                Assert.True(Host.RunUntil(() => !claim.gameObject.activeSelf, 2));
                Assert.True(DBData.Instance.Levels[4].IsGetRE);
                // Claiming marks the level and adds one to today's envelope count.
                Assert.Equal(daily + 1, DailyCtrl.GetTodayRE());

                var win = (WinPopup)f.Popup("win");
                Assert.True(f.Click(win.nextButton));
                Host.Run(0.5f);
                // After the last level of a chapter, the next button leads to the chapter list
                // rather than another level.
                Assert.Equal("chapters", ScreenManager.Instance.CurrentScreen.Id);

                int claims = f.Log.Count(l => l.Contains("-> claimMultipleRedEnvelope"));
                GameManager.Instance.PlayLevel(4);
                f.Settle();
                f.Solve();
                Host.Run(2);
                Assert.True(win.gameObject.activeSelf);
                Assert.Null(Claim());
                // Replaying the level opens the win popup with no claim, and no further claim
                // request appears in the log.
                Assert.Equal(claims, f.Log.Count(l => l.Contains("-> claimMultipleRedEnvelope")));
            }
        }
    }
}
