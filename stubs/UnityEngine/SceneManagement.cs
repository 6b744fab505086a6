// Stand-in for Unity's SceneManager (headless): scenes are the builders registered with Host.AddScene.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static AsyncOperation LoadSceneAsync(string sceneName) { return Host.LoadSceneAsync(sceneName); }
    }
}
