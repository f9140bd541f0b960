// Stand-in for the game (Assembly-CSharp): the co-op manager that spawns, removes, freezes and wakes players.
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;

/// <summary>
/// Runs co-op play: it spawns a player per slot (slot 0 is the Lamb) and removes it again. The
/// game itself plays with two players.
/// </summary>
public class CoopManager : MonoBehaviour
{
    public static CoopManager Instance;
    public static bool CoopActive;
    public static GameObject[] AllPlayerGameObjects = new GameObject[2];
    public static Unify.User AddtionalUser;

    // The players' own skeleton asset, shared by every player.
    private static readonly SkeletonDataAsset PlayerSkeletonAsset = new SkeletonDataAsset();

    public bool IsSpawningOrRemovingPlayer;
    public bool LockedAddRemoveCoopPlayer;

    private void Awake()
    {
        Instance = this;
        Unify.UserHelper.OnPlayerUserChanged += OnPlayerUserChanged;
        Unify.UserHelper.OnPlayerGamePadChanged += OnPlayerGamePadChanged;
    }

    private void Start()
    {
    }

    private void OnDestroy()
    {
        Unify.UserHelper.OnPlayerUserChanged -= OnPlayerUserChanged;
        Unify.UserHelper.OnPlayerGamePadChanged -= OnPlayerGamePadChanged;
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Creates the player of the slot with the parts a player carries (state machine, health,
    /// controller, weapon, spells, interactor, Spine skeleton, camera bone, co-op indicator), next
    /// to the Lamb, and adds it to the players, the camera and the HUD.
    /// </summary>
    public void SpawnCoopPlayer(int slot, bool customAnimation = true, float delay = 0f)
    {
        IsSpawningOrRemovingPlayer = true;
        GameObject playerObject = new GameObject(slot == 0 ? "PlayerFarming" : "PlayerFarming P" + (slot + 1));
        playerObject.SetActive(false);
        playerObject.AddComponent<StateMachine>();
        playerObject.AddComponent<Rigidbody2D>();
        playerObject.AddComponent<CircleCollider2D>();
        Health health = playerObject.AddComponent<Health>();
        health.isPlayer = true;
        health.team = Health.Team.Team1;
        health.totalHP = 6f;
        health.InitHP();
        playerObject.AddComponent<PlayerController>();
        playerObject.AddComponent<PlayerWeapon>();
        playerObject.AddComponent<PlayerSpells>();
        playerObject.AddComponent<Interactor>();
        SkeletonAnimation spine = CreatePart("Spine", playerObject.transform, typeof(MeshRenderer), typeof(SkeletonAnimation)).GetComponent<SkeletonAnimation>();
        spine.skeletonDataAsset = PlayerSkeletonAsset;
        spine.skeleton = new Spine.Skeleton(PlayerSkeletonAsset.GetSkeletonData(true));
        PlayerFarming player = playerObject.AddComponent<PlayerFarming>();
        player.playerID = slot;
        player.isLamb = slot == 0;
        player.CameraBone = CreatePart("CameraBone", playerObject.transform);
        player.CoopIndicatorGoat = CreatePart("CoopIndicatorGoat", playerObject.transform, typeof(SpriteRenderer));
        if (PlayerFarming.Instance != null && PlayerFarming.Instance != player) playerObject.transform.position = PlayerFarming.Instance.transform.position + Vector3.right;
        if (slot >= 0 && slot < AllPlayerGameObjects.Length) AllPlayerGameObjects[slot] = playerObject;
        PlayerFarming.players.Add(player);
        PlayerFarming.RefreshPlayersCount();
        playerObject.SetActive(true);
        if (GameManager.GetInstance() != null) GameManager.GetInstance().AddToCamera(player.CameraBone, player.isLamb ? 1f : 0.1f);
        if (HUD_Manager.Instance != null) HUD_Manager.Instance.healthManager.Init(player);
        if (PlayerFarming.players.Count > 1) CoopActive = true;
        IsSpawningOrRemovingPlayer = false;
    }

    private static GameObject CreatePart(string name, Transform parent, params System.Type[] components)
    {
        GameObject part = new GameObject(name, components);
        part.transform.SetParent(parent, false);
        return part;
    }

    public void RemoveCoopPlayer(PlayerFarming playerFarming, bool destroy = true, bool refreshHUD = true, bool removeUser = true)
    {
        if (playerFarming == null) return;
        IsSpawningOrRemovingPlayer = true;
        PlayerFarming.players.Remove(playerFarming);
        PlayerFarming.RefreshPlayersCount();
        for (int i = 0; i < AllPlayerGameObjects.Length; i++)
        {
            if (AllPlayerGameObjects[i] == playerFarming.gameObject) AllPlayerGameObjects[i] = null;
        }
        if (playerFarming.hudHearts != null) Destroy(playerFarming.hudHearts.gameObject);
        if (destroy) Destroy(playerFarming.gameObject);
        else playerFarming.gameObject.SetActive(false);
        IsSpawningOrRemovingPlayer = false;
    }

    /// <summary>
    /// Adds the second player: the pause menu's co-op button opens the controller assignment.
    /// </summary>
    public static void AddPlayerFromMenu()
    {
        if (Instance != null && PlayerFarming.playersCount < 2) Instance.SpawnCoopPlayer(1, true);
    }

    /// <summary>
    /// Removes the second player.
    /// </summary>
    public static void RemovePlayerFromMenu()
    {
        foreach (PlayerFarming player in new List<PlayerFarming>(PlayerFarming.players))
        {
            if (player != null && !player.isLamb && Instance != null) Instance.RemoveCoopPlayer(player);
        }
        CoopActive = PlayerFarming.playersCount > 1;
    }

    public static void EnableCoopBlockers(bool enable, bool instant = false)
    {
    }

    public static void RefreshCoopPlayerRewired()
    {
    }

    /// <summary>
    /// A conversation starts: every player but the one it belongs to (the player the navigator
    /// takes input from, else the Lamb) is frozen.
    /// </summary>
    public void FreezeOtherPlayersForConversation()
    {
        src.UINavigator.UINavigatorNew navigator = src.UINavigator.UINavigatorNew.Instance;
        PlayerFarming initiator = navigator != null && navigator.AllowInputOnlyFromPlayer != null ? navigator.AllowInputOnlyFromPlayer : PlayerFarming.Instance;
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            if (player != null && player != initiator) player.SetInactive();
        }
    }

    public static void ResetMainPlayerOnConversationEnd(bool SetPlayerToIdle = true, bool ShowHUD = true)
    {
        if (SetPlayerToIdle && PlayerFarming.Instance != null && PlayerFarming.Instance.state != null) PlayerFarming.Instance.state.CURRENT_STATE = StateMachine.State.Idle;
    }

    public static void WakeAllKnockedOutPlayers()
    {
        WakeAllKnockedOutPlayersWithHealth(1f);
    }

    public static void WakeAllKnockedOutPlayersWithHealth(float wakeUpHealth)
    {
        foreach (PlayerFarming player in new List<PlayerFarming>(PlayerFarming.players))
        {
            if (player != null && player.IsKnockedOut) WakeKnockedOutPlayer(player, wakeUpHealth);
        }
    }

    /// <summary>
    /// Gets a downed player back up with the given health.
    /// </summary>
    public static void WakeKnockedOutPlayer(PlayerFarming playerFarming, float wakeUpHealth, PlayerFarming playerWhoIsReviving = null)
    {
        if (playerFarming == null) return;
        playerFarming.IsKnockedOut = false;
        if (playerFarming.health != null) playerFarming.health.HP = wakeUpHealth;
        if (playerFarming.state != null) playerFarming.state.CURRENT_STATE = StateMachine.State.Idle;
    }

    private static void OnPlayerUserChanged(int playerNo, Unify.User user)
    {
    }

    private static void OnPlayerGamePadChanged(int playerNo, Rewired.Joystick joystick)
    {
    }
}

/// <summary>
/// One input device's row in the controller assignment menu: -1 puts it on the Lamb's side, 1 on
/// the goat's side.
/// </summary>
public class CoopAssignInputOption : MonoBehaviour
{
    public int selection = -1;
    public bool inputLock;

    private int padNumber;

    public void SetSelection(int selection, bool instant)
    {
        this.selection = selection;
        inputLock = !instant;
    }

    public void SetpadNumDisplay(int padNumber)
    {
        this.padNumber = padNumber;
    }
}
