/*
 * Lets the player pick a withdrawal amount and checks it before moving on. Each type button stores
 * its index in currIndex and redraws the selection marks. The withdraw button compares that entry
 * of the amount table with the account balance, then requires a social login, and only then hides
 * itself and asks the parent CashOut to show the withdrawal form. While enabled, it subscribes to
 * the login avatar URL and downloads the picture into mHead; disabling drops that subscription.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UniRx;

namespace brabevo
{
    public class CashOutSelectAmount : MonoBehaviour, IView
    {
        public Text balance;

        public WithdrawalType[] typeArray;

        public Button btnWithdrawal;

        public Button btnClose;

        public CashOutDialog mDialog;

        public Image mHead;

        [Serializable]
        public struct WithdrawalType
        {
            public Button root;

            public Image Choose;
        }

        /// <summary>
        /// Index into both typeArray and the withdrawal amount table; reset to 0 each time the view
        /// is enabled.
        /// </summary>
        protected int currIndex = 0;

        private CashOut root;

        /// <summary>
        /// Subscription to the avatar URL stream, created by LoadHead in OnEnable and disposed in
        /// OnDisable so re-enabling does not stack subscriptions.
        /// </summary>
        private IDisposable WXHead;

        void Awake()
        {
            root = GetComponentInParent<CashOut>();
            btnClose.onClick.AddListener(() =>
            {
                Hide();
                root.Hide(true);
            });

            btnWithdrawal.onClick.AddListener(() =>
            {
                onClickWithdrawal();
            });

            for (var i = 0; i < typeArray.Length; i++)
            {
                // Copy the loop variable so each listener captures its own index rather than the
                // final value of i.
                int index = i;
                typeArray[i].root.onClick.AddListener(() =>
                {
                    currIndex = index;
                    onClickType(index);
                });
            }
        }

        protected virtual void onClickType(int index)
        {
            SelectTypeRefresh();
        }

        protected virtual void onClickWithdrawal()
        {
            var money = RedEnvelopeBehaviour.WITHDRAW_MONEY_ARRAY[currIndex];

            var balance = RedEnvelopeBehaviour.Instance?.getAccountBalance();
            if (balance < money)
            {
                mDialog.Show("未达到提现金额");
                return;
            }

            if (!SocialCtrl.IsLogin)
            {
                // The confirm action only starts the login and shows a tip with the result; it
                // does not retry the withdrawal, so the player must press withdraw again.
                mDialog.Show("未登陆微信,无法提现. \n点击确认登陆.", () =>{
                    SocialCtrl.Login((ret) =>
                    {
                        if (ret){
                            RedEnvelopeBehaviour.Tips("登陆微信成功");
                        }else {
                            RedEnvelopeBehaviour.Tips("登陆微信失败"); 
                        }
                    });
                });
                return;
            }

            Hide();
            root.ShowWithdrawal(currIndex);
        }

        public void Show(object param = null)
        {
            gameObject.SetActive(true);
        }

        void LoadHead()
        {
            // lastUrl lives in the closure, so repeats of the same URL are ignored within one
            // subscription; the next enable creates a fresh closure and downloads again.
            var lastUrl = "";
            WXHead = SocialCtrl.HeadUrl.Subscribe((url)=>{
                if (mHead == null) {
                    return;
                }
                if (string.IsNullOrEmpty(url)) {
                    return;
                }
                // Only URLs containing this host fragment are loaded; any other URL leaves the
                // current image unchanged.
                if (!url.Contains("qlogo.cn")) {
                    return;
                }
                if (lastUrl == url) {
                    return;
                }

                lastUrl = url;
                StartCoroutine(GetWXHead(url));
                
            });
        }

        IEnumerator GetWXHead(string url)
        {
            // Substring drops the final '0' and appends '64', so '.../abc/0' becomes '.../abc/64'.
            if (url.EndsWith("/0"))
            {
                url = url.Substring(0, url.Length-1) + "64";
            }
            // The using declaration disposes the request when the coroutine ends, after either
            // branch.
            using var request = UnityWebRequestTexture.GetTexture(url);
            yield return request.SendWebRequest();
            if (request.isNetworkError || request.isHttpError)
            {
                Debug.Log(request.error);
            }
            else
            {
                var texture = DownloadHandlerTexture.GetContent(request);
                // The sprite covers the whole texture with a centered pivot; white color shows it
                // untinted.
                mHead.sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                mHead.color = Color.white;
            }
        }

        public void Hide()
        {
            mDialog.Hide();
            gameObject.SetActive(false);
        }

        protected virtual void OnEnable()
        {
            // Each opening refreshes the balance text and resets the selection to the first amount
            // before redrawing the marks.
            balance.text = RedEnvelopeBehaviour.Instance?.GetBalanceText();
            mDialog.Hide();
            currIndex = 0;
            SelectTypeRefresh();
            LoadHead();
        }

        void OnDisable() {
            WXHead?.Dispose();
            WXHead = null;
        }

        private void SelectTypeRefresh()
        {
            for (int i = 0; i < typeArray.Length; i++)
            {
                typeArray[i].Choose.enabled = currIndex == i;
            }
        }
    }
}
