/*
 * Connects a Unity game to an Android red-envelope service through a Java helper object, and lets
 * the game plug in its own ads, analytics, tips and popups through static callback slots. Awake
 * sets the singleton, builds the Java agent and registers an init listener. Login must succeed
 * before the claim, open, double, withdrawal and record calls do more than report false. Each
 * request stores the caller's callback in a field, registers one listener delegate on first use
 * and then calls the Java method. The Java reply arrives on another thread, is queued into Actions
 * under a lock, and Update runs it on the main thread, where the JSON is parsed and Balance and
 * the stored results are updated.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;

namespace brabevo
{
    //负责SDK所有操作的调用
    [DefaultExecutionOrder(-101)]
    public class RedEnvelopeBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Singleton set in Awake; RedEnvelopeClaim reads it through null-conditional calls, so it
        /// is null until this component has woken.
        /// </summary>
        public static RedEnvelopeBehaviour Instance;

        /// <summary>
        /// Holds the raw string passed to the init listener; it starts as an empty JSON object
        /// until that listener reports.
        /// </summary>
        public StringReactiveProperty REInitConfig { get; } = new StringReactiveProperty("{}");
        /// <summary>
        /// Set from the config field of a successful login reply.
        /// </summary>
        public StringReactiveProperty RELoginConfig { get; } = new StringReactiveProperty("{}");

        /// <summary>
        /// Queue of work posted from Java listener threads; every add and the drain in Update lock
        /// this same list.
        /// </summary>
        public List<Action> Actions { get; } = new List<Action>();
        /// <summary>
        /// Scratch list that Update copies the queue into, so queued actions run outside the lock
        /// and listeners can keep adding while they run.
        /// </summary>
        List<Action> tmp_actions = new List<Action>();
        
        /// <summary>
        /// Envelope types passed to the Java claim, open and double calls and to the claim popup as
        /// its show data: 0 for in-game, 1 for after passing a level.
        /// </summary>
        public static int MODE_IN_GAME { get; } = 0;
        public static int MODE_PASS { get; } = 1;
        /// <summary>
        /// Replaced in Awake by a longer list with smaller leading values when daily mode is on.
        /// </summary>
        public static int[] WITHDRAW_MONEY_ARRAY = new int[] { 10000, 15000, 20000, 30000 };

        /// <summary>
        /// Inspector switch for the daily feature: it widens the withdrawal list and makes login
        /// and the claim popup use DailyCtrl.
        /// </summary>
        [SerializeField] bool _dailyValid = false;
        /// <summary>
        /// Static and reactive so any code can observe login state; it is written only by the login
        /// reply handler.
        /// </summary>
        public static ReactiveProperty<bool> isLogin { get; } = new ReactiveProperty<bool>();
        /// <summary>
        /// Latest balance taken from the login, open, double and withdrawal replies.
        /// </summary>
        public IntReactiveProperty Balance { get; } = new IntReactiveProperty();

        private static string JAVA_CLASS = "com.yoloolibrary.RedEnvelopeHelper";
        /// <summary>
        /// Java helper instance fetched in Init from the class's static Instance field; it stays
        /// null when Valid is false.
        /// </summary>
        public static ReactiveProperty<AndroidJavaObject> agent { get; } = new ReactiveProperty<AndroidJavaObject>();
        public string APP_KEY = "YOUR_APP_KEY";
        public string CHANNEL = "toutiao";
        /// <summary>
        /// Master switch: when false, Init does nothing and every SDK method returns a default or
        /// reports false without touching agent.
        /// </summary>
        [SerializeField] bool _valid = true;
        /// <summary>
        /// When true, a successful login also calls SocialCtrl.Init.
        /// </summary>
        [SerializeField] bool _socialValid = true;

        /// <summary>
        /// Filled in Init from the Java agent; both keep "none" if those calls throw.
        /// </summary>
        public string UmengSdkVersion = "none";
        public string UmengChannel = "none";

        /// <summary>
        /// Last successful reply of each request kind, kept for UI code; RedEnvelopeClaim reads
        /// claimRedEnvelopeRet to decide whether and how to open.
        /// </summary>
        public ClaimRedEnvelopeRet claimRedEnvelopeRet;
        public OpenRedEnvelopeRet openRedEnvelopeRet;
        public DoubleRedEnvelopeRet doubleRedEnvelopeRet;
        public ApplyForWithdrawalRet applyForWithdrawalRet;
        public RedEnvelopeWithdrawalRecordList redEnvelopeWithdrawalRecordList;

        int redType = MODE_IN_GAME;
        /// <summary>
        /// Amount from the last successful open or double reply; the text helpers below format it.
        /// </summary>
        int amount = 0;

        RedEnvelopeInfo redEnvelopeInfo;
        AndroidRedEnvelopeListener agentListenter;
        /// <summary>
        /// Callbacks of the latest request of each kind. The listener delegates read these fields
        /// when the reply comes, so a second call before the reply replaces the first caller's
        /// callback.
        /// </summary>
        Action on_Login;
        Action<bool> on_ClaimMultipleRedEnvelope;
        Action<bool> on_OpenRedEnvelope;
        Action<bool> on_DoubleRedEnvelope;
        Action<bool> on_ApplyForWithdrawal;
        Action<bool> on_GetAllWithdrawalRecords;

        /// <summary>
        /// Hooks the game assigns. The setter is public but the getter private, so only the
        /// internal helper beside each hook can invoke it, and each helper does nothing while its
        /// hook is unset.
        /// </summary>
        static public Action<string, string> OnAnalyticsEvent { private get; set; }
        static internal void AnalyticsEvent(string e, string place = null)
        {
            OnAnalyticsEvent?.Invoke(e, place);
        }
        static public Action OnResumeGame { private get; set; }
        static internal void ResumeGame()
        {
            OnResumeGame?.Invoke();
        }
        static public Action OnPauseGame { private get; set; }
        static internal void PauseGame()
        {
            OnPauseGame?.Invoke();
        }
        static public Action<bool> OnSetNativeAds { private get; set; }
        static internal void ShowNativeAds(bool enable)
        {
            OnSetNativeAds?.Invoke(enable);
        }
        /// <summary>
        /// The callback receives whether the video reward was earned; RedEnvelopeClaim opens the
        /// envelope only on true.
        /// </summary>
        static public Action<string, Action<bool>> OnShowVideoAds { private get; set; }
        static internal void ShowVideoAds(string place, Action<bool> callback)
        {
            OnShowVideoAds?.Invoke(place, callback);
        }
        static public Action<string,Action> OnShowInterstitialAds { private get; set; }
        static internal void ShowInterstitialAds(string place,Action onClose = null)
        {
            OnShowInterstitialAds?.Invoke(place, onClose);
        }
        static public Action<string> OnTips { private get; set; }
        static internal void Tips(string tip)
        {
            OnTips?.Invoke(tip);
        }
        static public Action<String> OnShowPopup { private get; set; }
        static internal void ShowPopup(String popup)
        {
            OnShowPopup?.Invoke(popup);
        }
        static public Action<int, bool> OnOpenRedEnvelop { private get; set; }
        static internal void OpenRedEnvelop(int type, bool enable)
        {
            OnOpenRedEnvelop?.Invoke(type, enable);
        }
        static public Action<int, bool> OnOpenRedEnvelopRet { private get; set; }
        static internal void OpenRedEnvelopRet(int type, bool enable)
        {
            OnOpenRedEnvelopRet?.Invoke(type, enable);
        }

        public bool Valid => _valid;
        public bool DailyValid => _dailyValid;
        public bool SocialValid => _socialValid;
        /// <summary>
        /// With execution order -101 this Awake runs ahead of default-order scripts, so Instance
        /// and agent are in place when they wake.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);

            // Init runs before the DailyValid check, so the withdrawal list is swapped only after
            // the Java agent is set up.
            Init();
            if (DailyValid)
            {
                WITHDRAW_MONEY_ARRAY = new int[] { 30, 100, 500, 10000, 15000, 20000, 30000 };
            }
            AnalyticsEvent(BrabevoEvent.enterLaunchLoading);
        }

        void Update()
        {
            // The count is checked without the lock as a cheap early exit; the real copy happens
            // inside the lock.
            if (Actions.Count > 0)
            {
                tmp_actions.Clear();
                // The Java listeners add from their own thread, so the swap holds the same lock.
                lock (Actions)
                {
                    tmp_actions.AddRange(Actions);
                    Actions.Clear();
                }
                // Each action runs in its own try, so one failing reply handler is logged and does
                // not stop the rest of the batch.
                tmp_actions.ForEach(it =>
                {
                    try
                    {
                        it?.Invoke();
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                    }
                });
                tmp_actions?.Clear();
            }
        }

        /// <summary>
        /// Treats amount as hundredths and formats two decimals: amount 250 gives "2.50".
        /// </summary>
        public string GetAmountText()
        {
            return (amount / 100f).ToString("0.00");
        }

        /// <summary>
        /// Dividing by 50 shows twice the stored amount: amount 250 gives "5.00".
        /// </summary>
        public string GetDoubleAmountText()
        {
            return (amount / 50f).ToString("0.00");
        }

        /// <summary>
        /// Queries the Java agent on every call rather than using the cached Balance; it gives
        /// "0.00" when Valid is false.
        /// </summary>
        public string GetBalanceText()
        {
            return (getAccountBalance() / 100f).ToString("0.00");
        }
        
        /// <summary>
        /// Collects all ten static hooks by name, logs a warning for each one that is null, and
        /// returns false if any is unset.
        /// </summary>
        public static bool CheckAllEvent()
        {
            var es = new Dictionary<string, object>();
            es.Add(nameof(OnAnalyticsEvent), OnAnalyticsEvent);
            es.Add(nameof(OnResumeGame), OnResumeGame);
            es.Add(nameof(OnPauseGame), OnPauseGame);
            es.Add(nameof(OnSetNativeAds), OnSetNativeAds);
            es.Add(nameof(OnShowVideoAds), OnShowVideoAds);
            es.Add(nameof(OnShowInterstitialAds), OnShowInterstitialAds);
            es.Add(nameof(OnTips), OnTips);
            es.Add(nameof(OnShowPopup), OnShowPopup);
            es.Add(nameof(OnOpenRedEnvelop), OnOpenRedEnvelop);
            es.Add(nameof(OnOpenRedEnvelopRet), OnOpenRedEnvelopRet);
            var ret = true;
            foreach (var kv in es)
            {
                if (kv.Value == null)
                {
                    ret = false;
                    Debug.LogWarning(kv.Key + " is null !");
                }
            }
            return ret;
        }

        void Init()
        {
            // Without this guard the AndroidJavaClass lookup would run even when the SDK is
            // switched off.
            if (!this.Valid)
                return;

            var jc = new AndroidJavaClass(JAVA_CLASS);
            agent.Value = jc.GetStatic<AndroidJavaObject>("Instance");
            agentListenter = new AndroidRedEnvelopeListener();
            // On a freshly created listener this is always null, so the init handler is assigned
            // here exactly once per Init.
            if (agentListenter.on_initializeListener_onFinished == null)
            {
                agentListenter.on_initializeListener_onFinished = (string config) =>
                {
                    // Runs on the Java thread, so it only queues; the print and the REInitConfig
                    // update happen later in Update on the main thread.
                    lock (Actions) Actions.Add(() =>
                    {
                        print($"BRABEVO SDK初始化成功 {config}");
                        REInitConfig.Value = config;
                    });
                };
            }
            // The proxy is handed to the Java side so it can call initializeListener_onFinished
            // and the other listener methods back.
            agent.Value.Call("initialize", new object[] { agentListenter });

            // Version and channel lookups are wrapped so a failure there is only logged and does
            // not abort Awake.
            try
            {
                UmengSdkVersion = agent.Value.Call<string>("getUmengSdkVersion");
                UmengChannel = agent.Value.Call<string>("getUmengChannel");
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        /// <summary>
        /// The callback runs at once when the SDK is off or already logged in; otherwise it runs
        /// from the queued reply on both success and failure, so callers must read isLogin
        /// themselves.
        /// </summary>
        public void Login(Action callback)
        {
            if (!this.Valid)
            {
                callback?.Invoke();
                return;
            }
            if (isLogin.Value)
            {
                callback?.Invoke();
                return;
            }

            // The handler is registered once and calls the callback of the latest call.
            on_Login = callback;
            if (agentListenter.on_redEnvelopeTools_onLogin == null)
            {
                agentListenter.on_redEnvelopeTools_onLogin = (ret) =>
                {
                    lock (Actions) Actions.Add(() =>
                    {
                        print("RE Login Calback");
                        var retInfo = JsonUtility.FromJson<RedEnvelopeInfo>(ret);
                        // A non-null error marks failure: isLogin is set false and the callback
                        // still runs.
                        if (retInfo.error != null)
                        {
                            print($"RE登录失败 {retInfo.error}");
                            isLogin.Value = false;
                            on_Login?.Invoke();
                            return;
                        }

                        print($"RE登录成功 \n{ret}");
                        isLogin.Value = true;
                        // The info, config and balance are stored before DailyCtrl and SocialCtrl
                        // are initialised, and the callback runs last, so it sees the whole
                        // logged-in state.
                        redEnvelopeInfo = retInfo;
                        RELoginConfig.Value = retInfo.config;
                        Balance.Value = redEnvelopeInfo.balance;
                        if (DailyValid)
                        {
                            DailyCtrl.Init();
                        }
                        if (SocialValid)
                        {
                            SocialCtrl.Init();
                        }
                        on_Login?.Invoke();
                    });
                };
            }
            agent.Value.Call("RedEnvelopeToolsLogin");
        }

        public int getAccountBalance()
        {
            if (!this.Valid)
                return 0;
            // Not cached: each call crosses into Java.
            return agent.Value.Call<int>("getAccountBalance");
        }

        public bool isEnabled()
        {
            if (!this.Valid)
                return false;
            return agent.Value.Call<bool>("isEnabled");
        }

        public bool canShowInterstitial(string place)
        {
            if (!this.Valid)
                return false;
            // The answer is logged and returned as is; it is false whenever the SDK is off.
            var ret = agent.Value.Call<bool>("canShowInterstitial", new object[] { place });
            Debug.Log($"canShowInterstitial:{ret}");
            return ret;
        }

        /// <summary>
        /// Asks the service whether an envelope of this type is available at this level. Early
        /// exits invoke callback directly, so it must not be null. The callback gets true only for
        /// an error-free reply with hasRe, which is also kept in claimRedEnvelopeRet for the popup.
        /// </summary>
        public void ClaimMultipleRedEnvelope(int type, int level, Action<bool> callback)
        {
            print("ClaimMultipleRedEnvelope Begin");
            if (!this.Valid)
            {
                callback.Invoke(false);
                return;
            }
            if (!isLogin.Value || !isEnabled())
            {
                callback.Invoke(false);
                return;
            }

            on_ClaimMultipleRedEnvelope = callback;
            if (agentListenter.on_claimMultipleRedEnvelope == null)
            {
                agentListenter.on_claimMultipleRedEnvelope = (ret) =>
                {
                    lock (Actions) Actions.Add(() =>
                    {
                        Debug.LogFormat("claimMultipleRedEnvelope type:{0} level:{1} json:{2}", type, level, ret);
                        var retInfo = JsonUtility.FromJson<ClaimRedEnvelopeRet>(ret);
                        // An error reply is shown as a tip; an error-free reply with hasRe false
                        // reports false without a tip.
                        if (retInfo.error == null && retInfo.hasRe)
                        {
                            claimRedEnvelopeRet = retInfo;
                            on_ClaimMultipleRedEnvelope?.Invoke(true);
                        }
                        else
                        {
                            if (retInfo.error != null)
                            {
                                Tips(retInfo.error);
                            }
                            on_ClaimMultipleRedEnvelope?.Invoke(false);
                        }
                    });
                };
            }
            redType = type;
            agent.Value.Call("claimMultipleRedEnvelope", type, level, "");
        }

        /// <summary>
        /// Opens the envelope found by the last claim. On success, amount and Balance take the
        /// reply's values before the callback runs, so the callback can already read them.
        /// </summary>
        public void OpenRedEnvelope(int type, Action<bool> callback)
        {
            print("OpenRedEnvelope Begin");
            if (!this.Valid)
            {
                callback.Invoke(false);
                return;
            }
            if (!isLogin.Value || !isEnabled())
            {
                callback.Invoke(false);
                return;
            }
            print("OpenRedEnvelope Step");

            // Cleared first, so a failed open leaves no result from an earlier envelope.
            openRedEnvelopeRet = null;
            on_OpenRedEnvelope = callback;
            if (agentListenter.on_openRedEnvelope == null)
            {
                agentListenter.on_openRedEnvelope = (ret) =>
                {
                    lock (Actions) Actions.Add(() =>
                    {
                        Debug.LogFormat("openRedEnvelope {0}", ret);
                        // Parsing is wrapped so a malformed reply still reports false to the
                        // caller instead of only being logged by Update's catch.
                        try
                        {
                            var retInfo = JsonUtility.FromJson<OpenRedEnvelopeRet>(ret);
                            if (retInfo.error == null)
                            {
                                openRedEnvelopeRet = retInfo;
                                amount = openRedEnvelopeRet.amount;
                                Balance.Value = openRedEnvelopeRet.balance;
                                on_OpenRedEnvelope?.Invoke(true);
                            }
                            else
                            {
                                Tips(retInfo.error);
                                on_OpenRedEnvelope?.Invoke(false);
                            }

                        }
                        catch (Exception e)
                        {
                            on_OpenRedEnvelope?.Invoke(false);
                            Debug.LogError($"{ret} {e}");
                        }
                    });
                };
            }
            agent.Value.Call("openRedEnvelope", type);
        }

        /// <summary>
        /// Same flow as OpenRedEnvelope. On success, amount is replaced by the double reply's
        /// amount, which is what GetAmountText then shows.
        /// </summary>
        public void DoubleRedEnvelope(int type, Action<bool> callback)
        {
            if (!this.Valid)
            {
                callback.Invoke(false);
                return;
            }
            print("DoubleRedEnvelope Begin");
            if (!isLogin.Value || !isEnabled())
            {
                callback.Invoke(false);
                return;
            }
            on_DoubleRedEnvelope = callback;
            if (agentListenter.on_doubleRedEnvelope == null)
            {
                agentListenter.on_doubleRedEnvelope = (ret) =>
                {
                    lock (Actions) Actions.Add(() =>
                    {
                        Debug.LogFormat("doubleRedEnvelope {0}", ret);
                        var retInfo = JsonUtility.FromJson<DoubleRedEnvelopeRet>(ret);
                        if (retInfo.error == null)
                        {
                            doubleRedEnvelopeRet = retInfo;
                            amount = doubleRedEnvelopeRet.amount;
                            Balance.Value = doubleRedEnvelopeRet.balance;

                            on_DoubleRedEnvelope?.Invoke(true);
                        }
                        else
                        {
                            Tips(retInfo.error);
                            on_DoubleRedEnvelope?.Invoke(false);
                        }
                    });
                };
            }
            agent.Value.Call("doubleRedEnvelope", type);
        }

        /// <summary>
        /// Passes name and amount straight to Java; a successful reply updates only
        /// applyForWithdrawalRet and Balance.
        /// </summary>
        public void ApplyForWithdrawal(string name, int amount, Action<bool> callback)
        {
            if (!this.Valid)
            {
                callback.Invoke(false);
                return;
            }
            print("ApplyForWithdrawal Begin");
            if (!isLogin.Value || !isEnabled())
            {
                callback.Invoke(false);
                return;
            }
            on_ApplyForWithdrawal = callback;
            if (agentListenter.on_applyForWithdrawal == null)
            {
                agentListenter.on_applyForWithdrawal = (ret) =>
                {
                    lock (Actions) Actions.Add(() =>
                    {
                        Debug.LogFormat("applyForWithdrawal {0}", ret);
                        var retInfo = JsonUtility.FromJson<ApplyForWithdrawalRet>(ret);
                        if (retInfo.error == null)
                        {
                            applyForWithdrawalRet = retInfo;
                            Balance.Value = applyForWithdrawalRet.balance;

                            on_ApplyForWithdrawal?.Invoke(true);
                        }
                        else
                        {
                            Tips(retInfo.error);
                            on_ApplyForWithdrawal?.Invoke(false);
                        }
                    });
                };
            }
            agent.Value.Call("applyForWithdrawal", name, amount);
        }

        /// <summary>
        /// A successful reply replaces redEnvelopeWithdrawalRecordList whole. A failure logs the
        /// error text and shows a fixed tip instead of it.
        /// </summary>
        public void GetAllWithdrawalRecords(Action<bool> callback)
        {
            if (!this.Valid)
            {
                callback.Invoke(false);
                return;
            }
            print("GetAllWithdrawalRecords Begin");
            if (!isLogin.Value || !isEnabled())
            {
                callback.Invoke(false);
                return;
            }
            on_GetAllWithdrawalRecords = callback;
            if (agentListenter.on_getAllWithdrawalRecords == null)
            {
                agentListenter.on_getAllWithdrawalRecords = (ret) =>
                {
                    lock (Actions) Actions.Add(() =>
                    {
                        Debug.LogFormat("getAllWithdrawalRecords {0}", ret);
                        var retInfo = JsonUtility.FromJson<RedEnvelopeWithdrawalRecordList>(ret);
                        if (retInfo.error == null)
                        {
                            redEnvelopeWithdrawalRecordList = retInfo;
                            on_GetAllWithdrawalRecords?.Invoke(true);
                        }
                        else
                        {
                            Debug.LogWarning(retInfo.error);
                            Tips($"提现失败!");
                            on_GetAllWithdrawalRecords?.Invoke(false);
                        }
                    });
                };
            }
            agent.Value.Call("getAllWithdrawalRecords", 1, 100);
        }

        #region  event part
        /// <summary>
        /// Base of every reply type, so each handler can test error; a null error is treated as
        /// success.
        /// </summary>
        [Serializable]
        public class BaseRet
        {
            public string error = null;
        }

        [Serializable]
        public class ClaimRedEnvelopeRet : BaseRet
        {
            public bool hasRe;
            public int amount;
            public int multiple; // 红包倍数: 1, 2
            public bool isFirst; // 广告视频可跳过
            public int remaining; // 剩余个数
        }

        [Serializable]
        public class OpenRedEnvelopeRet : BaseRet
        {
            public int amount;
            public int balance;
        }

        [Serializable]
        public class DoubleRedEnvelopeRet : BaseRet
        {
            public int amount;
            public int balance;
        }

        [Serializable]
        public class ApplyForWithdrawalRet : BaseRet
        {
            public string orderId;
            public int balance;
        }

        [Serializable]
        public class RedEnvelopeWithdrawalRecord : BaseRet
        {
            public int amount;
            public string describe;
            public string orderId;
            public long status;
            public string createTime;
        }

        [Serializable]
        public class RedEnvelopeWithdrawalRecordList : BaseRet
        {
            public List<RedEnvelopeWithdrawalRecord> list;
        }

        [Serializable]
        public class RedEnvelopeInfo : BaseRet
        {
            public bool isEnabled;
            public bool hasUnopend;
            public int balance;
            public string config = "{}";
        }

        /// <summary>
        /// Implements the Java listener interface. The Java side calls these private methods on its
        /// own thread, and each forwards the reply string to its delegate when one is set.
        /// </summary>
        public class AndroidRedEnvelopeListener : AndroidJavaProxy
        {
            /// <summary>
            /// The interface name given here must match the Java interface the agent expects in
            /// initialize.
            /// </summary>
            public AndroidRedEnvelopeListener() : base("com.yoloolibrary.RedEnvelopeListener")
            {
            }

            public Action<string> on_initializeListener_onFinished { get; set; }

            public Action<string> on_redEnvelopeTools_onLogin { get; set; }
            public Action<string> on_claimMultipleRedEnvelope { get; set; }
            public Action<string> on_openRedEnvelope { get; set; }
            public Action<string> on_doubleRedEnvelope { get; set; }
            public Action<string> on_applyForWithdrawal { get; set; }
            public Action<string> on_getAllWithdrawalRecords { get; set; }

            /// <summary>
            /// Method names must match the Java interface methods, because AndroidJavaProxy
            /// resolves incoming calls by name.
            /// </summary>
            void initializeListener_onFinished(string config)
            {
                on_initializeListener_onFinished?.Invoke(config);
            }

            void redEnvelopeTools_onLogin(string ret)
            {
                on_redEnvelopeTools_onLogin?.Invoke(ret);
            }
            void claimMultipleRedEnvelope(string ret)
            {
                on_claimMultipleRedEnvelope?.Invoke(ret);
            }
            void openRedEnvelope(string ret)
            {
                on_openRedEnvelope?.Invoke(ret);
            }
            void doubleRedEnvelope(string ret)
            {
                on_doubleRedEnvelope?.Invoke(ret);
            }
            void applyForWithdrawal(string ret)
            {
                on_applyForWithdrawal?.Invoke(ret);
            }
            void getAllWithdrawalRecords(string ret)
            {
                on_getAllWithdrawalRecords?.Invoke(ret);
            }

        }
        #endregion
    }
}
