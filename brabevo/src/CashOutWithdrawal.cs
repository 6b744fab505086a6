/*
 * Final withdrawal step, made of two serialized sub-panels. Show receives the amount index from
 * CashOut and opens MessagePanel, which asks for a real name and submits it with the amount to
 * RedEnvelopeBehaviour.ApplyForWithdrawal. On success, FinishPanel replaces it and shows the
 * returned order id; on failure, the shared dialog shows the error. Both panels' close buttons
 * call Back to return to the amount picker, while the outer close button hides the whole CashOut
 * popup.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

using brabevo;

namespace brabevo
{
    public class CashOutWithdrawal : MonoBehaviour, IView
    {
        [System.Serializable]
        public class MessagePanel
        {
            public GameObject root;

            public Text textAmount;

            public InputField inputName;

            public Button btnSubmit;

            public int withdrawalIndex = 0;

            public Button btnClose;

            CashOutWithdrawal parent;
            /// <summary>
            /// Awake calls this before any Show; it wires the buttons and stores the parent that
            /// the submit callback and Back rely on.
            /// </summary>
            public void Init(CashOutWithdrawal parent)
            {
                this.parent = parent;
                btnSubmit.onClick.AddListener(onClickSubmit);
                btnClose.onClick.AddListener(() =>
                {
                    parent.Back();
                });
            }

            public void Show(int withdrawalIndex)
            {
                root.SetActive(true);
                this.withdrawalIndex = withdrawalIndex;
                var money = RedEnvelopeBehaviour.WITHDRAW_MONEY_ARRAY[withdrawalIndex];
                // Table amounts are divided by 100 for display, so an entry of 150 shows as 1.5.
                textAmount.text = $"提现金额：{money/100f}元";
                inputName.text = "";
            }

            void onClickSubmit()
            {
                var realName = inputName.text.Trim();
                // Trim already removed surrounding whitespace, so this rejects an empty name or
                // one made only of spaces.
                if (string.IsNullOrWhiteSpace(realName))
                {
                    RedEnvelopeBehaviour.Tips("真实姓名不可为空");
                    return;
                }

                var money = RedEnvelopeBehaviour.WITHDRAW_MONEY_ARRAY[withdrawalIndex];

                RedEnvelopeBehaviour.Instance.ApplyForWithdrawal(realName, money, (success)=> {
                    if (success)
                    {
                        root.SetActive(false);
                        parent.finishPanel.Show();

                        // The index is cast straight to RedEnvelopeType, so indices 0 to 2 mark
                        // Day3, Day10 and Day20 as Obtain; SetRedEnvelopeState ignores a state
                        // that would not raise the stored one.
                        if (RedEnvelopeBehaviour.Instance.DailyValid)
                        {
                            DailyCtrl.SetRedEnvelopeState((DailyCtrl.RedEnvelopeType)withdrawalIndex, DailyCtrl.RedEnvelopeState.Obtain);
                        }
                    }else{
                        // The error text comes from the last stored withdrawal result and may be
                        // null, leaving only the failure heading.
                        var msg = RedEnvelopeBehaviour.Instance.applyForWithdrawalRet?.error;
                        parent.mDialog.Show("提现失败\n"+ msg);
                    }
                });
            }
        }

        [System.Serializable]
        public class FinishPanel
        {
            public GameObject root;

            public Text order;

            public Text name;

            public Button btnClose;

            CashOutWithdrawal parent;
            public void Init(CashOutWithdrawal parent)
            {
                this.parent = parent;
                btnClose.onClick.AddListener(() =>
                {
                    parent.Back();
                });
            }

            public void Show()
            {
                root.gameObject.SetActive(true);
                var ret = RedEnvelopeBehaviour.Instance?.applyForWithdrawalRet;
                order.text = ret?.orderId;

                // Reads back the name just submitted from the message panel's input, which stays
                // filled until the next MessagePanel.Show.
                name.text = parent?.messagePanel?.inputName?.text;
            }

            public void Hide()
            {
                root.gameObject.SetActive(false);
            }
        }

        public MessagePanel messagePanel;

        public FinishPanel finishPanel;

        public Button btnClose;

        public Button btnRecord;

        public CashOutDialog mDialog;

        protected CashOut popupRoot;

        void Awake()
        {
            messagePanel.Init(this);
            finishPanel.Init(this);

            popupRoot = GetComponentInParent<CashOut>();

            btnClose.onClick.AddListener(() =>{
                Hide();
                popupRoot.Hide(true);
            });

            btnRecord.onClick.AddListener(()=>{
                popupRoot.ShowRecord();
            });
        }

        public void Show(object withdrawalIndex)
        {
            gameObject.SetActive(true);
            // The object parameter must hold a boxed int; any other value makes this cast throw.
            messagePanel.Show((int)withdrawalIndex);
            finishPanel.Hide();
            mDialog.Hide();
        }
         
        public void Hide()
        {
            mDialog.Hide();
            gameObject.SetActive(false);
        }

        public void Back()
        {
            Hide();
            popupRoot.ShowSelectAmount();
        }
    }
}
