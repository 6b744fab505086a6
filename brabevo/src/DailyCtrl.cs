/*
 * Tracks daily check-in progress with local PlayerPrefs and a native Android agent. A per-day
 * count of cleared-level red envelopes is packed into one int. When that count reaches NeedREDay
 * and the agent allows signing, CompleteSignin asks the agent to record a check-in. The agent's
 * total days are published through SigninDays, and Init subscribes so each change raises the
 * stored state of the three streak rewards to Reach once their configured day count is met. States
 * only move forward, Null to Reach to Obtain, and agent calls need RedEnvelopeBehaviour.isLogin to
 * be true.
 */
using System;
using UnityEngine;
using UniRx;

namespace brabevo
{
    public static class DailyCtrl
    {
        /// <summary>
        /// Year*1000 plus day of year gives a distinct int per local day because DayOfYear never
        /// exceeds 366; day 45 of year Y gives Y*1000+45.
        /// </summary>
        public static int Today => DateTime.Now.Year * 1000 + DateTime.Now.DayOfYear;

        public static int NeedREDay = 10;

        public enum RedEnvelopeType
        {
            Day3 = 0,

            Day10,

            Day20,
        }

        public enum RedEnvelopeState
        {
            Null = 0,

            Reach,

            Obtain,
        }

        public static int GetTodayRE()
        {
            if (!AllowSign())
            {
                // When signing is not allowed, reports NeedREDay as if the day's target were
                // already met.
                return NeedREDay;
            }

            // The stored value is day*100 + count, so Today*100+7 means seven envelopes today; a
            // value from an earlier day resets the count to 0 and rewrites the key.
            var v = PlayerPrefs.GetInt("DailyRE", 0);
            var today = v / 100;
            var re = v % 100;
            if (today != Today)
            {
                re = 0;
                PlayerPrefs.SetInt("DailyRE", Today * 100);
                PlayerPrefs.Save();
            }

            return re;
        }

        public static int AddTodayRE()
        {

            var v = PlayerPrefs.GetInt("DailyRE", 0);
            var today = v / 100;
            var re = v % 100;
            if (today != Today)
            {
                re = 1;
                PlayerPrefs.SetInt("DailyRE", Today * 100 + re);
                PlayerPrefs.Save();
            }
            else
            {
                re++;
                // The count lives in the last two digits, so saving stops at 99; a larger count
                // would carry into the day part.
                if (re < 100)
                {
                    PlayerPrefs.SetInt("DailyRE", Today * 100 + re);
                    PlayerPrefs.Save();
                }
            }

            // Runs on every add at or past NeedREDay for as long as AllowSign returns true.
            if (re >= NeedREDay && AllowSign())
            {
                CompleteSignin((ret) => {
                    RedEnvelopeBehaviour.Tips(ret ? "成功签到" : "签到失败");
                    // Re-reads the day total from the agent so SigninDays matches the agent's
                    // count.
                    GetSigninDays();
                });
            }
            Debug.Log($"AddTodayRE {re}");
            return re;
        }

        public static RedEnvelopeState GetRedEnvelopeState(RedEnvelopeType type)
        {
            int v = PlayerPrefs.GetInt($"redenvelop{(int)type}", 0);
            return (RedEnvelopeState)v;
        }

        public static void SetRedEnvelopeState(RedEnvelopeType type, RedEnvelopeState state)
        {
            var s = GetRedEnvelopeState(type);
            // Rejects equal or lower states, so Init's Null never overwrites Reach and Reach never
            // overwrites Obtain.
            if (state <= s)
            {
                return;
            }
            PlayerPrefs.SetInt($"redenvelop{(int)type}", (int)state);
            PlayerPrefs.Save();
        }

        public static void Init()
        {
            // Subscribing to a ReactiveProperty emits its current value at once, then each change;
            // GetSigninDays below then pushes the agent's count through this handler.
            DailyCtrl.SigninDays.Subscribe((days)=>{
                for (int i = 0; i < 3; i++)
                {
                    var required = SIGNIN_DAYS_CONFIG.Value[i];
                    var isReach = days >= required;
                    SetRedEnvelopeState((RedEnvelopeType)i, isReach ?RedEnvelopeState.Reach : RedEnvelopeState.Null);
                }
            });
            var days = DailyCtrl.GetSigninDays();
            Debug.Log($"Daily Ctrl Init {days}");
        }

        public static ReactiveProperty<int[]> SIGNIN_DAYS_CONFIG { get; } = new ReactiveProperty<int[]>(new int[]{3, 10, 20});

        public static IntReactiveProperty SigninDays { get; } = new IntReactiveProperty();

        static bool CheckLogin()
        {
            var login = RedEnvelopeBehaviour.isLogin.Value;
            if (!login)
            {
                Debug.LogError("红包未登陆 不能签到");
            }
            return login;
        }

        public static int GetSigninDays()
        {
            if (!CheckLogin()) {
                return 0;
            }

            var agent = RedEnvelopeBehaviour.agent.Value;
            // A null agent yields 0 days, and that 0 is still written to SigninDays.
            var ret = agent?.Call<int>("getSigninDays") ?? 0;
            SigninDays.Value = ret;
            return ret;
        }

        public static bool AllowSign()
        {
            if (!CheckLogin()) {
                return false;
            }

            var agent = RedEnvelopeBehaviour.agent.Value;
            if (agent == null) {
                return false;
            }
            return agent.Call<bool>("allowSign");
        }

        public static void CompleteSignin(Action<bool> callback)
        {
            if (!CheckLogin()) {
                callback.Invoke(false);
                return;
            }

            // The Java listener may be invoked on a Java thread, so the result is queued on
            // RedEnvelopeBehaviour.Instance.Actions under a lock instead of touching SigninDays
            // and the callback directly.
            Action<bool> _callbackInUpdate = (ret) => {
                lock (RedEnvelopeBehaviour.Instance.Actions) RedEnvelopeBehaviour.Instance.Actions.Add(() =>
                {
                    if (ret)
                    {
                        // Incremented locally; the AddTodayRE callback also re-reads the agent's
                        // count afterward.
                        SigninDays.Value+=1;
                    }
                    callback.Invoke(ret);
                });
            };
            RedEnvelopeBehaviour.agent.Value.Call("completeSignin", new SigninListenerAndroidJavaProxy(
                (amount, balance) =>{
                    _callbackInUpdate.Invoke(true);
                }, (e) => {
                    _callbackInUpdate.Invoke(false);
            }));
        }

        /// <summary>
        /// The Java side calls onSigninSuccess and onFailure by name, so their names and parameter
        /// types must match the listener interface passed to the base constructor.
        /// </summary>
        class SigninListenerAndroidJavaProxy : AndroidJavaProxy
        {
            Action<int, int> _onSigninSuccess;
            Action<AndroidJavaException> _onFailure;
            public SigninListenerAndroidJavaProxy(Action<int, int> onSigninSuccess, Action<AndroidJavaException> onFailure):base("com.yoloogames.gaming.toolbox.signin.SigninTools$SigninListener")
            {
                _onSigninSuccess = onSigninSuccess;
                _onFailure = onFailure;
            }

            public void onSigninSuccess(int amount, int balance)
            {
                _onSigninSuccess?.Invoke(amount, balance);
            }

            public void onFailure(AndroidJavaException e)
            {
                _onFailure?.Invoke(e);
            }
        }
    }
}
