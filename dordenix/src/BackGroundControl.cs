/*
 * Swaps the background image whenever the current chapter changes, cycling through the texture
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using dordenix.Mahjong.Data;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

public class BackGroundControl : MonoBehaviour
{
    public List<Texture2D> backGrounds;
    public RawImage backGround;

    private void Awake()
    {
        GameData.Instance.CurrChapter.Subscribe(chapter =>
        {
            // Negative chapters use the first texture; chapter 5 with three textures picks index
            // 2.
            backGround.texture = backGrounds[Mathf.Max(0, chapter) % backGrounds.Count];
        });
    }
}
