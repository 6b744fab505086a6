// Stand-in for SuperScrollView's LoopListView2 (headless, horizontal, one item a page): items are made
// from named prefabs (the scene lists them) through the item callback and laid side by side; the list
// glides to a snap target each frame and reports when the item nearest the viewport centre changes.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SuperScrollView
{
    public enum ItemCornerEnum
    {
        LeftBottom,
        LeftTop,
        RightTop,
        RightBottom
    }

    public class LoopListViewInitParam
    {
        public float mSnapVecThreshold = 145;

        public static LoopListViewInitParam CopyDefaultInitParam()
        {
            return new LoopListViewInitParam();
        }
    }

    public class LoopListViewItem2 : MonoBehaviour
    {
        internal string prefabName;

        public int ItemIndex { get; internal set; } = -1;

        public bool IsInitHandlerCalled { get; set; }
    }

    public class LoopListView2 : MonoBehaviour
    {
        /// <summary>Item prefabs; NewListViewItem picks one by its object name.</summary>
        public List<GameObject> itemPrefabs = new List<GameObject>();

        /// <summary>
        /// This is never invoked, because this stub handles no drag events; SuperScrollView calls
        /// it when a drag ends.
        /// </summary>
        public System.Action mOnEndDragAction;
        public Action<LoopListView2, LoopListViewItem2> mOnSnapNearestChanged;

        private Func<LoopListView2, int, LoopListViewItem2> onGetItemByIndex;
        private LoopListViewInitParam initParam;
        private readonly Dictionary<int, LoopListViewItem2> shown = new Dictionary<int, LoopListViewItem2>();
        private readonly List<LoopListViewItem2> pool = new List<LoopListViewItem2>();
        private int itemCount;
        /// <summary>
        /// The scroll offset lives only in this field. The ScrollRect's content is never moved or
        /// read, so dragging the ScrollRect does not move the items; SuperScrollView scrolls by
        /// moving that content.
        /// </summary>
        private float contentX;
        private int snapTarget = -1;

        public int CurSnapNearestItemIndex { get; private set; } = -1;

        public ScrollRect ScrollRect => GetComponent<ScrollRect>();

        public void InitListView(int itemTotalCount, Func<LoopListView2, int, LoopListViewItem2> onGetItemByIndex, LoopListViewInitParam initParam = null)
        {
            this.onGetItemByIndex = onGetItemByIndex;
            this.initParam = initParam ?? LoopListViewInitParam.CopyDefaultInitParam();
            SetListItemCount(itemTotalCount, true);
        }

        public void SetListItemCount(int itemCount, bool resetPos = true)
        {
            this.itemCount = itemCount;
            if (resetPos)
            {
                contentX = 0;
            }
            CurSnapNearestItemIndex = -1;
            RefreshAllShownItem();
        }

        /// <summary>
        /// Asks the callback again for every item; the old item objects are kept for reuse.
        /// </summary>
        public void RefreshAllShownItem()
        {
            foreach (var item in shown.Values)
            {
                item.gameObject.SetActive(false);
                pool.Add(item);
            }
            shown.Clear();
            // The callback is asked for every index from 0 to itemCount-1, and each returned item
            // stays shown, so all items exist at once. SuperScrollView creates and keeps only the
            // items that fall inside the viewport.
            for (int i = 0; i < itemCount; i++)
            {
                var item = onGetItemByIndex?.Invoke(this, i);
                if (item == null)
                {
                    continue;
                }
                pool.Remove(item);
                item.ItemIndex = i;
                shown[i] = item;
            }
            Layout();
        }

        public LoopListViewItem2 NewListViewItem(string itemPrefabName)
        {
            var item = pool.Find(it => it.prefabName == itemPrefabName);
            if (item == null)
            {
                var prefab = itemPrefabs.Find(p => p != null && p.name == itemPrefabName);
                if (prefab == null)
                {
                    // An unknown prefab name throws here, whereas SuperScrollView's
                    // NewListViewItem returns null.
                    throw new ArgumentException("No item prefab named " + itemPrefabName);
                }
                var go = Instantiate(prefab, transform);
                go.name = itemPrefabName;
                item = go.GetComponent<LoopListViewItem2>() ?? go.AddComponent<LoopListViewItem2>();
                item.prefabName = itemPrefabName;
            }
            pool.Remove(item);
            item.gameObject.SetActive(true);
            return item;
        }

        public LoopListViewItem2 GetShownItemByItemIndex(int index)
        {
            return shown.TryGetValue(index, out var item) ? item : null;
        }

        public void SetSnapTargetItemIndex(int index)
        {
            snapTarget = itemCount == 0 ? -1 : Mathf.Clamp(index, 0, itemCount - 1);
        }

        public void ClearSnapData()
        {
            snapTarget = -1;
        }

        /// <summary>
        /// A corner of the item in viewport space: x from the viewport's left edge, y from its top.
        /// </summary>
        public Vector3 GetItemCornerPosInViewPort(LoopListViewItem2 item, ItemCornerEnum corner)
        {
            float left = item.ItemIndex * ItemWidth + contentX;
            float x = corner == ItemCornerEnum.LeftTop || corner == ItemCornerEnum.LeftBottom ? left : left + ItemWidth;
            float y = corner == ItemCornerEnum.LeftTop || corner == ItemCornerEnum.RightTop ? 0 : -ItemHeight;
            return new Vector3(x, y, 0);
        }

        private float ItemWidth => Size(shown.Count > 0 ? FirstShown.transform : transform).x;

        private float ItemHeight => Size(shown.Count > 0 ? FirstShown.transform : transform).y;

        private LoopListViewItem2 FirstShown
        {
            get
            {
                foreach (var item in shown.Values)
                {
                    return item;
                }
                return null;
            }
        }

        private static Vector2 Size(Transform t)
        {
            return t is RectTransform rt ? rt.rect.size : new Vector2(100, 100);
        }

        private static Vector2 Pivot(Transform t)
        {
            return t is RectTransform rt ? rt.pivot : new Vector2(0.5f, 0.5f);
        }

        private float TargetX(int index)
        {
            float viewWidth = Size(transform).x;
            return -(index * ItemWidth + ItemWidth / 2 - viewWidth / 2);
        }

        private void Update()
        {
            if (itemCount == 0)
            {
                return;
            }
            var scroll = ScrollRect;
            float speed = scroll != null ? Mathf.Abs(scroll.velocity.x) : 0;
            // A slow list with no target settles on the nearest item.
            if (snapTarget < 0 && CurSnapNearestItemIndex >= 0 && speed < initParam.mSnapVecThreshold
                && contentX != TargetX(CurSnapNearestItemIndex))
            {
                snapTarget = CurSnapNearestItemIndex;
            }
            if (snapTarget >= 0)
            {
                float target = TargetX(snapTarget);
                contentX += (target - contentX) * Mathf.Min(1, Time.deltaTime * 10);
                if (Mathf.Abs(target - contentX) < 0.5f)
                {
                    contentX = target;
                    snapTarget = -1;
                }
            }
            Layout();
        }

        /// <summary>
        /// Places the items and reports a new nearest item.
        /// </summary>
        private void Layout()
        {
            // Viewport x runs from the list's left edge; local x is measured from each pivot.
            float viewLeft = -Size(transform).x * Pivot(transform).x;
            foreach (var pair in shown)
            {
                float left = pair.Key * ItemWidth + contentX;
                pair.Value.transform.localPosition = new Vector3(viewLeft + left + ItemWidth * Pivot(pair.Value.transform).x, 0, 0);
            }
            if (itemCount == 0)
            {
                return;
            }
            float viewCentre = Size(transform).x / 2;
            int nearest = Mathf.Clamp(Mathf.FloorToInt((viewCentre - contentX) / ItemWidth), 0, itemCount - 1);
            if (nearest != CurSnapNearestItemIndex)
            {
                CurSnapNearestItemIndex = nearest;
                var item = GetShownItemByItemIndex(nearest);
                if (item != null)
                {
                    mOnSnapNearestChanged?.Invoke(this, item);
                }
            }
        }
    }
}
