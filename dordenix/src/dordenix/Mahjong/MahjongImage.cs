/*
 * One tile on the board. It stores its layer, grid x and y, and suit, and keeps two lists: the
 * tiles that limit it and the tiles it limits. Other code updates these lists through the add and
 * delete methods. After each change to the limit list, judgeLight decides whether the tile is free
 * and greys it out when it is not. saveArray and restoreArray snapshot and restore both lists, and
 * clicks are forwarded to the group's listeners.
 */
using dordenix.Mahjong;
using System.Collections.Generic;
using Gdx;
using Gdx.Actions;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using UniRx;
using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace dordenix.Mahjong
{
    /// <summary>
    /// 麻将图片，具体的一张麻将图片
    /// </summary>
    public class MahjongImage : Group
    {
        /// <summary>
        /// Tint for blocked tiles. The isLight setter applies it to both the background and the
        /// suit image.
        /// </summary>
        private static readonly Color GREY_COLOR = new Color(0.3f, 0.3f, 0.3f);

        public int layer { get; private set; }

        public int suit { get; private set; }

        public int x { get; private set; }

        public int y { get; private set; }

        public bool isHint { get; private set; }

        private int flower;
        private bool _isLight;
        /// <summary>
        /// The setter recolours only when the value actually changes, so repeated judgeLight calls
        /// with the same result leave a colour set through setColor alone.
        /// </summary>
        public bool isLight
        {
            get => _isLight;
            private set
            {
                if (_isLight != value)
                {
                    _isLight = value;
                    mahjong_bg.color = mahjong_suit.color = !_isLight ? GREY_COLOR : Color.white;
                }
            }
        }

        private List<MahjongImage> beLimitedArray; //被压住的麻将集合
        private List<MahjongImage> limitArray;//压住的麻将集合
        /// <summary>
        /// saveArray fills these snapshots and restoreArray copies them back. They hold the same
        /// tile objects, not new ones.
        /// </summary>
        private List<MahjongImage> save_beLimitedArray;
        private List<MahjongImage> save_limitArray;

        [SerializeField]
        private Image mahjong_bg;

        [SerializeField]
        private Image mahjong_suit;

        [SerializeField]
        private GameObject hintAnim;

        [SerializeField]
        private SkeletonGraphic selectedSpine;

        [SerializeField]
        private Button button;

        [SerializeField]
        private Animation anim;


        protected override void Awake()
        {
            base.Awake();
            limitArray = new List<MahjongImage>();
            beLimitedArray = new List<MahjongImage>();
            save_limitArray = new List<MahjongImage>();
            save_beLimitedArray = new List<MahjongImage>();
            // _isLight starts false, so this assignment counts as a change and paints both images
            // white.
            isLight = true;
            color = Color.white;
            button.onClick.AddListener(() => Click());
        }

        public void Click()
        {
            listeners.ForEach(listener =>
            {
                // Every listener receives null instead of an event object.
                listener?.Invoke(null);
            });
        }

        public MahjongImage Init(int layer, int x, int y)
        {
            this.layer = layer;
            this.x = x;
            this.y = y;
            // Clears the selection visual, and shows the hint animation again if the tile is still
            // hinted.
            deselect();
            return this;
        }

        /// <summary>
        /// 为该麻将加入图案
        /// </summary>
        public void setSuit(int index, Sprite sprite)
        {
            this.suit = index;
            this.mahjong_suit.sprite = sprite;
        }

        /// <summary>
        /// A tile is blocked when any limiting tile is on a higher layer, or when it has limiting
        /// tiles on both its left and its right. Example: limits at x-2 and x+2, neither on a
        /// higher layer, block it. Removing one of them through deletLimit lights it again, and
        /// limits with the same x never block it.
        /// </summary>
        private void judgeLight()
        {
            var hasLeft = false;
            var hasRight = false;
            var hasMoreThanLayer = false;
            for (int i = 0; i < limitArray.Count; i++)
            {
                var mahjong = limitArray[i];
                hasMoreThanLayer = false;
                if (mahjong.layer > layer)
                {
                    hasMoreThanLayer = true;
                    break;
                }
                if (mahjong.x < this.x)
                {
                    hasLeft = true;
                }
                else if (mahjong.x > this.x)
                {
                    hasRight = true;
                }
            }
            if (hasMoreThanLayer || (hasLeft && hasRight))
            {
                isLight = false;
                return;
            }
            isLight = true;
        }

        public void addLimit(MahjongImage item)
        {
            // Ignores the tile itself and duplicates, and re-judges light only when the list
            // actually grows.
            if (this != item && !this.limitArray.Contains(item))
            {
                this.limitArray.Add(item);
                judgeLight();
            }
        }

        public void addBeLimited(MahjongImage mahjong)
        {
            // Light is not re-judged here, because only the limit list affects this tile's colour.
            if (!this.beLimitedArray.Contains(mahjong))
            {
                this.beLimitedArray.Add(mahjong);
            }
        }

        /// <summary>
        /// These return the live lists, not copies, so a caller that changes them skips judgeLight.
        /// </summary>
        public List<MahjongImage> getBeLimitedArray()
        {
            return this.beLimitedArray;
        }

        public List<MahjongImage> getLimitArray()
        {
            return this.limitArray;
        }

        public void deselect()
        {
            selectedSpine.enabled = false;
            if (isHint)
            {
                hintAnim?.SetActive(true);
            }
        }

        public void beSelected()
        {
            // The hint animation is hidden while the tile is selected, and deselect shows it again
            // if the hint is still set.
            if (isHint)
            {
                hintAnim?.SetActive(false);
            }
            anim.Play();
            selectedSpine.enabled = true;
            selectedSpine.AnimationState.AddAnimation(0, "click", false, 0);
        }

        public void cancel_hint()
        {
            isHint = false;
            hintAnim?.SetActive(false);
        }

        public void deletLimit(MahjongImage mahjong)
        {
            this.limitArray.Remove(mahjong);
            judgeLight();
        }

        public void deleteBeLimited(MahjongImage mahjong)
        {
            this.beLimitedArray.Remove(mahjong);
        }

        public int getSuit()
        {
            return this.suit;
        }

        public void hint()
        {
            isHint = true;
            hintAnim?.SetActive(true);
        }

        public void shake(bool all = false)
        {
            // A shake starts only when no other action is running, so repeated calls don't stack
            // rotations.
            if (getActions().Count == 0)
            {
                addAction(Actions.sequence(
                        Actions.rotateTo(10f, 0.1f),
                        Actions.rotateTo(-10, 0.2f),
                        Actions.rotateTo(0, 0.2f, Interpolation.swingOut)));
            }
            // With all set, every tile in the limit list shakes as well, but only one level deep,
            // because those calls use the default false.
            if(all)
                getLimitArray().ForEach(it => it.shake());
        }

        public void saveArray()
        {
            this.save_limitArray.Clear();
            this.save_limitArray.AddRange(limitArray);
            this.save_beLimitedArray.Clear();
            this.save_beLimitedArray.AddRange(beLimitedArray);
        }

        public void restoreArray()
        {
            this.limitArray.Clear();
            this.limitArray.AddRange(save_limitArray);
            this.beLimitedArray.Clear();
            this.beLimitedArray.AddRange(save_beLimitedArray);
            // Light is computed again because the restored limit list may differ from the one the
            // colour was last judged on.
            judgeLight();
        }

        public override Color getColor()
        {
            // Reads the colour back from the background image, so the grey tint from isLight shows
            // in the result.
            color = mahjong_bg.color;
            return color;
        }

        /// <summary>
        /// Writes to both images without touching _isLight, so the next change of light replaces
        /// this colour.
        /// </summary>
        public override void setColor(float r, float g, float b, float a)
        {
            color.r = r;
            color.g = g;
            color.b = b;
            color.a = a;
            mahjong_bg.color = color;
            mahjong_suit.color = color;
        }
    }
}
