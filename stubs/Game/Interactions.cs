// Stand-in for the game (Assembly-CSharp): interactions (the base class and every kind the plugins touch).
using System.Collections;
using System.Collections.Generic;
using Lamb.UI;
using UnityEngine;

/// <summary>
/// Something a player can interact with. OnInteract receives the interacting player's state
/// machine.
/// </summary>
public class Interaction : MonoBehaviour
{
    public PlayerFarming playerFarming;
    public StateMachine state;
    public bool Interactable = true;
    public bool SecondaryInteractable;
    public bool HasChanged;
    public bool FreezeCoopPlayersOnHoldToInteract = true;
    public bool allowMultipleInteractors;

    public virtual bool CanMultiplePlayersInteract
    {
        get { return false; }
    }

    public virtual void OnInteract(StateMachine state)
    {
        this.state = state;
    }

    /// <summary>
    /// A player starts holding interact: unless told otherwise, the other players are frozen
    /// until the action ends.
    /// </summary>
    public void OnHoldToInteractStarted()
    {
        if (!FreezeCoopPlayersOnHoldToInteract) return;
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            if (player != null && player != playerFarming && player.state != null) player.state.CURRENT_STATE = StateMachine.State.InActive;
        }
    }

    public virtual void EndIndicateHighlighted(PlayerFarming playerFarming)
    {
    }
}

/// <summary>
/// The player's interaction finder; CurrentInteraction is the one in reach.
/// </summary>
public class Interactor : MonoBehaviour
{
    public Interaction CurrentInteraction;
}

public class Interaction_FollowerInteraction : Interaction
{
    public Follower follower;

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        MonoSingleton<UIManager>.Instance.ShowFollowerInteractionWheel(follower, state.GetComponent<PlayerFarming>());
    }
}

public class Interaction_CookingFire : Interaction
{
    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        MonoSingleton<UIManager>.Instance.ShowCookingFireMenu();
    }
}

/// <summary>
/// The kitchen: its menu picks meals, CookAll walks the cook to the pot and starts the cooking
/// minigame.
/// </summary>
public class Interaction_Kitchen : Interaction
{
    public Structure structure;

    private UICookingMinigameOverlayController _uiCookingMinigameOverlayController;
    private bool isLoadingAssets;

    public void ShowMenu()
    {
        MonoSingleton<UIManager>.Instance.ShowKitchenMenu();
    }

    public void CookAll()
    {
        StartCoroutine(CookAllRoutine());
    }

    private IEnumerator CookAllRoutine()
    {
        PlayerFarming cook = PlayerFarming.Instance;
        cook.transform.position = transform.position;
        yield return null;
        ShowCooking(true);
        _uiCookingMinigameOverlayController = MonoSingleton<UIManager>.Instance.ShowCookingMinigame(structure, this);
    }

    private void ShowCooking(bool show)
    {
    }
}

/// <summary>
/// A broken structure; interacting starts the repair minigame.
/// </summary>
public class Interaction_RepairStructure : Interaction
{
    public Structure structure;

    private bool isRepairing;

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        isRepairing = true;
        MonoSingleton<UIManager>.Instance.ShowRebuildBedMinigame(structure, this);
    }
}

public class Interaction_PlayerBuild : Interaction
{
    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
    }
}

public class Interaction_PlayerBuildProject : Interaction
{
}

/// <summary>
/// A downed co-op player's revive prompt.
/// </summary>
public class Interaction_CoopRevive : Interaction
{
}

/// <summary>
/// The base teleporter; its warp-in draws each player through that player's stencil material
/// (one per co-op player).
/// </summary>
public class Interaction_BaseTeleporter : Interaction
{
    private Material[] PlayerStencilRT = new Material[2];
    private Material[] activeStencils = new Material[0];

    private void HandleAnimationStateEvent(Spine.TrackEntry trackEntry, Spine.Event e)
    {
        activeStencils = new Material[PlayerFarming.players.Count];
        for (int i = 0; i < activeStencils.Length; i++) activeStencils[i] = PlayerStencilRT[i];
    }
}

