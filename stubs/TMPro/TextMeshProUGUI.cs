// Stand-in for TextMesh Pro's UI text (headless): a UI graphic holding its text; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TextMeshProUGUI : MaskableGraphic
    {
        [SerializeField]
        private string m_text = "";

        public string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }
    }
}
