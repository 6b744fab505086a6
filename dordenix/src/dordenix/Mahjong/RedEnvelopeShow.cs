/*
 * Holds a mask rect and a time text for a red envelope display.
 */
using UnityEngine;
using UnityEngine.UI;

namespace dordenix.Mahjong
{
    public class RedEnvelopeShow : MonoBehaviour
    {
        public RectTransform Mask;
        public Text time;
    }
}
