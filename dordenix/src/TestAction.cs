/*
 * Editor context-menu checks for this actor: one queues a move action, the others add it to a
 * parent group.
 */
using Gdx;
using Gdx.Actions;
using UnityEngine;

public class TestAction : Gdx.Actor
{
    public Gdx.Group parent;

    [ContextMenu("TestRun")]
    public void TestRun()
    {
        // Shifts 100 units along x over a duration of 1.
        addAction(Actions.moveBy(100, 0, 1));
    }

    [ContextMenu("TestMoveStay")]
    public void TestMoveStay()
    {
        parent.addActor(this, true);
    }

    [ContextMenu("TestMove2")]
    public void TestMove2()
    {
        parent.addActor(this, true);
    }

}
