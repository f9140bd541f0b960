// Stand-in for the game (Assembly-CSharp): the state machine that players and interactions carry.
using UnityEngine;

public class StateMachine : MonoBehaviour
{
    public enum State
    {
        Idle,
        Moving,
        Aiming,
        InActive,
        Talk,
        SimpleConversation,
        SimpleInteraction,
        CustomAnimation,
        CustomIdle,
        CustomAction0,
        Custom,
        CoolDown,
        GoToAndStop,
        Teleporting,
        InPortal,
        SpawnIn,
        OutOfCombat,
        KnockedOut,
        CoopDowned,
        Resurrecting,
        WaitingForPlayer,
        Dead,
        FallingToDeath,
        Helpless,
        DoingRitual,
        IdleCatHide,
        ClearingRubble,
        HarvestingResource,
        Debug
    }

    // While true, writes to CURRENT_STATE are refused.
    public bool LockStateChanges;

    private State currentState;

    public State CURRENT_STATE
    {
        get { return currentState; }
        set
        {
            if (LockStateChanges)
            {
                return;
            }
            currentState = value;
        }
    }
}
