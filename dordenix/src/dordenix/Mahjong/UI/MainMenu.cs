/*
 * The main menu's start button locks the canvas group while a login call runs, then on success
 * opens the game on first entry, offers continue or reset when a saved game exists, or else opens
 * the chapter list. The settings button opens the setting popup from the main menu.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BizzyBeeGames;
using DG.Tweening;
using SuperScrollView;
using dordenix.Mahjong.Data;
using brabevo;

namespace dordenix.Mahjong.UI
{
	public class MainMenu : BaseScreen
	{
		[Header("MainMenu")] public Button StartBtn;
		public Button SettingBtn;
		public Button ContactBtn;
		public Button StoreBtn;
		public Button DailyBtn;
		public Button QuestBtn;

		protected override void Start()
		{
			base.Start();
			StartBtn.onClick.AsObservable().Subscribe(_ =>
			{
				CG.interactable = false;
				SingletonComponent<RedEnevlopeCtrl>.Instance.RELogin((ret) =>
				{
					CG.interactable = true;
					if (ret)
					{
						if (GameData.Instance.FirstIn.Value)
						{
							SingletonComponent<ScreenManager>.Instance.Show("game");
						}
						else if (GameData.Instance.HasRestore.Value)
						{
							SingletonComponent<PopupManager>.Instance.Show(ResPopup.ContinueOrReset);
						}
						else
						{
							SingletonComponent<ScreenManager>.Instance.Show("chapters");
						}
					}
				});
			});

			SettingBtn.onClick.AddListener(() => SingletonComponent<PopupManager>.Instance.Show("setting", "main"));
		}
	}
}
