// Stand-in for the game (Assembly-CSharp): followers and the follower task that asks for a player's attention.
using UnityEngine;

public class Follower : MonoBehaviour
{
    public SimpleSpineAnimator SimpleAnimator;
}

/// <summary>
/// A follower waits for a player's attention; when the task ends its animation changes are
/// undone, which puts the Moving animation back to its default.
/// </summary>
public class FollowerTask_Attention
{
    public void Cleanup(Follower follower)
    {
        UndoStateAnimationChanges(follower);
    }

    private void UndoStateAnimationChanges(Follower follower)
    {
        SimpleSpineAnimator.SpineChartacterAnimationData moving = follower.SimpleAnimator.GetAnimationData(StateMachine.State.Moving);
        follower.SimpleAnimator.ChangeStateAnimation(StateMachine.State.Moving, moving.DefaultAnimation);
    }
}
