/*
 * Drives whole levels through the real game screens and checks what a player would see: winning
 * and saving, which tiles are free, pairing and mismatches, the star clock and pause, and shuffles
 * on a stuck board. Each test builds a Fixture, opens a level with Play, clicks UI objects through
 * the fixture and advances game time with Host.Run or Settle before asserting. Level 0 is a row of
 * four tiles, and the level after it stacks one layer over another. Most tests lean on that
 * layout.
 */
using System.Linq;
using AnyThinkAds;
using BizzyBeeGames;
using dordenix;
using dordenix.Mahjong;
using dordenix.Mahjong.Data;
using dordenix.Mahjong.UI;
using Spine.Unity;
using UnityEngine;
using Xunit;

namespace Mahjong.Tests.Game
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, so these tests can share the
    /// Host's singletons and static flags.
    /// </summary>
    [Collection("Host")]
    public class PlayTests
    {
        [Fact]
        public void PlayingALevelToTheEndSavesItAndTheWinPopupOpensTheNext()
        {
            using (var f = new Fixture())
            {
                f.Play(0);
                Assert.Equal("game", ScreenManager.Instance.CurrentScreen.Id);
                // Level 0 deals four tiles, so one solve gives a two-pair win.
                Assert.Equal(4, f.Tiles.Count);
                f.Solve();
                Host.Run(1);

                var win = (WinPopup)f.Popup("win");
                Assert.True(win.gameObject.activeSelf);
                Assert.Equal(3, win.stars.Count(s => s.gameObject.activeSelf));
                Assert.Equal(3, DBData.Instance.Levels[0].stars);
                // The saved time is the elapsed game time rounded up, so 41.2 s stores 42.
                Assert.Equal(Mathf.CeilToInt(f.Info.GameTime.Value), DBData.Instance.Levels[0].time);
                // Winning adds an entry for level 1, which is how the next level becomes playable.
                Assert.True(DBData.Instance.Levels.ContainsKey(1));

                Assert.True(f.Click(win.nextButton));
                f.Settle();
                Assert.False(win.gameObject.activeSelf);
                Assert.Equal(1, GameData.Instance.CurrLevel.Value);
                Assert.Equal(4, f.Tiles.Count);
            }
        }

        [Fact]
        public void ATileIsBlockedByAHigherLayerOrTilesOnBothSidesAndFreedWhenTheyGo()
        {
            using (var f = new Fixture())
            {
                f.Play(0);
                var row = f.Tiles.OrderBy(t => t.x).ToList();
                // Only the two ends of the row are free, because each middle tile has a neighbour
                // on both sides.
                Assert.Equal(new[] { true, false, false, true }, row.Select(t => t.isLight));
                Assert.True(f.Click(row[0]));
                Assert.True(f.Click(row[3]));
                Host.Run(1);
                // Taking away both ends leaves each middle tile with an open side.
                Assert.True(row[1].isLight && row[2].isLight);

                GameManager.Instance.NextLevel();
                f.Settle();
                var under = f.Tiles.Where(t => t.layer == 0).ToList();
                var over = f.Tiles.Where(t => t.layer == 1).ToList();
                // In the stacked level every tile on layer 0 is covered, so only layer 1 is free
                // until it is cleared.
                Assert.True(under.All(t => !t.isLight) && over.All(t => t.isLight));
                over.ForEach(t => f.Click(t));
                Host.Run(1);
                Assert.True(under.All(t => t.isLight));
            }
        }

        [Fact]
        public void APairIsRemovedAMismatchMovesTheSelectionAndABlockedTapShakes()
        {
            using (var f = new Fixture())
            {
                f.Play(0);
                var row = f.Tiles.OrderBy(t => t.x).ToList();
                // A tile counts as selected while the skeleton animation under it is enabled.
                bool Selected(MahjongImage t) => t.GetComponentInChildren<SkeletonGraphic>().enabled;

                f.Click(row[1]);
                // Tapping a blocked tile queues an action, the shake, and does not select it.
                Assert.NotEmpty(row[1].getActions());
                Assert.False(Selected(row[1]));

                int suit = row[0].getSuit();
                // Giving the right end a different suit turns the next two clicks into a mismatch.
                row[3].setSuit(suit + 1, null);
                f.Click(row[0]);
                f.Click(row[3]);
                Assert.False(Selected(row[0]));
                // A mismatch does not remove anything. The selection moves to the tile clicked
                // last.
                Assert.True(Selected(row[3]));
                Assert.Equal(4, f.Tiles.Count);

                row[3].setSuit(suit, null);
                // The right end is selected and now shares row[0]'s suit, so this click pairs the
                // two free ends and removes them.
                f.Click(row[0]);
                Host.Run(1);
                Assert.Equal(new[] { row[1], row[2] }, f.Tiles.OrderBy(t => t.x));
            }
        }

        [Fact]
        public void StarsFollowTheRemainingTimeAndThePauseStopsTheClock()
        {
            using (var f = new Fixture())
            {
                f.Play(0);
                // One condition time of 60 gives a 180 s clock: 3 stars down to 120 s left, 2 down to 60.
                float start = f.Info.GameTime.Value;
                // GameTime counts elapsed seconds, so this runs the clock to 50 s (130 s left, 3
                // stars). The next 20 s bring it to 70 s (110 s left, 2 stars), and 60 s more
                // reach 130 s (50 s left, 1 star).
                Host.Run(50 - start, 1);
                Assert.Equal(3, f.Info.StarNum.Value);
                Host.Run(20, 1);
                Assert.Equal(2, f.Info.StarNum.Value);
                // Process is the fraction of the 180 s still left.
                Assert.Equal((180 - f.Info.GameTime.Value) / 180, f.Info.Process.Value, 3);
                Host.Run(60, 1);
                Assert.Equal(1, f.Info.StarNum.Value);

                f.Click(f.Items.pauseButton);
                float paused = f.Info.GameTime.Value;
                Host.Run(5, 1);
                Assert.Equal(paused, f.Info.GameTime.Value);
                Assert.True(f.Popup("setting").gameObject.activeSelf);
            }
        }

        /// <summary>Removes the two free end tiles after giving the middle two different suits.</summary>
        static MahjongImage[] Stick(Fixture f)
        {
            var row = f.Tiles.OrderBy(t => t.x).ToArray();
            // The + 1 with modulo 38 always yields a suit other than row[1]'s and wraps at the
            // top, so 37 becomes 0.
            row[2].setSuit((row[1].getSuit() + 1) % 38, null);
            f.Click(row[0]);
            f.Click(row[3]);
            // The short run is enough for the pair to go and for the game to find no free pair on
            // the board.
            Host.Run(0.1f);
            return new[] { row[1], row[2] };
        }

        [Fact]
        public void AStuckBoardSpendsAStoredShuffleElseOffersTheItemAdElseFails()
        {
            using (var f = new Fixture())
            {
                f.Play(0);
                // With one stored shuffle, the stuck board spends it at once with no popup.
                DBData.Instance.Shuffle.Value = 1;
                var left = Stick(f);
                var suits = left.Select(t => t.getSuit()).ToList();
                Assert.Equal(0, DBData.Instance.Shuffle.Value);
                f.Settle();
                // The shuffle deals from the suits that were there and leaves a free pair.
                Assert.All(left, t => Assert.Contains(t.getSuit(), suits));
                // The redeal keeps the two suits present before it and gives both tiles one suit
                // with both free, so the board can be cleared.
                Assert.True(left[0].getSuit() == left[1].getSuit() && left.All(t => t.isLight));
                Assert.False(f.Popup("ItemAds").gameObject.activeSelf);

                GameManager.Instance.PlayReset();
                f.Settle();
                Stick(f);
                var ads = (ItemAdsPopup)f.Popup("ItemAds");
                Assert.True(ads.gameObject.activeSelf);
                f.Click(ads.ConfirmBtn);
                Assert.False(ads.gameObject.activeSelf);
                // Confirming the item ad closes the popup and leaves two stored shuffles, and the
                // board goes on without a fail.
                Assert.Equal(2, DBData.Instance.Shuffle.Value);
                f.Settle();
                Assert.False(f.Popup("fail").gameObject.activeSelf);

                DBData.Instance.Shuffle.Value = 0;
                GameManager.Instance.PlayReset();
                f.Settle();
                Stick(f);
                // The flag is static and shared with other tests, so the finally block always
                // restores it.
                ToponAds.VideoRewards = false;
                try
                {
                    f.Click(ads.ConfirmBtn);
                    // When no video reward is given, confirming leaves the popup open. Closing it
                    // then fails the level without granting shuffles.
                    Assert.True(ads.gameObject.activeSelf);
                    f.Click(ads.CloseBtn);
                    Assert.True(f.Popup("fail").gameObject.activeSelf);
                    Assert.Equal(0, DBData.Instance.Shuffle.Value);
                }
                finally
                {
                    ToponAds.VideoRewards = true;
                }
            }
        }

        [Fact]
        public void TheShuffleButtonRedealsTheSameSuitsAndLeavesAFreePair()
        {
            using (var f = new Fixture())
            {
                f.Play(0);
                var before = f.Tiles.Select(t => t.getSuit()).OrderBy(s => s).ToList();
                f.Click(f.Items.shuffleButton);
                f.Settle();
                // The shuffle only moves suits between tiles. The sorted list of suits is
                // unchanged.
                Assert.Equal(before, f.Tiles.Select(t => t.getSuit()).OrderBy(s => s));
                var free = f.Tiles.Where(t => t.isLight).ToList();
                // At least one suit appears twice among the free tiles.
                Assert.Contains(free, t => free.Count(o => o.getSuit() == t.getSuit()) > 1);

                // A shuffle with one free tile moves it two columns beside the tile it frees, on the
                // board's grid.
                var layers = new[] { new[] { 0, 2 }, new[] { 1 }, new[] { 1 } };
                // The new layout puts tiles at x 0 and 2 on layer 0 and one tile at x 1 on each of
                // the next two layers, so only the top tile is free. NextLevel then loads this
                // layout.
                LevelData.Instance.GetLevel(0, 1).Data = layers.Select(l => new Level.Layer { Tiles = l.Select(x => new Vector2Int(x, 0)).ToList() }).ToList();
                GameManager.Instance.NextLevel();
                f.Settle();
                f.Click(f.Items.shuffleButton);
                f.Settle();
                var moved = f.Tiles.Single(t => t.layer == 1 && t.x == 3);
                var beside = f.Tiles.Single(t => t.layer == 1 && t.x == 1);
                // The moved tile lands at x 3 on layer 1, two grid columns from the tile at x 1.
                // On screen that is one tile width less 11 across, on the same row.
                Assert.Equal(beside.getWidth() - 11, moved.getX() - beside.getX(), 3);
                Assert.Equal(beside.getY(), moved.getY(), 3);
            }
        }
    }
}
