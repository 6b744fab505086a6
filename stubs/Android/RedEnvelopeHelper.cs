// Stand-in for the Java side of the red-envelope SDK (com.yoloolibrary.RedEnvelopeHelper) and its server: keeps the
// balance in cents, the claimed envelopes, the withdrawals and the check-in days, starting from RedEnvelopeSettings,
// and answers through the listener proxies with the JSON the C# side reads.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace com.yoloolibrary
{
    /// <summary>Starting state of the stand-in server: env vars RE_BALANCE (cents), RE_SIGNIN_DAYS, RE_SIGNED_TODAY,
    /// RE_ENABLED, RE_WX_LOGINED, RE_CONFIG (login config JSON), or set these before a new RedEnvelopeHelper is made.</summary>
    public static class RedEnvelopeSettings
    {
        static string Env(string name, string value) { return Environment.GetEnvironmentVariable(name) ?? value; }

        public static int Balance = int.Parse(Env("RE_BALANCE", "0"));
        public static int SigninDays = int.Parse(Env("RE_SIGNIN_DAYS", "0"));
        public static bool SignedToday = bool.Parse(Env("RE_SIGNED_TODAY", "false"));
        public static bool Enabled = bool.Parse(Env("RE_ENABLED", "true"));
        public static bool WxLogined = bool.Parse(Env("RE_WX_LOGINED", "false"));
        public static string Config = Env("RE_CONFIG", "{\"P1\":[30,60,80,100],\"P2\":[0,0,0,0,0,10,15,20,25,30,40,60,80,100]}");
        /// <summary>Envelopes a day, cents an envelope (from..to), and every how many claims one is double.</summary>
        public static int DailyEnvelopes = 100, MinAmount = 10, MaxAmount = 100, DoubleEvery = 2;
        public static string NickName = "Headless Player", HeadUrl = "https://thirdwx.qlogo.cn/mmopen/headless/0";
        public static int Sex = 1;
    }

    [JavaClass("com.yoloolibrary.RedEnvelopeHelper")]
    public class RedEnvelopeHelper
    {
        public static RedEnvelopeHelper Instance = new RedEnvelopeHelper();

        class Envelope
        {
            public int amount, multiple;
            public bool opened, doubled;
        }

        class Withdrawal
        {
            public int amount;
            public string describe, orderId, createTime;
            public long status;
        }

        readonly System.Random rng = new System.Random();
        readonly List<Envelope> envelopes = new List<Envelope>();
        readonly List<Withdrawal> withdrawals = new List<Withdrawal>();
        AndroidJavaProxy listener;
        int balance = RedEnvelopeSettings.Balance, signinDays = RedEnvelopeSettings.SigninDays;
        DateTime? signed = RedEnvelopeSettings.SignedToday ? DateTime.Today : (DateTime?)null;
        bool wxLogined = RedEnvelopeSettings.WxLogined;

        static string Json(object o) { return JsonConvert.SerializeObject(o); }

        static string Error(string e) { return Json(new { error = e }); }

        void Answer(string method, string json)
        {
            Debug.Log("RedEnvelopeHelper -> " + method + " " + json);
            listener.Invoke(method, new object[] { json });
        }

        public void initialize(AndroidJavaProxy listener)
        {
            this.listener = listener;
            Answer("initializeListener_onFinished", "{}");
        }

        public string getUmengSdkVersion() { return "headless"; }

        public string getUmengChannel() { return "headless"; }

        public void RedEnvelopeToolsLogin()
        {
            Answer("redEnvelopeTools_onLogin", Json(new { isEnabled = RedEnvelopeSettings.Enabled, hasUnopend = envelopes.Any(e => !e.opened), balance, config = RedEnvelopeSettings.Config }));
        }

        public int getAccountBalance() { return balance; }

        public bool isEnabled() { return RedEnvelopeSettings.Enabled; }

        public bool canShowInterstitial(string place) { return true; }

        public void claimMultipleRedEnvelope(int type, int level, string extra)
        {
            int remaining = RedEnvelopeSettings.DailyEnvelopes - envelopes.Count;
            if (remaining <= 0)
            {
                Answer("claimMultipleRedEnvelope", Json(new { hasRe = false, remaining = 0 }));
                return;
            }
            var e = new Envelope { amount = rng.Next(RedEnvelopeSettings.MinAmount, RedEnvelopeSettings.MaxAmount + 1) };
            e.multiple = (envelopes.Count + 1) % RedEnvelopeSettings.DoubleEvery == 0 ? 2 : 1;
            envelopes.Add(e);
            Answer("claimMultipleRedEnvelope", Json(new { hasRe = true, e.amount, e.multiple, isFirst = envelopes.Count == 1, remaining = remaining - 1 }));
        }

        public void openRedEnvelope(int type)
        {
            var e = envelopes.LastOrDefault();
            if (e == null || e.opened)
            {
                Answer("openRedEnvelope", Error("没有可打开的红包"));
                return;
            }
            e.opened = true;
            balance += e.amount;
            Answer("openRedEnvelope", Json(new { e.amount, balance }));
        }

        public void doubleRedEnvelope(int type)
        {
            var e = envelopes.LastOrDefault();
            if (e == null || !e.opened || e.doubled || e.multiple != 2)
            {
                Answer("doubleRedEnvelope", Error("红包不可翻倍"));
                return;
            }
            e.doubled = true;
            balance += e.amount;
            Answer("doubleRedEnvelope", Json(new { amount = e.amount * 2, balance }));
        }

        public void applyForWithdrawal(string name, int amount)
        {
            if (string.IsNullOrWhiteSpace(name) || amount <= 0)
            {
                Answer("applyForWithdrawal", Error("参数错误"));
                return;
            }
            if (amount > balance)
            {
                Answer("applyForWithdrawal", Error("余额不足"));
                return;
            }
            balance -= amount;
            var w = new Withdrawal
            {
                amount = amount,
                describe = "提现到微信 " + name,
                orderId = DateTime.Now.ToString("yyyyMMddHHmmss") + (withdrawals.Count + 1).ToString("D4"),
                createTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            withdrawals.Add(w);
            Answer("applyForWithdrawal", Json(new { w.orderId, balance }));
        }

        public void getAllWithdrawalRecords(int page, int size)
        {
            var list = Enumerable.Reverse(withdrawals).Skip((page - 1) * size).Take(size).ToList();
            Answer("getAllWithdrawalRecords", Json(new { list }));
        }

        public int getSigninDays() { return signinDays; }

        public bool allowSign() { return signed != DateTime.Today; }

        public void completeSignin(AndroidJavaProxy signinListener)
        {
            if (!allowSign())
            {
                signinListener.Invoke("onFailure", new object[] { new AndroidJavaObject(new java.lang.Throwable("already signed in today")) });
                return;
            }
            signed = DateTime.Today;
            signinDays++;
            signinListener.Invoke("onSigninSuccess", new object[] { 0, balance });
        }

        public bool isWxLogined() { return wxLogined; }

        public string getNickName() { return RedEnvelopeSettings.NickName; }

        public int getSex() { return RedEnvelopeSettings.Sex; }

        public string getHeadUrl() { return RedEnvelopeSettings.HeadUrl; }

        public void requestLoginWechat(AndroidJavaProxy loginListener)
        {
            wxLogined = true;
            loginListener.Invoke("onLoginSuccess", new object[] { RedEnvelopeSettings.NickName, RedEnvelopeSettings.Sex, RedEnvelopeSettings.HeadUrl });
        }
    }
}

namespace java.lang
{
    [JavaClass("java.lang.Throwable")]
    public class Throwable
    {
        readonly string message;

        public Throwable(string message) { this.message = message; }

        public string getMessage() { return message; }

        /// <summary>
        /// A null message gives "java.lang.Throwable: " here, whereas Java's Throwable.toString
        /// gives just the class name when the message is null.
        /// </summary>
        public override string ToString() { return "java.lang.Throwable: " + message; }

        public string toString() { return ToString(); }
    }
}
