using Gdx;
using UnityEngine;
using UnityEngine.UI;

namespace GdxUnity
{
    /// <summary>
    /// An actor showing the Text on its object; colour actions such as fadeIn and fadeOut tint
    /// that text.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class LabelActor : Actor
    {
        public void setText(string text)
        {
            GetComponent<Text>().text = text;
        }
    }
}
