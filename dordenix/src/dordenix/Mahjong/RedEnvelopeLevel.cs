/*
 * Decides after each click whether a red envelope should appear, using a table of percentage
 * chances picked by the open or closed state. Init stores both tables, and on its first call
 * subscribes to CurrState so that CurrChances follows state changes. GetRE returns false unless
 * the behaviour singleton reports Valid and a table is set. It then compares a random roll of 0 to
 * 99 with the table entry at the current miss count. A hit resets the miss count and a miss raises
 * it, so later entries give the chance after repeated misses.
 */
using BizzyBeeGames;
using UniRx;
using UnityEngine;
using brabevo;

namespace dordenix.Mahjong
{
    /// <summary>  红包弹窗档  </summary>
    public class RedEnvelopeLevel : SingletonComponent<RedEnvelopeLevel>
    {
        /// <summary>
        /// Starts at StateOpen. The subscription made in Init runs at once with the current value.
        /// </summary>
        public IntReactiveProperty CurrState { get; } = new IntReactiveProperty(StateOpen);

        public const int StateOpen = 0;
        public const int StateClose = 1;

        // 红包开启状态 配置各种档位出红包的机率
        private int[] OpenChances;
        // 红包关闭状态 配置各种档位出红包的机率
        private int[] ClosedChances;

        private int[] CurrChances;

        /// <summary>
        /// Safe to call again with new tables: the subscription is made only once, and later calls
        /// reselect CurrChances directly.
        /// </summary>
        public void Init(int[] openChances, int[] closedChances)
        {
            OpenChances = openChances;
            ClosedChances = closedChances;
            if (!inited)
            {
                inited = true;
                CurrState.Subscribe(it =>
                {
                    CurrChances = it == StateOpen ? OpenChances : ClosedChances;
                });
            }
            else
                CurrChances = CurrState.Value == StateOpen ? OpenChances : ClosedChances;
        }

        /// <summary>  点击一次就可能弹出一次红包  </summary>
        private int click = 0;

        private bool inited;

        public bool GetRE()
        {
            if (!RedEnvelopeBehaviour.Instance.Valid)
                return false;

            if (CurrChances == null)
            {
                Debug.LogError("无法检测红包 没有初始化数据");
                return false;
            }
            // The miss count is clamped to the last entry. Example: with chances {10, 30, 60}
            // after four misses, idx is 2, so a roll below 60 hits, which is 60 in 100.
            int idx = Mathf.Clamp(click, 0, CurrChances.Length - 1);
            var p = CurrChances[idx];
            // The integer Random.Range excludes 100, so a chance of 100 or more always hits and a
            // chance of 0 never does.
            var r = Random.Range(0, 100);
            //按机率判断
            var hit = r < p;
            if (SingletonComponent<GameManager>.Instance.Debug)
                print($"random={r} precent={p} ");
            if (hit)
            {
                click = 0;
                return hit;
            }
            else
            {
                click++;
                return hit;
            }
        }
    }
}
