/*
 * Lays out a level's mahjong tiles on a grid, tracks which tiles block which, and runs matching,
 * shuffling, hints and auto-play on that board. initLevel builds the tiles and their blocking
 * links, and clicks on light tiles go through MakeClick into removeMahjong, which unlinks the
 * pair, animates it into removedPairGroup and calls judgeRationality to pick the next hint or end
 * the game. A shuffle is shiftOut, then the shuffle coroutine re-deals suits, then shiftIn.
 * mahjongArray, lightMahjongArray, the selection fields and the hint fields are shared by all of
 * these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Gdx;
using Gdx.Actions;
using GdxUnity;
using dordenix.Mahjong.Data;
using static dordenix.Mahjong.Data.Level;
using dordenix.Utils;
using UnityEngine;

namespace dordenix.Mahjong.UI
{
	public class MahjongGroup : Group
	{
		/// <summary>
		/// Grid units are half a tile: a tile spans two x and two y units, so neighbours overlap by
		/// GAP_X or GAP_Y pixels, and OFFSET_X and OFFSET_Y push lower layers right and down.
		/// </summary>
		private const int GAP_X = 11;
		private const int GAP_Y = 15;
		private const int OFFSET_X = 5;
		private const int OFFSET_Y = 7;
		public const int HEIGHT_MAX = 11;
		public const int LAYER_MAX = 10;
		public const int WIDTH_MAX = 12;

		[SerializeField] private MahjongImage mahjongPrefab = null;
		[SerializeField] private ImageActor mahjongRange = null;

		[SerializeField][Header("Groups")] private RemovedPairGroup removedPairGroup = null;
		[SerializeField] private GuideGroup guideGroup = null;
		[SerializeField] private ShowSpineActor pengEffect = null;

		[SerializeField] private Sprite[] mahjong_suit = null;
		public Transform EffectLayer = null;
		/// <summary>
		/// Sorts by ascending layer, so after a sort the last element (peek) is a highest-layer
		/// tile; List.Sort gives ties no fixed order.
		/// </summary>
		private Comparison<MahjongImage> lightComparator = (a, b) => a.layer != b.layer ? a.layer - b.layer : 0;
		private List<MahjongImage> mahjongArray; //总剩余麻将
		private List<MahjongImage> lightMahjongArray; //亮着的剩余麻将
        private List<MahjongImage> removeArray; //待销毁麻将
        private List<MahjongImage> waitToAddArray;//待添加组件麻将
		/// <summary>
		/// Pool of suit indices that the deal draws from; selectSuitNum refills it when it is
		/// empty.
		/// </summary>
		private List<int> suitNumArray;

		/// <summary>
		/// firstMahjong is the selected tile waiting for a partner; secondMahjong is set only while
		/// a second click is being handled.
		/// </summary>
		private MahjongImage firstMahjong;
		private MahjongImage secondMahjong;

		/// <summary>
		/// The pair chosen by judgeRationality, used both for hints and as AutoPlay's next move.
		/// </summary>
		private MahjongImage hintImage1;
		private MahjongImage hintImage2;
        
		/// <summary>
		/// removeMahjong sets the flag and resets the timer, so update rescales once a full second
		/// has passed since the latest removal.
		/// </summary>
		private bool canUpdateScale;
		private float update_scale_time;
		/// <summary>
		/// Scaled x of the board centre from the last rescale; the shift and shuffle steps send
		/// tiles left or right of it.
		/// </summary>
		private float center_x;

		[Header("Debug")] public bool debugShuffleNext;

		protected override void Awake()
		{
			base.Awake();
            firstMahjong = null;
            secondMahjong = null;
			mahjongArray = new List<MahjongImage>();
			suitNumArray = new List<int>();
            removeArray = new List<MahjongImage>();
            waitToAddArray = new List<MahjongImage>();
		}

		/// <summary>
		/// Must be called from outside each frame; a removal inside the second restarts the wait,
		/// so a quick run of removals yields one rescale.
		/// </summary>
		public void update(float deltaTime)
		{
			update_scale_time += deltaTime;
			if (update_scale_time >= 1f && canUpdateScale == true)
			{
				canUpdateScale = false;
				updateGroupScale(true);
			}
		}

		/// <summary>
		/// Empties every tile list, removes the actors, clears the removed-pair tray and destroys
		/// spawned effects; lightMahjongArray is rebuilt later by initLevel.
		/// </summary>
		public void ClearAll()
		{
			firstMahjong = null;
			secondMahjong = null;
			mahjongArray.Clear();
			suitNumArray.Clear();
			removeArray.Clear();
			waitToAddArray.Clear();
			clear();
			removedPairGroup.clear();
			foreach (Transform tra in EffectLayer)
			{
				Destroy(tra.gameObject);
			}
		}

		[ContextMenu("Test Position")]
		public void TestPos()
		{
			print(mahjongRange.transform.localPosition);
		}

		[ContextMenu("Update Group Scale")]
		public void TestUpdateGroupScale()
		{
			updateGroupScale(false);
		}

		/// <summary>
		/// Fits the bounding box of the remaining tiles into 432 by 600 without scaling above 1: a
		/// 540 by 500 box gives min(1, 0.8, 1.2) = 0.8. The move then places the box centre on the
		/// group's origin.
		/// </summary>
		public void updateGroupScale(bool isGameStart)
		{
			Rect rect = new Rect();
			foreach (MahjongImage image in mahjongArray)
			{
				rect = rect.Encapsulate(image.getRect());
			}

			float newScale = Mathf.Min(Mathf.Min(1f, 432f / rect.width), 600f / rect.height);
            float duration = isGameStart ? 1.5f : 0;

			float newPosX = getX() + ((rect.x + rect.width / 2 - getX())) * newScale;
			float newPosY = getY() + (rect.y + rect.height / 2 - getY()) * newScale;

			// Animates only when the position measure differs by 100 or more or the scale by 0.05
			// or more, and not while a group action is still running.
			bool startMove = Mathf.Abs(240 - newPosX - getX()) + Mathf.Abs(420 - newPosY - getY()) >= 100 || Mathf.Abs(newScale - getScaleX()) >= 0.05f;
            
			if (startMove && getActions().Count == 0)
			{
				float _posx = (rect.xMin + rect.width / 2) * newScale;
				float _posy = (rect.yMin + rect.height / 2) * newScale;
				addAction(Actions.parallel(
					Actions.scaleTo(newScale, newScale, duration, Interpolation.pow2),
					Actions.moveTo(-_posx, -_posy, duration, Interpolation.pow2)
				));
                
				// Kept so the shift animations can split tiles around the current centre.
				center_x = _posx;
			}
		}

		/// <summary>
		/// Undoes shiftOut: each tile moves 600 back toward the centre, lower layers first because
		/// the delay grows with layer, and one shuffle sound plays per layer.
		/// </summary>
		private void shiftIn()
		{
			MahjongImage top = mahjongArray.peek();
			for (int layer = 0; layer < top.layer + 1; layer++)
			{
				top.addAction(Actions.sequence(
					Actions.delay(layer * 0.2f + 0.2f),
					Actions.run(() => AudioManager.instance.playSound("shuffle"))
				));
			}

			for (int i = 0; i < mahjongArray.Count; i++)
			{
				MahjongImage mahjong = mahjongArray[i];
				if (mahjong.getX() + mahjong.getWidth() / 2 < center_x)
				{
					mahjong.addAction(Actions.sequence(
						Actions.delay(mahjong.layer * 0.2f),
						Actions.moveBy(600, 0, 0.3f)
					));
				}
				else
				{
					mahjong.addAction(Actions.sequence(
						Actions.delay(mahjong.layer * 0.2f),
						Actions.moveBy(-600, 0, 0.3f)
					));
				}
			}

			// Actions.after waits for top's other actions, which end last, before marking the
			// board restorable and turning touch back on after shiftOut disabled it.
			top.addAction(Actions.after(Actions.run(() =>
            {
                Data.GameData.Instance.isRestore.Value=true;
                setTouchable(Touchable.enabled);
            })));
            

		}

		/// <summary>
		/// Slides each tile 600 outward from center_x, highest layer first, then deals and calls
		/// shiftIn once top's actions end. With isGameStart true the current suits are recorded and
		/// re-dealt; with false nothing is recorded, so after initLevel's ClearAll selectSuitNum
		/// fills the pool with fresh indices.
		/// </summary>
		public void shiftOut(bool isGameStart)
		{
			setTouchable(Touchable.disabled);

            // Keeps a pending rescale from starting during the shuffle.
            canUpdateScale = false;

            float moveTime = 0.3f;
            float delayTime = 0.2f;
			MahjongImage top = mahjongArray.peek();
			if (isGameStart)
			{
				recordSuit();
				
				for (int layer = 0; layer < top.layer + 1; layer++)
				{
					top.addAction(Actions.sequence(
						Actions.delay(layer * 0.2f + 0.2f),
						Actions.run(()=>AudioManager.instance.playSound("shuffle"))
					));
				}                
			}
			else
			{
				delayTime = 0;
				moveTime = 0;

                AudioManager.instance.playSound("begin");
			}
			foreach (MahjongImage mahjong in mahjongArray)
			{
				if (mahjong.getX() + mahjong.getWidth() / 2 < center_x)
				{
					mahjong.addAction(Actions.sequence(
						Actions.delay((top.layer - mahjong.layer) * delayTime),
						Actions.moveBy(-600, 0, moveTime)
					));
				}
				else
				{
					mahjong.addAction(Actions.sequence(
						Actions.delay((top.layer - mahjong.layer) * delayTime),
						Actions.moveBy(600, 0, moveTime)
					));
				}

				// With zero times, stepping the actions here applies the delay and the move right
				// away instead of waiting for later frames.
				if (delayTime == 0)
				{
                    mahjong.act(Time.deltaTime);
                    mahjong.act(Time.deltaTime);
				}
			}

			// shuffle(false) never yields, so the whole deal finishes inside StartCoroutine before
			// shiftIn queues the returns.
			top.addAction(Actions.after(Actions.run(() =>
			{
				StartCoroutine(shuffle(false));
				shiftIn();
            })));
		}

		/// <summary>
		/// Re-deals suits by playing the board backwards: it takes the highest light tiles as a
		/// pair, frees the tiles they block and gives both tiles one suit from the pool, so each
		/// pair is open together in that removal order. In debug mode it waits for debugShuffleNext
		/// between pairs and fades each dealt pair.
		/// </summary>
		private System.Collections.IEnumerator shuffle(bool debug)
		{
			if (hintImage1 != null)
			{
				hintImage1.cancel_hint();
				hintImage1 = null;
			}

			if (hintImage2 != null)
			{
				hintImage2.cancel_hint();
				hintImage2 = null;
			}

			if (firstMahjong != null)
			{
				firstMahjong.deselect();
				firstMahjong = null;
			}

			//增加亮着的麻将
			lightMahjongArray.Clear();
            lightMahjongArray.AddRange(mahjongArray.FindAll(mahjong => mahjong.isLight));

			// With only one light tile there is no partner yet, so that tile is moved beside
			// another one and the layout itself changes.
			bool oneLight = lightMahjongArray.Count == 1;
            //备份麻将相关数据
            mahjongArray.ForEach(mahjong => mahjong.saveArray());

			while (lightMahjongArray.Count != 0)
			{
				if (debug)
				{
					yield return new WaitUntil(() => debugShuffleNext);
					debugShuffleNext = false;
				}

				lightMahjongArray.Sort(lightComparator);
				MahjongImage m1, m2;

				// One light tile: m2 is found after m1 frees what it blocks. Two: both are used.
				// More: the candidates are the top tile plus each tile on the second-highest
				// layer; if the top two share a layer both picks are random, otherwise the top
				// tile is kept and its partner is random.
				if (lightMahjongArray.Count <= 1)
				{
					m1 = lightMahjongArray.peek();
					m2 = null;
				}
				else if (lightMahjongArray.Count <= 2)
				{
					m1 = lightMahjongArray.peek();
					m2 = lightMahjongArray.get(lightMahjongArray.Count - 2);
				}
				else
				{
					List<MahjongImage> topList = new List<MahjongImage>();
					topList.add(lightMahjongArray.peek());
					topList.add(lightMahjongArray.get(lightMahjongArray.Count - 2));
					int topLayer = lightMahjongArray.get(lightMahjongArray.Count - 2).layer;
					for (int i = lightMahjongArray.Count - 3; i >= 0; i--)
					{
						if (lightMahjongArray.get(i).layer == topLayer)
						{
							topList.add(lightMahjongArray.get(i));
						}
					}

					if (topLayer == lightMahjongArray.peek().layer) //存在两个最高层麻将
					{
						m1 = topList.get(UnityEngine.Random.Range(0, topList.Count));
						topList.Remove(m1);
						m2 = topList.get(UnityEngine.Random.Range(0, topList.Count));
						topList.Remove(m2);
					}
					else
					{
						m1 = lightMahjongArray.peek();
						topList.Remove(m1);
						m2 = topList.get(UnityEngine.Random.Range(0, topList.Count));
						topList.Remove(m2);
					}
				}

				// Removes m1 from the links of each tile in its BeLimited list and queues any tile
				// that turns light, so later rounds reach lower tiles.
				m1.getBeLimitedArray().ForEach(it =>
				{
					it.deletLimit(m1);
					it.deleteBeLimited(m1);
					if (it.isLight && !Gdx.Utils.contains(lightMahjongArray, it, false))
					{
						lightMahjongArray.add(it);
					}
				});


				if (m2 == null)
				{
					lightMahjongArray.Sort(lightComparator);
					m2 = lightMahjongArray.get(lightMahjongArray.Count - 2);

					if (oneLight)
					{
						// Puts m1 two units (one tile) right of m2, or left when x + 2 would reach
						// 24, then repositions it and pushes it off-board like the rest so that
						// shiftIn brings it back.
						if (m2.x + 2 < 24)
						{
							m1.Init(m2.layer, m2.x + 2, m2.y);
						}
						else
						{
							m1.Init(m2.layer, m2.x - 2, m2.y);
						}
						// Same placement formula as initLevel.
						m1.setPosition(m1.x * (m1.getWidth() - GAP_X) / 2 +  (9 - m1.layer) * OFFSET_X - getWidth() / 2,
                                       getHeight() - m1.getHeight() - m1.y * (m1.getHeight() - GAP_Y) / 2 - (9 - m1.layer) * OFFSET_Y - getHeight() / 2);

						if (m1.getX() + m1.getWidth() / 2 < center_x)
						{
							m1.addAction(Actions.moveBy(-600, 0));
						}
						else
						{
							m1.addAction(Actions.moveBy(600, 0));
						}
					}
				}

				m2.getBeLimitedArray().ForEach(it =>
				{
					it.deletLimit(m2);
					it.deleteBeLimited(m2);
					if (it.isLight && !Gdx.Utils.contains(lightMahjongArray, it, false))
					{
						lightMahjongArray.add(it);
					}
                });

                // Both tiles get the same suit, so each dealt pair matches.
                var suitIndex = selectSuitNum();
				m1.setSuit(suitIndex, mahjong_suit[suitIndex]);
				m2.setSuit(suitIndex, mahjong_suit[suitIndex]);

				lightMahjongArray.Remove(m1);
				lightMahjongArray.Remove(m2);

				if (debug)
				{
					m1.addAction(Actions.alpha(0.3f, 2));
					m2.addAction(Actions.alpha(0.3f, 2));
				}
			}

			// The one-light case skips restoreArray, the counterpart of the saveArray backup taken
			// before the loop.
			if (!oneLight)
			{
				mahjongArray.ForEach(it => it.restoreArray());
			}

			// Also picks the next hint pair; a false result is only logged.
			if (!judgeRationality())
			{
				Debug.LogError("Shuffle No Pair ???");
			}
		}

		private void recordSuit()
		{
			// Drops what the last deal left in the pool, so only the board's own suits are dealt.
			suitNumArray.Clear();
			suitNumArray.AddRange(mahjongArray.Select(mahjong => mahjong.getSuit()));
			suitNumArray.Sort();
		}

		/// <summary>
		/// Returns a random suit from the pool and takes it out. An empty pool is filled with
		/// indices 0 to initNum - 1, leaving out the last four sprites for boards of 160 tiles or
		/// fewer.
		/// </summary>
		private int selectSuitNum()
		{
			if (suitNumArray.Count <= 0)
			{
				int initNum;
				if (mahjongArray.Count <= 160)
				{
					initNum = mahjong_suit.Length - 4;
				}
				else
				{
					initNum = mahjong_suit.Length;
				}
				for (int i = 0; i < initNum; i++)
				{
					suitNumArray.add(i);
				}
			}

			// A pair takes two entries, so a recorded suit goes back on as many tiles as it had.
			int suit = Gdx.Utils.randomAndRemove(suitNumArray);
			suitNumArray.Remove(suit);
			return suit;
		}

		/// <summary>
		/// Builds tiles layer by layer. Same-layer tiles two x units apart and at most one y unit
		/// apart block each other, as (4,2) and (6,3) do. A tile one layer up within one unit on
		/// both axes sits on the lower tile: the lower one adds it with addLimit and it adds the
		/// lower one with addBeLimited. restoreSuit, when given, holds one suit per tile in this
		/// build order.
		/// </summary>
		public void initLevel(List<Layer> currLevelData, List<int> restoreSuit = null)
		{
			ClearAll();
            var idx = 0;
			for (int layer = 0; layer < currLevelData.Count; layer++)
			{
				currLevelData[layer].Tiles.ForEach(tile =>
				{
					var x = tile.x;
					var y = tile.y;

					MahjongImage mahjongTile = Instantiate<MahjongImage>(mahjongPrefab).Init(layer, x, y).SetName(mahjongPrefab.name);
					mahjongArray.add(mahjongTile);

					restoreSuit?.Let(it =>
                    {
                        var suitIndex = it[idx++];
                        mahjongTile.setSuit(suitIndex, mahjong_suit[suitIndex]);
                    });

					// Each new tile is compared only with earlier ones, and since layers are built
					// in ascending order, the stacked tile of a linked pair is always the later
					// one.
					for (int i = 0; i < mahjongArray.Count - 1; i++)
					{
						MahjongImage img = mahjongArray[i];
						int dLayer = mahjongTile.layer - img.layer;

						int dx = Mathf.Abs(mahjongTile.x - img.x);
						int dy = Mathf.Abs(mahjongTile.y - img.y);

						if (dLayer == 0 && dx == 2 && dy <= 1)
						{
							img.addLimit(mahjongTile);
							img.addBeLimited(mahjongTile);

							mahjongTile.addLimit(img);
							mahjongTile.addBeLimited(img);
						}
						else if (dLayer == 1 && dx <= 1 && dy <= 1)
						{
							img.addLimit(mahjongTile);
							mahjongTile.addBeLimited(img);
						}
					}
				});
			}

			lightMahjongArray = new List<MahjongImage>();
			foreach (MahjongImage mahjong in mahjongArray)
			{
				if (mahjong.isLight)
				{
					lightMahjongArray.Add(mahjong);
				}
			}


			//--- set Postion and Add Listener  
			float height = getHeight();
			float width = getWidth();
			foreach (MahjongImage mahjongImage in mahjongArray)
			{
				float mahjongWidth = mahjongImage.getWidth();
				float mahjongHeight = mahjongImage.getHeight();
				addActor(mahjongImage);
				// Example with a 90-pixel-wide tile: x = 4 on layer 0 gives 4 * 79 / 2 + 9 * 5 =
				// 203, and then half the group width is subtracted to centre the grid on the
				// origin.
				float mahjong_x = mahjongImage.x * (mahjongWidth - GAP_X) / 2 +  (9 - mahjongImage.layer) * OFFSET_X;

				float mahjong_y = height - mahjongHeight - mahjongImage.y * (mahjongHeight - GAP_Y) / 2 - (9 - mahjongImage.layer) * OFFSET_Y;

				mahjongImage.setPosition(mahjong_x - width / 2, mahjong_y - height / 2);
				mahjongImage.setScale(1);

				mahjongImage.addListener(MakeClick(mahjongImage));
			}

			// judgeRationality needs suits, and a restored board already has them.
			if (restoreSuit != null)
			{
				judgeRationality();
			}
		}

		/// <summary>
		/// A blocked tile shakes. The first light tile clicked is selected and a second click on it
		/// deselects it. A second tile of the same suit removes the pair, and one of another suit
		/// becomes the new selection.
		/// </summary>
		private EventListener MakeClick(MahjongImage mahjong)
		{
			return obj =>
			{
				// Sent on every click, even on a blocked tile.
				SendMessageUpwards("SetGameStart");
				if (mahjong.isLight)
				{
					if (firstMahjong == null)
					{
						firstMahjong = mahjong;
						firstMahjong.beSelected();
					}
					else if (firstMahjong == mahjong)
					{
						firstMahjong.deselect();
						firstMahjong = null;
					}
					else
					{
						secondMahjong = mahjong;
						if (firstMahjong.getSuit() == secondMahjong.getSuit())
						{
							firstMahjong.deselect();
							if (hintImage1 != null)
							{
								hintImage1.cancel_hint();
							}

							if (hintImage2 != null)
							{
								hintImage2.cancel_hint();
							}

							removeMahjong();
							// With tiles left, outside level 1 and when GetRE allows, a red
							// envelope claim is tried and auto-play stops.
							if (mahjongArray.Count > 0 &&
							    (!(GameData.Instance.CurrLevelData.Value.LevelIndex == 1) && BizzyBeeGames.SingletonComponent<RedEnvelopeLevel>.Instance.GetRE()))
							{
								brabevo.RedEnvelopeBehaviour.Instance.ClaimMultipleRedEnvelope(brabevo.RedEnvelopeBehaviour.MODE_IN_GAME, GameData.Instance.LevelIndex.Value, (has) =>
								{
									if (has)
									{
										BizzyBeeGames.SingletonComponent<GameManager>.Instance.GamePause();
										if (brabevo.RedEnvelopeBehaviour.Instance.claimRedEnvelopeRet?.isFirst == true)
										{
											AnalyticsManager.Instance?.AnalyticsEvent(AnalyticsManager.onFirstBonusSceneShown);
											BizzyBeeGames.SingletonComponent<BizzyBeeGames.PopupManager>.Instance.Show("ClaimNewplayer",
												brabevo.RedEnvelopeBehaviour.MODE_IN_GAME);
										}
										else
										{
											BizzyBeeGames.SingletonComponent<BizzyBeeGames.PopupManager>.Instance.Show("ClaimInGame",
												brabevo.RedEnvelopeBehaviour.MODE_IN_GAME);
										}

										AnalyticsManager.Instance.AnalyticsEvent(AnalyticsManager.onBubbleClicked);
									}
								});

								AutoPlayStop();
							}
						}
						else
						{
							firstMahjong.deselect();
							firstMahjong = secondMahjong;
							secondMahjong = null;
							firstMahjong.beSelected();
						}
					}
                    AudioManager.instance.playSound("selected");
				}
                else
                {
                    mahjong.shake();
                    AudioManager.instance.playSound("selected_fail");
				}

				return true;
			};
		}

		private void removeMahjong()
		{
			MahjongImage mahjong1;
			MahjongImage mahjong2;

			// Orders the pair so mahjong1 is left of mahjong2; when x is equal, the higher tile
			// (larger y) counts as mahjong1.
			if (firstMahjong.getX() < secondMahjong.getX())
			{
				mahjong1 = firstMahjong;
				mahjong2 = secondMahjong;
			}
			else if (firstMahjong.getX() > secondMahjong.getX())
			{
				mahjong1 = secondMahjong;
				mahjong2 = firstMahjong;
			}
			else if (firstMahjong.getY() > secondMahjong.getY())
			{
				mahjong1 = firstMahjong;
				mahjong2 = secondMahjong;
			}
			else
			{
				mahjong1 = secondMahjong;
				mahjong2 = firstMahjong;
			}

			firstMahjong = null;
			secondMahjong = null;

			foreach (MahjongImage mi in mahjong1.getBeLimitedArray())
			{
				mi.deletLimit(mahjong1);
				mi.deleteBeLimited(mahjong1);
			}

			foreach (MahjongImage mi in mahjong2.getBeLimitedArray())
			{
				mi.deletLimit(mahjong2);
				mi.deleteBeLimited(mahjong2);
			}


			// The tiles stay as actors for the animation but leave the board list and take no more
			// clicks.
			mahjongArray.Remove(mahjong1);
			mahjongArray.Remove(mahjong2);
			mahjong1.setTouchable(Touchable.disabled);
			mahjong2.setTouchable(Touchable.disabled);

			removeArray.Add(mahjong1);
			removeArray.Add(mahjong2);

			mahjong1.toFront();
			mahjong2.toFront();

			// 60 plus the larger of 5% of the vertical gap and 40 minus 10% of the horizontal gap,
			// capped at 100: two tiles 200 apart on one row give max(0, 40 - 20) = 20, so 80.
			float retreat = Mathf.Min(100, 60 + Mathf.Max(0.05f * Mathf.Abs(mahjong2.getY() - mahjong1.getY())
			                                            , 40 - 0.1f * Mathf.Abs(mahjong2.getX() - mahjong1.getX())));

			float k = 1.5f;
			float endX = (mahjong1.getX() + mahjong2.getX()) / 2;
			float endY = (mahjong1.getY() + mahjong2.getY()) / 2;

			// Each tile first backs outward by retreat and then slides in, so the two end width -
			// 15 apart around endX and overlap by 15 pixels.
			float length1 = (endX - (mahjong1.getWidth() - 15) / 2) - (mahjong1.getX() - retreat);
			mahjong1.addAction(Actions.parallel(
				Actions.sequence(
					Actions.moveBy(-retreat, 0, 0.2f * k, Interpolation.pow2Out),
					Actions.moveBy(length1, 0, 0.1f * k, Interpolation.pow2In)
				),
				Actions.moveBy(0, endY - mahjong1.getY(), 0.3f * k, Interpolation.pow2In))
			);

			float length = ((mahjong1.getWidth() - 15) / 2 + endX) - (mahjong2.getX() + retreat);
			mahjong2.addAction(Actions.parallel(
				Actions.sequence(
					Actions.moveBy(retreat, 0, 0.2f * k, Interpolation.pow2Out),
					Actions.moveBy(length, 0, 0.1f * k, Interpolation.pow2In),
					Actions.run(() =>
					{
						ShowSpineActor pengEffActor = Instantiate(pengEffect, EffectLayer.transform, false);
						pengEffActor.setPosition(endX, endY, rectTransform);
						pengEffActor.setScale(getScaleX() * 2);
						pengEffActor.show("animation",true);
                    })
				),
				Actions.moveBy(0, endY - mahjong2.getY(), 0.3f * k, Interpolation.pow2In))
			);

			// Once mahjong2 stops moving and a further 0.2 s has passed, the pair goes to
			// removedPairGroup at the meeting point converted into that group's local space.
			mahjong2.addAction(Actions.after(
				Actions.delay(0.2f,
					Actions.run(() =>
					{
						AudioManager.instance.playSound("eliminate");
						Vector3 globalPos = rectTransform.TransformPoint(endX, endY, 0);
						Vector3 localPos = removedPairGroup.transform.InverseTransformPoint(globalPos);
						removedPairGroup.Add(mahjong1, mahjong2, localPos);
					}))));

			// judgeRationality also stores the next hint; if it finds no pair, or the board is
			// empty, the hints are cleared and gameFinish is sent with false or true.
			if (mahjongArray.Count > 0)
			{
                canUpdateScale = true;
                update_scale_time = 0;
                if (!judgeRationality())
                {
                    hintImage1 = null;
                    hintImage2 = null;
                    SendMessageUpwards("gameFinish", false);
                }
			}
			else
			{
				hintImage1 = null;
				hintImage2 = null;
                SendMessageUpwards("gameFinish", true);
			}

			guideGroup.show();
		}

		/// <summary>
		/// Rebuilds lightMahjongArray and finds the suits held by two or more light tiles:
		/// hasSameMahjong marks a suit seen once, and a second sighting records it once in
		/// haveMahjongNumArray. One such suit and two of its light tiles are picked at random as
		/// the hint; false means no light pair exists.
		/// </summary>
		private bool judgeRationality()
		{
			lightMahjongArray.Clear();
			mahjongArray.ForEach(it =>
			{
				if (it.isLight)
				{
					lightMahjongArray.add(it);
				}
			});
			lightMahjongArray.Sort(lightComparator);
			bool[] hasSameMahjong = new bool[mahjong_suit.Length];
			List<int> haveMahjongNumArray = new List<int>();
			for (int i = lightMahjongArray.Count - 1; i >= 0; i--)
			{
				int mahjongNum = lightMahjongArray.get(i).getSuit();
				if (!hasSameMahjong[mahjongNum])
				{
					hasSameMahjong[mahjongNum] = true;
				}
				else if (!Gdx.Utils.contains(haveMahjongNumArray, mahjongNum, true))
				{
					haveMahjongNumArray.add(mahjongNum);
				}
			}

			if (haveMahjongNumArray.Count <= 0)
			{
				return false;
			}

			int suitNum = haveMahjongNumArray.get(UnityEngine.Random.Range(0, haveMahjongNumArray.Count));
			List<MahjongImage> pair = new List<MahjongImage>();
			for (int i = lightMahjongArray.Count - 1; i >= 0; i--)
			{
				if (lightMahjongArray.get(i).getSuit() == suitNum)
				{
					pair.add(lightMahjongArray.get(i));
				}
			}

			hintImage1 = pair.get(UnityEngine.Random.Range(0, pair.Count));
			pair.Remove(hintImage1);
			hintImage2 = pair.get(UnityEngine.Random.Range(0, pair.Count));
			pair.Remove(hintImage2);

			return true;
		}

		/// <summary>
		/// True only while both hint tiles exist and are in their hint state.
		/// </summary>
		public bool isHint()
		{
			if (hintImage1 != null && hintImage1.isHint &&
			    hintImage2 != null && hintImage2.isHint)
			{
				return true;
			}
			else
			{
				return false;
			}
			
		}

		public void hint()
		{
			if (hintImage1 != null)
			{
				hintImage1.hint();
			}

			if (hintImage2 != null)
			{
				hintImage2.hint();
			}
		}

		/// <summary>
		/// Destroys the child GameObjects before clearing the actor list, so removed tiles leave
		/// the scene as well.
		/// </summary>
		public override void clearChildren()
		{
			foreach (Transform tran in transform)
			{
				Destroy(tran.gameObject);
			}

			children.Clear();
			childrenChanged();
		}

		/// <summary>
		/// Draws from the list as last rebuilt by initLevel, shuffle or judgeRationality.
		/// </summary>
		public MahjongImage GetRandomLightMahjong()
		{
			return lightMahjongArray.get(UnityEngine.Random.Range(0,lightMahjongArray.Count));
		}

		[ContextMenu("shuffle")]
		public void shuffleTest()
		{
			StartCoroutine(shuffle(true));
		}

		private Coroutine AutoPlayCoroutine;

		/// <summary>
		/// Each call starts a new coroutine and keeps only the latest handle for AutoPlayStop.
		/// </summary>
		public void AutoPlay()
		{
			AutoPlayCoroutine = StartCoroutine(AutoPlayProgression());
        }

        public void AutoPlayStop()
        {
            if (AutoPlayCoroutine != null)
                StopCoroutine(AutoPlayCoroutine);
            AutoPlayCoroutine = null;
        }

		/// <summary>
		/// Clicks the current hint pair every half second; each removal refreshes the hint fields
		/// through judgeRationality, and the loop ends once either field is null.
		/// </summary>
		private System.Collections.IEnumerator AutoPlayProgression()
		{
			while (hintImage1 != null && hintImage2 != null)
			{
				yield return new WaitForSeconds(0.1f);
				hintImage1.Click();
				yield return new WaitForSeconds(0.1f);
                hintImage2.Click();
				yield return new WaitForSeconds(0.3f);
			}
		}
	}
}
