/*
 * Shared helpers and extension methods: a delayed-action coroutine, a cached install-channel
 * lookup, list-to-dictionary and indexed iteration helpers, time formatting, and rectangle union.
 * A small component is also included that emits an observable signal when its GameObject is
 * destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UniRx;

namespace dordenix.Utils {
    public static class Utils {
        private static string channel;
        private static Exception lastChannelException;

        public static System.Collections.IEnumerator Wait(float second, Action run) {
            // Zero waits a single frame instead of creating a WaitForSeconds.
            yield return second == 0 ? null : new WaitForSeconds(second);
            run?.Invoke();
        } 

        private static Exception channelException { set => lastChannelException = value; }

        public static string GetChannel()
        {
            // The lookup runs once. Every path sets channel to a non-null value, so later calls
            // return the cached result.
            if (channel == null)
            {
                try
                {
                    AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                    AndroidJavaObject jo = jc.GetStatic<AndroidJavaObject>("currentActivity");
                    string chanel = jo.Call<string>("GetChannel");
                    if (chanel != null)
                    {
                        channel = chanel;
                    }
                    else
                    {
                        // A null reply from the activity falls back to "toutiao".
                        channel = "toutiao";
                    }
                    Debug.Log("dbg: channel " + chanel);
                }
                catch (System.Exception e)
                {
                    // If any Java call throws, it uses the same fallback, keeps the exception in
                    // lastChannelException and logs it.
                    channel = "toutiao";
                    channelException = e;
                    Debug.LogError(e);
                }
            }
            return channel;
        }

        public static void DictFromArray<TKey, TValue>(this IDictionary<TKey, TValue> dict, IList<TValue> list, Func<TValue, TKey> getKey) {
            foreach (var value in list) {
                // Uses the indexer, so a duplicate key overwrites instead of throwing.
                dict[getKey(value)] = value;
            }
        }

        public static string TimeFormat(this float second, string format = null) {
            // The format string receives whole minutes as {0} and leftover whole seconds as {1}.
            // For example, 125.7 gives 2 and 5, which is "02:05".
            return string.Format(format ?? "{0:00}:{1:00}", Mathf.FloorToInt(second/60), Mathf.FloorToInt(second%60));
        }

        public static void IForEach<T>(this IList<T> list, Action<T, int> action) {
            for(int i=0; i<list.Count; i++) {
                action(list[i], i);
            } 
        }

        public static void Let<T>(this T it, Action<T> action) {
            action(it);
        }

        /// <summary>
        /// Returns the bounding box of both rects. For (x0,y0,w2,h2) and (x1,y1,w3,h3) the result
        /// spans 0 to 4 on each axis. Rect is a struct, so the caller's rect stays unchanged unless
        /// the result is assigned back.
        /// </summary>
        public static Rect Encapsulate(this Rect rect, Rect rect0) {
            rect.xMin = rect.xMin < rect0.xMin ? rect.xMin : rect0.xMin;
            rect.yMin = rect.yMin < rect0.yMin ? rect.yMin : rect0.yMin;
            rect.xMax = rect.xMax > rect0.xMax ? rect.xMax : rect0.xMax;
            rect.yMax = rect.yMax > rect0.yMax ? rect.yMax : rect0.yMax;
            return rect;
        }

        /// <summary>
        /// Only logs the type it is given.
        /// </summary>
        public static void LinkType(Type type) {
            Debug.Log(type);
        }
    } 

    [DefaultExecutionOrder(100)]
    public class ObservableFinallyDestory : MonoBehaviour {
        Subject<Unit> onDestroy;
        void OnDestroy() {
            onDestroy?.OnNext(Unit.Default);
        }

        public IObservable<Unit> OnDestroyAsObservable() {
            // The subject is created the first time it is requested. If no one ever asks,
            // OnDestroy sends nothing.
            return onDestroy ?? (onDestroy = new Subject<Unit>());
        }
    }
}