/// <summary>
/// The fishing spot; it tracks which of the (two) co-op players is fishing.
/// </summary>
public class Interaction_Fishing : Interaction
{
    private readonly bool[] playerFishing = new bool[2];

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        for (int i = 0; i < PlayerFarming.players.Count; i++) playerFishing[i] = PlayerFarming.players[i].state == state;
    }

    private void Update()
    {
        // Nothing to update while nobody fishes here, or with no players left.
        if (!playerFishing[0] && !playerFishing[1]) return;
        if (PlayerFarming.playersCount == 0) return;
        for (int i = 0; i < PlayerFarming.players.Count; i++)
        {
            if (playerFishing[i] && PlayerFarming.players[i].state.CURRENT_STATE == StateMachine.State.Idle) playerFishing[i] = false;
        }
    }
}

/// <summary>
/// The temple altar; starting a sermon or ritual places the (two) co-op players around it.
/// </summary>
public class Interaction_TempleAltar : Interaction
{
    public bool Activated;
    public bool Activating;
    public bool CoopPlayerFrozen;
    public bool Interacted;
    public bool forceRitual;
    public Collider2D Collider;
    public MonoBehaviour CurrentRitual;

    private bool performedSermon;
    private readonly Vector3[] playerPositions = new Vector3[2];

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        for (int i = 0; i < PlayerFarming.players.Count; i++) playerPositions[i] = PlayerFarming.players[i].transform.position;
    }
}

/// <summary>
/// A podium offering a weapon or a curse at a dungeon's entrance.
/// </summary>
public class Interaction_WeaponSelectionPodium : Interaction
{
    public enum Types
    {
        Weapon,
        Curse
    }

    public static List<Interaction_WeaponSelectionPodium> Podiums = new List<Interaction_WeaponSelectionPodium>();

    public Types Type;
    public EquipmentType TypeOfWeapon = EquipmentType.None;
    public bool LambOnly;
    public bool GoatOnly;
    public bool DestroyOtherWeaponInCoop;
    public bool Used;

    private bool activated;
    private bool isCoop;
    private Interaction_WeaponSelectionPodium CoopPodium;
    private Interaction_WeaponSelectionPodium TwinPodium;
    private bool initialDungeonEnter;
    private bool coopInitialDungeonEnterSet;
    private Interaction_WeaponSelectionPodium[] otherWeaponOptions = new Interaction_WeaponSelectionPodium[0];
    private int WeaponLevel;
    private bool increaseWeaponLevel;

    public bool WeaponTaken { get; set; }

    private void OnEnable()
    {
        if (!Podiums.Contains(this)) Podiums.Add(this);
    }

    private void OnDisable()
    {
        Podiums.Remove(this);
    }

    public void SetWeapon(EquipmentType weapon, int level)
    {
        Type = Types.Weapon;
        TypeOfWeapon = weapon;
        WeaponLevel = level;
    }

    public void SetCurse(EquipmentType curse, int level)
    {
        Type = Types.Curse;
        TypeOfWeapon = curse;
        WeaponLevel = level;
    }

    /// <summary>
    /// Gives the podium's item to the interacting player, if the podium is for that kind of
    /// player; the other options (and, in co-op, the paired podium) are then withdrawn.
    /// </summary>
    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        PlayerFarming player = state.GetComponent<PlayerFarming>();
        if (WeaponTaken || player == null || (LambOnly && !player.isLamb) || (GoatOnly && player.isLamb)) return;
        if (Type == Types.Weapon) player.playerWeapon.SetWeapon(TypeOfWeapon, WeaponLevel);
        else player.playerSpells.SetSpell(TypeOfWeapon, WeaponLevel);
        activated = true;
        SetWeaponInactive();
        foreach (Interaction_WeaponSelectionPodium other in otherWeaponOptions) other.SetWeaponInactive();
        if (isCoop && DestroyOtherWeaponInCoop && CoopPodium != null) CoopPodium.SetWeaponInactive();
        TryToOpenDoors();
    }

    public void SetWeaponInactive()
    {
        WeaponTaken = true;
        Interactable = false;
    }

    /// <summary>
    /// Opens the room's doors once every player holds a weapon.
    /// </summary>
    private void TryToOpenDoors()
    {
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            if (player != null && player.currentWeapon == EquipmentType.None) return;
        }
        foreach (RoomLockController roomLock in RoomLockController.RoomLockControllers) roomLock.Open = true;
    }
}

