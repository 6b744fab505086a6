/*
 * Shows a chapter's levels as horizontally snapping pages of six, with arrow buttons and page
 * dots. Show sets the page count from the current chapter and snaps to the current level's page.
 * That count is held in mPageCount, which page building, dots and arrows all read, so no page
 * exists before Show runs. OnEndDrag chooses the snap target, and each change of nearest page
 * refreshes the dots and arrows.
 */
using System;
using System.Collections.Generic;
using Gdx;
using SuperScrollView;
using dordenix.Mahjong.Data;
using UnityEngine;
using UnityEngine.UI;

namespace dordenix.Mahjong.UI
{
public class LevelScrollView : MonoBehaviour
{
    public const int PER_PAGE_NUM = 6;
    
    public LoopListView2 mLoopListView;
    public Transform TurnPageParent;
    public List<Image> TurnPages;
    public Button mLeftButton;
    public Button mRightButton;
    
    private Sprite TurnOn;
    private Sprite TurnOff;

    /// <summary>
    /// Set only by Show; it stays 0 until then, so OnGetItemByIndex builds no pages.
    /// </summary>
    private int mPageCount;
    
    protected void Awake()
    {
        TurnOn = TurnPages?.get(0)?.sprite;
        TurnOff = TurnPages?.get(1)?.sprite;
        
        LoopListViewInitParam initParam = LoopListViewInitParam.CopyDefaultInitParam();
        initParam.mSnapVecThreshold = 99999f;
        mLoopListView.mOnEndDragAction = OnEndDrag;
        mLoopListView.mOnSnapNearestChanged = OnSnapNearestChanged;
        mLoopListView.InitListView(2, OnGetItemByIndex, initParam);
        mLeftButton.onClick.AddListener(() =>
        {
            mLoopListView.SetSnapTargetItemIndex(mLoopListView.CurSnapNearestItemIndex - 1);
        });
        mRightButton.onClick.AddListener(() =>
        {
            mLoopListView.SetSnapTargetItemIndex(mLoopListView.CurSnapNearestItemIndex + 1);
        });
    }

    public void Show()
    {
        var cur = GameData.Instance.CurrChapterData.Value;
        if (cur == null) return;
        
        // Rounds up so a partial page still gets a page: 13 levels give 13/6 = 2.17, so 3 pages,
        // and no levels give 0.
        int pageCount = Mathf.CeilToInt(cur.levels.Count * 1f / PER_PAGE_NUM);
        mPageCount = pageCount;
        mLoopListView.SetListItemCount(pageCount, false);
        mLoopListView.RefreshAllShownItem();
        // Integer division, so level 13 falls on page 2.
        int curPage = GameData.Instance.CurrLevel.Value / PER_PAGE_NUM;
        mLoopListView.SetSnapTargetItemIndex(curPage);
    }

    private void OnEndDrag()
    {
        float dragVelocity = mLoopListView.ScrollRect.velocity.x;
        int curSnapIndex = mLoopListView.CurSnapNearestItemIndex;
        LoopListViewItem2 item = mLoopListView.GetShownItemByItemIndex(curSnapIndex);
        if (item == null)
        {
            mLoopListView.ClearSnapData();
            return;
        }
        // Slow releases snap back to the nearest page.
        if (Mathf.Abs(dragVelocity) < 50f)
        {
            mLoopListView.SetSnapTargetItemIndex(curSnapIndex);
            return;
        }
        Vector3 pos = mLoopListView.GetItemCornerPosInViewPort(item, ItemCornerEnum.LeftTop);
        // Uses the nearest page's left-top corner x in the viewport. Positive velocity moves back
        // a page only when that corner is right of 0, and negative velocity moves forward only
        // when it is left of 0; otherwise the page stays. At exactly 0, either direction moves one
        // page.
        if (pos.x > 0)
        {
            if (dragVelocity > 0)
                mLoopListView.SetSnapTargetItemIndex(curSnapIndex - 1);
            else
                mLoopListView.SetSnapTargetItemIndex(curSnapIndex - 0);
        }
        else if (pos.x < 0)
        {
            if (dragVelocity > 0)
                mLoopListView.SetSnapTargetItemIndex(curSnapIndex + 0);
            else
                mLoopListView.SetSnapTargetItemIndex(curSnapIndex + 1);
        }
        else
        {
            if (dragVelocity > 0)
                mLoopListView.SetSnapTargetItemIndex(curSnapIndex - 1);
            else
                mLoopListView.SetSnapTargetItemIndex(curSnapIndex + 1);
        }
    }

    private void UpdateAllDots()
    {
        int index = mLoopListView.CurSnapNearestItemIndex;
        int i = 0;
        // Reuses existing dots and hides those past the page count. The current page's dot is 52
        // by 52 with the on sprite, and the rest are 28 by 28.
        for (; i < TurnPageParent.childCount; i++)
        {
            var child = TurnPageParent.GetChild(i);
            child.GetComponent<Image>().sprite = index == i ? TurnOn : TurnOff;
            child.GetComponent<RectTransform>().sizeDelta = index == i ? new Vector2(52, 52) : new Vector2(28, 28);
            child.gameObject.SetActive(i < mPageCount);
        }
        // Clones the first dot for each page still lacking one, so the parent needs at least one
        // child.
        for (; i < mPageCount; i++)
        {
            var child = Instantiate(TurnPageParent.GetChild(0), TurnPageParent);
            child.GetComponent<Image>().sprite = index == i ? TurnOn : TurnOff;
            child.GetComponent<RectTransform>().sizeDelta = index == i ? new Vector2(52, 52) : new Vector2(28, 28);
        }
    }
    
    private void OnSnapNearestChanged(LoopListView2 listView, LoopListViewItem2 item)
    {
        UpdateAllDots();
        // Hides the left arrow on the first page and the right arrow on the last.
        mLeftButton.gameObject.SetActive(item.ItemIndex > 0);
        mRightButton.gameObject.SetActive(item.ItemIndex < mPageCount - 1);
    }

    LoopListViewItem2 OnGetItemByIndex(LoopListView2 listView, int pageIndex)
    {
        // Returns null for indexes outside 0 to mPageCount - 1, which ends the list there.
        if (pageIndex < 0 || pageIndex >= mPageCount)
            return null;
        LoopListViewItem2 item = null;
        try
        {
            item = listView.NewListViewItem("LevelsPage");
            LevelPage itemScript = item.GetComponent<LevelPage>();
            if (item.IsInitHandlerCalled == false)
                item.IsInitHandlerCalled = true;
            itemScript.SetData(pageIndex);
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
        return item;
    }
}
}
