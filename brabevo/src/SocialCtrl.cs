/*
 * Tracks WeChat login state for the red-envelope features through the shared Java agent. Init must
 * run after the agent is set; it reads any existing login and the stored profile. Login starts a
 * WeChat login through a Java listener proxy when none exists yet. The proxy callbacks queue their
 * state changes onto the behaviour instance's Actions list, so the profile fields and the caller's
 * callback are applied when that list is processed.
 */
using System;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace brabevo
{
    public class SocialCtrl
    {
        public static bool IsLogin { get; private set; } = false;
        public static string NickName { get; private set; } = "";
        private static int Sex = 0;
        public static StringReactiveProperty HeadUrl { get; } = new StringReactiveProperty("");

        public static void Init()
        {
            AndroidJavaObject agent = RedEnvelopeBehaviour.agent.Value;
            IsLogin = agent.Call<bool>("isWxLogined");
            if (IsLogin)
            {
                NickName = agent.Call<string>("getNickName");
                Sex = agent.Call<int>("getSex");
                HeadUrl.Value = agent.Call<string>("getHeadUrl");
                Debug.Log("微信登陆过了 " + NickName);
            }
            else
            {
                Debug.Log("微信没登陆过");
            }
        }

        public static string LoginError { get; private set; } = "";
        /// <summary>
        /// While the behaviour's own isLogin flag is false, this shows a tip and returns without
        /// calling onLogin. If the user is already logged in, onLogin(true) runs at once on the
        /// calling thread.
        /// </summary>
        public static void Login(Action<bool> onLogin)
        {
            if (!RedEnvelopeBehaviour.isLogin.Value)
            {
                RedEnvelopeBehaviour.Tips("登陆出错请重开应用后重试");
                return;
            }

            if (IsLogin)
            {
                onLogin(true);
            }
            else
            {
                RedEnvelopeBehaviour.agent.Value.Call("requestLoginWechat", new WxLoginProxy
                {
                    onLoginFailureCall = (err) =>
                    {

                        // IsLogin changes immediately, while LoginError and onLogin wait in the
                        // queue; the queue is updated under a lock on the shared list.
                        IsLogin = false;
                        lock (RedEnvelopeBehaviour.Instance.Actions) RedEnvelopeBehaviour.Instance.Actions.Add(() =>
                        {
                            LoginError = err;
                            Debug.Log("wx login failed; " + err);
                            onLogin(false);
                        });
                    },
                    onLoginSuccessCall = (nickName, sex, headUrl) =>
                    {
                        // IsLogin may read true slightly before the queued action updates
                        // NickName, Sex and HeadUrl.
                        IsLogin = true;
                        lock (RedEnvelopeBehaviour.Instance.Actions) RedEnvelopeBehaviour.Instance.Actions.Add(() =>
                        {
                            LoginError = "";
                            NickName = nickName;
                            Sex = sex;
                            HeadUrl.Value = headUrl;
                            Debug.Log("wx login success; " + NickName);
                            onLogin(true);
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Implements the named Java listener interface. Unity's proxy dispatches calls by method
        /// name, so onLoginSuccess and onLoginFailure must keep these exact names and parameter
        /// types.
        /// </summary>
        class WxLoginProxy : AndroidJavaProxy
        {
            public Action<string, int, string> onLoginSuccessCall;
            public Action<string> onLoginFailureCall;

            public WxLoginProxy() : base("com.yoloogames.gaming.BrabevoShare$BrabevoWXLoginListener")
            {
            }

            public void onLoginSuccess(string nickName, int sex, string headUrl)
            {
                Debug.Log(string.Format("wxlogin nickName:{0} sex:{1}", nickName, sex));
                onLoginSuccessCall?.Invoke(nickName, sex, headUrl);
            }

            public void onLoginFailure(AndroidJavaObject throwable)
            {
                // The Java throwable's message becomes the error string passed to the failure
                // callback and, once the queued action runs, LoginError.
                string cause = throwable.Call<string>("getMessage");
                Debug.LogError(cause);
                Debug.LogError(throwable.Call<string>("toString"));
                onLoginFailureCall?.Invoke(cause);
            }
        }
    }
}
