/*
 * Shows the application version, prefixed with "v", in a UI Text.
 */
using UnityEngine;
using UnityEngine.UI;

namespace dordenix {
public class VersionText : MonoBehaviour
{
    public Text version; 
    void Awake()
    {
        version.text = "v"+ Application.version;
    }
}
}
