/*
 * Drives the red-envelope feature end to end under Host. Each test resets Host and the static
 * hooks in the constructor, logs in through Start, builds the UI components it needs with Build or
 * BuildCashOut, then calls their methods or clicks their buttons and runs Host so that answers
 * arrive. Build fills empty serialized fields through Wire with child objects, recursing into
 * brabevo components and serializable classes, so the views find every object they read. Tips,
 * popups and video places reported through RedEnvelopeBehaviour's static hooks are collected in
 * lists for the assertions. Each test instance gets its own data folder, removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using brabevo;
using com.yoloolibrary;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Mahjong.Tests.Brabevo
{
    // The Unity stand-in (Host) and the SDK wrapper keep process-wide state, so these tests run one at a time.
    [CollectionDefinition("Host", DisableParallelization = true)]
    public class HostCollection
    {
    }

    [Collection("Host")]
    public class BrabevoTests : IDisposable
    {
        /// <summary>
        /// Filled by the static hooks set in the constructor, in call order, so a test can check
        /// both which tips, popups and video places came and their sequence
        /// (InGameClaimOpensAsNormalThenAsDouble expects exactly ingaming then double).
        /// </summary>
        readonly List<string> tips = new List<string>(), popups = new List<string>(), videos = new List<string>();
        /// <summary>
        /// A new folder for each test instance; Host.DataPath is where
        /// Application.persistentDataPath and the PlayerPrefs file point, so nothing saved by one
        /// test is read by another.
        /// </summary>
        readonly string dataPath = Path.Combine(Path.GetTempPath(), "brabevo-tests-" + Guid.NewGuid().ToString("N"));

        public BrabevoTests()
        {
            Host.Reset();
            Host.DataPath = dataPath;
            Host.Rethrow = true;
            // isLogin is static, so a login left by an earlier test would otherwise carry over
            // into this one.
            RedEnvelopeBehaviour.isLogin.Value = false;
            RedEnvelopeBehaviour.OnTips = tips.Add;
            RedEnvelopeBehaviour.OnShowPopup = popups.Add;
            // Every video request is recorded and answered with true at once, without running
            // Host, so a flow that waits for an ad carries on inside the same call.
            RedEnvelopeBehaviour.OnShowVideoAds = (place, done) =>
            {
                videos.Add(place);
                done(true);
            };
        }

        public void Dispose()
        {
            Host.Reset();
            Host.Rethrow = false;
            // The folder exists only if something was written there, and it is removed together
            // with all its files.
            if (Directory.Exists(dataPath)) Directory.Delete(dataPath, true);
        }

        // The game object with RedEnvelopeBehaviour as the scene holds it, logged in to a fresh stand-in server.
        RedEnvelopeBehaviour Start(int balance = 0, bool daily = false, int signinDays = 0)
        {
            // These settings are static and are set before the component is built, so the login
            // below reads them; with DoubleEvery at 2 the second in-game claim is expected to come
            // back with multiple 2.
            RedEnvelopeSettings.Balance = balance;
            RedEnvelopeSettings.SigninDays = signinDays;
            RedEnvelopeSettings.SignedToday = false;
            RedEnvelopeSettings.WxLogined = false;
            RedEnvelopeSettings.DoubleEvery = 2;
            // A new helper each time, so nothing held by the previous test's instance is reused.
            RedEnvelopeHelper.Instance = new RedEnvelopeHelper();
            RedEnvelopeBehaviour re = null;
            Host.Build(() => re = Host.Set(new GameObject("RedEnvelope").AddComponent<RedEnvelopeBehaviour>(), "_dailyValid", daily));
            bool done = false;
            // Login answers through its callback only as Host runs, so RunUntil drives Host until
            // done turns true; a false result within the limit of 1 fails the test.
            re.Login(() => done = true);
            Assert.True(Host.RunUntil(() => done, 1));
            return re;
        }

        /// <summary>
        /// Runs inside Host.Build and hands back the component through the captured variable; more
        /// runs after Wire, so it can fill what Wire leaves null, as DailyPopup's Days list.
        /// </summary>
        static T Build<T>(Action<T> more = null) where T : Component
        {
            T c = null;
            Host.Build(() =>
            {
                c = new GameObject(typeof(T).Name).AddComponent<T>();
                Wire(c, c.transform);
                more?.Invoke(c);
            });
            return c;
        }

        // Fills the empty serialized fields with child objects, as the prefab does.
        static void Wire(object target, Transform parent)
        {
            // Only instance fields are looked at, so static fields are never filled.
            foreach (var f in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // && binds tighter than ||: a field is skipped when it is private without
                // [SerializeField], or when it already holds a value; value-type fields such as
                // int are never null once boxed, so they are always skipped.
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField)) || f.GetValue(target) != null) continue;
                var t = f.FieldType;
                // Each field to fill gets its own child named after the field, attached with
                // worldPositionStays false so it keeps its default local position and scale.
                var go = new GameObject(f.Name);
                go.transform.SetParent(parent, false);
                if (t == typeof(GameObject))
                {
                    f.SetValue(target, go);
                }
                else if (typeof(Component).IsAssignableFrom(t))
                {
                    var c = go.AddComponent(t);
                    // Only brabevo components are wired further; a Button or Text keeps its own
                    // defaults.
                    if (t.Namespace == "brabevo") Wire(c, go.transform);
                    f.SetValue(target, c);
                }
                else if (t.IsClass && t.IsDefined(typeof(SerializableAttribute)) && !t.IsGenericType)
                {
                    // A non-generic [Serializable] class is made with its parameterless
                    // constructor and its own fields are wired under the same child; generic ones
                    // such as List<T> fall to the last branch.
                    var v = Activator.CreateInstance(t);
                    Wire(v, go.transform);
                    f.SetValue(target, v);
                }
                else
                {
                    // Any other null field stays null and its unused child is removed at once, so
                    // it doesn't show up among the children later searched.
                    UnityEngine.Object.DestroyImmediate(go);
                }
            }
        }

        static CashOut BuildCashOut()
        {
            return Build<CashOut>(c =>
            {
                var select = c.GetComponentInChildren<CashOutSelectAmount>();
                // typeArray is built here by hand, one entry per WITHDRAW_MONEY_ARRAY tier in the
                // same order, so typeArray[i] is the button for tiers[i]; the cash-out test clicks
                // by that index.
                select.typeArray = RedEnvelopeBehaviour.WITHDRAW_MONEY_ARRAY.Select((m, i) =>
                {
                    var b = new GameObject("type" + i, typeof(Button), typeof(Image));
                    b.transform.SetParent(select.transform, false);
                    return new CashOutSelectAmount.WithdrawalType { root = b.GetComponent<Button>(), Choose = b.GetComponent<Image>() };
                }).ToArray();
                c.GetComponentInChildren<WithdrawalRecord>().itemPrefab.gameObject.SetActive(false);
            });
        }

        static void Click(Button b)
        {
            // Host.Click returns false when the button can't be clicked, and the message names it;
            // running 0.1 afterwards lets the handlers and any answers to them finish before the
            // next assertion.
            Assert.True(Host.Click(b.gameObject), b.name + " is not clickable");
            Host.Run(0.1f);
        }

        [Fact]
        public void LoginDeliversBalanceAndConfig()
        {
            // Balance is kept in hundredths: 1234 reads as 12.34.
            var re = Start(balance: 1234);

            Assert.True(RedEnvelopeBehaviour.isLogin.Value);
            Assert.Equal(1234, re.Balance.Value);
            Assert.Equal("12.34", re.GetBalanceText());
            Assert.Equal(RedEnvelopeSettings.Config, re.RELoginConfig.Value);
            Assert.Equal("headless", re.UmengChannel);

            // A later login, as after a failed one, answers its own callback.
            RedEnvelopeBehaviour.isLogin.Value = false;
            bool again = false;
            re.Login(() => again = true);
            Assert.True(Host.RunUntil(() => again, 1));
        }

        [Fact]
        public void InGameClaimOpensAsNormalThenAsDouble()
        {
            var re = Start(balance: 100);
            var claim = Build<RedEnvelopeClaim>();
            var dbl = Build<RedEnvelopeDouble>();
            var normal = Build<RedEnvelopeNormal>();
            bool? has = null;

            // The first in-game claim is marked isFirst with multiple 1; opening it shows only the
            // normal popup and adds its amount to the starting 100.
            re.ClaimMultipleRedEnvelope(RedEnvelopeBehaviour.MODE_IN_GAME, 1, h => has = h);
            Host.Run(0.1f);
            var first = re.claimRedEnvelopeRet;
            Assert.True(has == true && first.isFirst && first.multiple == 1);
            claim.OnShowing(RedEnvelopeBehaviour.MODE_IN_GAME);
            claim.OpenRedEnvelop();
            Host.Run(0.1f);
            Assert.Equal(new[] { "RedEnvelopeNormal" }, popups);
            Assert.Equal(100 + first.amount, re.Balance.Value);

            // The second claim comes back with multiple 2 and opens the double popup; DoubleGet
            // then credits twice its amount, so with an amount of 50 both texts read 1.00元 and the
            // balance gains 100.
            re.ClaimMultipleRedEnvelope(RedEnvelopeBehaviour.MODE_IN_GAME, 1, h => has = h);
            Host.Run(0.1f);
            var second = re.claimRedEnvelopeRet;
            Assert.True(!second.isFirst && second.multiple == 2);
            claim.OnShowing(RedEnvelopeBehaviour.MODE_IN_GAME);
            claim.OpenRedEnvelop();
            Host.Run(0.1f);
            Assert.Equal("RedEnvelopeDouble", popups.Last());
            dbl.OnShowing(null);
            Assert.Equal((second.amount * 2 / 100f).ToString("0.00") + "元", dbl.doubleAmount.text);
            dbl.DoubleGet();
            Host.Run(0.1f);
            Assert.Equal("RedEnvelopeNormal", popups.Last());
            Assert.Equal(new[] { "ingaming", "double" }, videos);
            Assert.Equal(100 + first.amount + 2 * second.amount, re.Balance.Value);
            normal.OnShowing(null);
            Assert.Equal((second.amount * 2 / 100f).ToString("0.00") + "元", normal.amount.text);
        }

        [Fact]
        public void CashOutChecksBalanceAndNameThenWithdraws()
        {
            var tiers = RedEnvelopeBehaviour.WITHDRAW_MONEY_ARRAY;
            // The balance equals tier 1 exactly, so tier 2 is refused with the not-reached
            // message, tier 1 is accepted, and the finished withdrawal leaves 0.
            var re = Start(balance: tiers[1]);
            var cashOut = BuildCashOut();
            cashOut.OnShowing(null);
            var wallet = cashOut.GetComponentInChildren<CashOutWallet>();
            Assert.Equal(re.GetBalanceText() + "元", wallet.balance.text);

            Click(wallet.btnWithdrawal);
            var select = cashOut.GetComponentInChildren<CashOutSelectAmount>();
            Click(select.typeArray[2].root);
            Click(select.btnWithdrawal);
            Assert.Equal("未达到提现金额", select.mDialog.text.text);

            // WxLogined was set false in Start, so the first press on an allowed tier goes through
            // the dialog; confirming it logs in to WeChat, and the next press opens the form.
            Click(select.typeArray[1].root);
            Click(select.btnWithdrawal);
            Click(select.mDialog.btnConfirm);
            Assert.Equal("登陆微信成功", tips.Last());
            Click(select.btnWithdrawal);

            var form = cashOut.GetComponentInChildren<CashOutWithdrawal>();
            // Submitting with an empty name is refused with a tip and the form stays open.
            Click(form.messagePanel.btnSubmit);
            Assert.Equal("真实姓名不可为空", tips.Last());
            Assert.True(form.messagePanel.root.activeSelf);

            // A name padded with spaces is accepted; the finish panel then shows the order id held
            // in applyForWithdrawalRet.
            form.messagePanel.inputName.text = " 张三 ";
            Click(form.messagePanel.btnSubmit);
            Assert.True(form.finishPanel.root.activeSelf);
            Assert.False(string.IsNullOrEmpty(form.finishPanel.order.text));
            Assert.Equal(re.applyForWithdrawalRet.orderId, form.finishPanel.order.text);
            Assert.Equal(0, re.Balance.Value);
        }

        [Fact]
        public void RecordsViewListsTheWithdrawalJustMade()
        {
            var re = Start(balance: 5000);
            bool? ok = null;
            // 300 hundredths is 3.00, which the record row must show next to the order id.
            re.ApplyForWithdrawal("张三", 300, r => ok = r);
            Host.Run(0.1f);
            Assert.True(ok);
            var cashOut = BuildCashOut();
            cashOut.OnShowing(null);

            // Exactly one Text row under content means the list holds just this withdrawal, and
            // the empty-list text stays hidden.
            Click(cashOut.GetComponentInChildren<CashOutWallet>().BtnHistory);
            var records = cashOut.GetComponentInChildren<WithdrawalRecord>();
            var rows = records.content.GetComponentsInChildren<Text>();
            Assert.Single(rows);
            Assert.Contains(re.applyForWithdrawalRet.orderId, rows[0].text);
            Assert.Contains("3.00元", rows[0].text);
            Assert.False(records.textEmpty.gameObject.activeSelf);

            // Logged out, both requests still answer: the withdrawal fails and the view says so.
            RedEnvelopeBehaviour.isLogin.Value = false;
            // No Host.Run is needed here: the refusal comes back within the call.
            re.ApplyForWithdrawal("张三", 300, r => ok = r);
            Assert.False(ok);
            records.Show();
            Assert.Equal("获取提现记录失败", records.textEmpty.text);
        }

        [Fact]
        public void DailyTiersOnlyMoveForwardAndPopupShowsStreakAndToday()
        {
            // A streak of 3 days puts Day3 at Reach and leaves Day10 at Null; setting Day3 to
            // Obtain and then the streak to 0 must not move it back.
            Start(daily: true, signinDays: 3);
            Assert.Equal(DailyCtrl.RedEnvelopeState.Reach, DailyCtrl.GetRedEnvelopeState(DailyCtrl.RedEnvelopeType.Day3));
            Assert.Equal(DailyCtrl.RedEnvelopeState.Null, DailyCtrl.GetRedEnvelopeState(DailyCtrl.RedEnvelopeType.Day10));
            DailyCtrl.SetRedEnvelopeState(DailyCtrl.RedEnvelopeType.Day3, DailyCtrl.RedEnvelopeState.Obtain);
            DailyCtrl.SigninDays.Value = 0;
            Assert.Equal(DailyCtrl.RedEnvelopeState.Obtain, DailyCtrl.GetRedEnvelopeState(DailyCtrl.RedEnvelopeType.Day3));

            // Two pass envelopes today make the count 2 shown in TodayREText.
            DailyCtrl.AddTodayRE();
            DailyCtrl.AddTodayRE();
            // Wire leaves Days null, since List<DailyDay> is generic, so more builds ten wired
            // days with index 0 for day 1: Days[2] is day 3 (checked), Days[3] day 4 (not reached
            // today), Days[9] day 10.
            var popup = Build<DailyPopup>(p => p.Days = Enumerable.Range(0, 10).Select(i =>
            {
                var day = new GameObject("day" + i).AddComponent<DailyDay>();
                day.transform.SetParent(p.transform, false);
                Wire(day, day.transform);
                return day;
            }).ToList());
            popup.OnShowing(null);
            Assert.Equal("3", popup.DayText.text);
            Assert.Equal("今日已收集2个过关红包", popup.TodayREText.text);
            Assert.True(popup.Days[2].Check.gameObject.activeSelf && popup.Days[2].RedEnvelope.gameObject.activeSelf);
            Assert.False(popup.Days[3].Check.gameObject.activeSelf);
            Assert.True(popup.Days[3].TodayUnreach.gameObject.activeSelf);
            Assert.True(popup.Days[9].RedEnvelope.gameObject.activeSelf);
        }

        [Fact]
        public void TenthPassEnvelopeOfTheDayChecksInOnce()
        {
            Start(daily: true, signinDays: 3);
            // NeedREDay + 1 envelopes, with Host run after each: reaching NeedREDay signs in once
            // (streak 3 to 4, one tip), and the extra one changes neither the streak nor the
            // count, which stays at NeedREDay.
            for (int i = 0; i < DailyCtrl.NeedREDay + 1; i++)
            {
                DailyCtrl.AddTodayRE();
                Host.Run(0.1f);
            }
            Assert.Equal(4, DailyCtrl.SigninDays.Value);
            Assert.Equal(new[] { "成功签到" }, tips);
            Assert.False(DailyCtrl.AllowSign());
            Assert.Equal(DailyCtrl.NeedREDay, DailyCtrl.GetTodayRE());
        }
    }
}
