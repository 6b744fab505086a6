using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace brabevo
{
    /// <summary>
    /// Withdrawal history: every show asks the service for the records and lists one row per
    /// record, newest first as the service returns them.
    /// </summary>
    public class WithdrawalRecord : MonoBehaviour, IView
    {
        public Text textEmpty;
        /// <summary>
        /// Inactive template row, copied under content once per record.
        /// </summary>
        public Text itemPrefab;
        public Transform content;
        public Button btnClose;
        private List<Text> rows = new List<Text>();

        private void Awake()
        {
            btnClose.onClick.AddListener(() =>
            {
                Hide();
            });
        }

        public void Show(object param = null)
        {
            gameObject.SetActive(true);
            Refresh(null, "暂无提现记录");
            RedEnvelopeBehaviour.Instance?.GetAllWithdrawalRecords((success) =>
            {
                if (success)
                {
                    Refresh(RedEnvelopeBehaviour.Instance.redEnvelopeWithdrawalRecordList?.list, "暂无提现记录");
                }
                else
                {
                    Refresh(null, "获取提现记录失败");
                }
            });
        }

        private void Refresh(List<RedEnvelopeBehaviour.RedEnvelopeWithdrawalRecord> list, string emptyText)
        {
            rows.ForEach(row => Destroy(row.gameObject));
            rows.Clear();
            textEmpty.text = emptyText;
            textEmpty.gameObject.SetActive(list == null || list.Count == 0);
            if (list == null)
            {
                return;
            }
            foreach (var record in list)
            {
                var row = Instantiate(itemPrefab, content);
                row.gameObject.SetActive(true);
                // Amounts are in cents: 500 shows as 5.00.
                row.text = $"{record.createTime}  {record.amount / 100f:0.00}元  {record.describe}\n订单号：{record.orderId}";
                rows.Add(row);
            }
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
