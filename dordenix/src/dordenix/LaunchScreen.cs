/*
 * Splash screen that waits one second and then loads the configured scene in the background. It
 * widens a mask to match load progress, and switches scenes only once loading is done.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace dordenix {
public class LaunchScreen : MonoBehaviour
{
    public string SceneName = "Main";
    public RectTransform Mask;
    public RawImage Logo;
    
    void Awake() {
        AnalyticsManager.Instance.AnalyticsEvent(AnalyticsManager.enterLaunchLoading);
    }

    IEnumerator Start() {
        // Logo width is read after the wait, and becomes the mask's full width.
        yield return new WaitForSeconds(1);
        var width = Logo.rectTransform.sizeDelta.x;
        var size = Mask.sizeDelta;
        var asyncOperation = SceneManager.LoadSceneAsync(SceneName);
        //阻止当加载完成自动切换
        asyncOperation.allowSceneActivation = false;
        
        // With activation held back, Unity stops progress at 0.9, so this loop ends there. For
        // example, progress 0.5 gives a mask 0.6 of the logo's width.
        while (asyncOperation.progress < 0.9f) {
            size.x = (asyncOperation.progress+0.1f) * width;
            Mask.sizeDelta = size;
            yield return null;
        }
        print(asyncOperation.progress);
        // Snaps the bar to full width before activation, because the loop never reaches 1.
        size.x = width;
        Mask.sizeDelta = size;
        asyncOperation.allowSceneActivation = true;
        yield return new WaitForSeconds(1);
    }
}
}
