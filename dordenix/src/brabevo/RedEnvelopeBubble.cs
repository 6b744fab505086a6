/*
 * A component with no members, whose presence only marks its object.
 */
using UnityEngine;

namespace brabevo
{
    public class RedEnvelopeBubble : MonoBehaviour
    {
    }
}
