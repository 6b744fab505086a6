/*
 * Editor context-menu check that moves the child under the second parent transform.
 */
using UnityEngine;

public class PositionTest : MonoBehaviour
{
    public Transform child;
    public Transform parent1;
    public Transform parent2;

    [ContextMenu("TestPosition")]
    void TestPosition()
    {
        child.SetParent(parent2);
    }
}