/// <summary>
/// Rubble players clear by holding interact; each player's held button is tracked by list index
/// (one entry per co-op player).
/// </summary>
public class Interaction_PlayerClearRubble : Interaction
{
    public bool[] buttonDown = new bool[2];
    public List<PlayerFarming> activatingPlayers = new List<PlayerFarming>();

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        PlayerFarming player = state.GetComponent<PlayerFarming>();
        if (player != null) StartCoroutine(ClearRubbleRoutine(player));
    }

    private IEnumerator ClearRubbleRoutine(PlayerFarming player)
    {
        activatingPlayers.Add(player);
        player.state.CURRENT_STATE = StateMachine.State.ClearingRubble;
        int index = PlayerFarming.players.IndexOf(player);
        buttonDown[index] = true;
        yield return new WaitForSeconds(1f);
        buttonDown[index] = false;
        activatingPlayers.Remove(player);
        player.state.CURRENT_STATE = StateMachine.State.Idle;
    }
}

/// <summary>
/// A ranch animal. One animal can follow each player; the save data keeps it by player index.
/// </summary>
public class Interaction_Ranchable : Interaction
{
    public enum State
    {
        DEFAULT,
        FOLLOWING,
        ADORING,
        EATING
    }

    public State CurrentState;
    public StructuresData.Ranchable_Animal Animal;

    public void FollowPlayer()
    {
        DataManager.Instance.FollowingPlayerAnimals[playerFarming.playerID] = Animal;
        CurrentState = State.FOLLOWING;
    }

    public void StopFollowingPlayer()
    {
        DataManager.Instance.FollowingPlayerAnimals[playerFarming.playerID] = null;
        CurrentState = State.DEFAULT;
    }

    /// <summary>
    /// The prompt: while the animal is followed the furnace's drop-off lights up when it can take
    /// the animal as fuel.
    /// </summary>
    public string GetLabel()
    {
        if (CurrentState != State.FOLLOWING) return string.Empty;
        bool canAddFuel = Interaction_DLCFurnace.Instance.CanAddFuel();
        Interaction_DLCFurnace.Instance.dropOffAnimalFurnace.SetOnState(canAddFuel);
        Interaction_DLCFurnace.Instance.dropOffAnimalFurnace.SetDropOffState(true, canAddFuel);
        return canAddFuel ? "Add to furnace" : string.Empty;
    }
}

public class Interaction_DLCFurnace : Interaction
{
    public static Interaction_DLCFurnace Instance;

    public Interaction_DropOffItem dropOffAnimalFurnace;

    private void Awake()
    {
        Instance = this;
    }

    public bool CanAddFuel()
    {
        return dropOffAnimalFurnace.Interactable;
    }
}

public class Interaction_DropOffItem : Interaction
{
    public bool On;
    public bool InProximity;
    public bool WillAccept;

    public void SetOnState(bool on)
    {
        On = on;
    }

    public void SetDropOffState(bool inProximity, bool willAccept)
    {
        InProximity = inProximity;
        WillAccept = willAccept;
    }
}

/// <summary>
/// The shrine; each player's animation flag is kept by playerID (one entry per co-op player).
/// </summary>
public class Interaction_DLCShrine : Interaction
{
    private int[] playerAnimsSet = new int[2];

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        PlayerFarming player = state.GetComponent<PlayerFarming>();
        if (player != null) playerAnimsSet[player.playerID] = 1;
    }

    private void Update()
    {
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            if (player != null && playerAnimsSet[player.playerID] == 1 && player.state.CURRENT_STATE != StateMachine.State.CustomAnimation) playerAnimsSet[player.playerID] = 0;
        }
    }
}
