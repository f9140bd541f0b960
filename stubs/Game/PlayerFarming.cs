// Stand-in for the game (Assembly-CSharp): the player component and the player parts the plugins call.
using System;
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;

public class PlayerFarming : MonoBehaviour
{
    // Every player in play. The code that spawns a player adds it and calls RefreshPlayersCount.
    public static List<PlayerFarming> players = new List<PlayerFarming>();
    public static int playersCount;
    // The first player that wakes, the Lamb.
    public static PlayerFarming Instance;
    public static FollowerLocation Location;

    public int playerID;
    public bool isLamb;
    public StateMachine state;
    public Health health;
    public PlayerController playerController;
    public PlayerSpells playerSpells;
    public PlayerWeapon playerWeapon;
    public SimpleSpineAnimator simpleSpineAnimator;
    public SkeletonAnimation Spine;
    public GameObject CameraBone;
    public GameObject CoopIndicatorGoat;
    public HUD_Hearts hudHearts;
    public Interactor interactor;
    public Interaction currentInteraction;
    public Interaction previousInteraction;
    public Rewired.Player rewiredPlayer;
    public bool canUseKeyboard;
    public bool IsKnockedOut;
    public bool GoToAndStopping;
    public EquipmentType currentWeapon = EquipmentType.None;
    public EquipmentType currentCurse = EquipmentType.None;
    public Action OnCrownReturn;

    private void Awake()
    {
        if (state == null) state = GetComponent<StateMachine>();
        if (health == null) health = GetComponent<Health>();
        if (playerController == null) playerController = GetComponent<PlayerController>();
        if (playerSpells == null) playerSpells = GetComponent<PlayerSpells>();
        if (playerWeapon == null) playerWeapon = GetComponent<PlayerWeapon>();
        if (simpleSpineAnimator == null) simpleSpineAnimator = GetComponentInChildren<SimpleSpineAnimator>(true);
        if (Spine == null) Spine = GetComponentInChildren<SkeletonAnimation>(true);
        if (interactor == null) interactor = GetComponent<Interactor>();
        if (Instance == null) Instance = this;
    }

    private void OnEnable()
    {
    }

    private void Update()
    {
    }

    private void OnDestroy()
    {
        players.Remove(this);
        if (Instance == this) Instance = null;
        playersCount = players.Count;
    }

    public static void RefreshPlayersCount(bool refreshHUD = true)
    {
        playersCount = players.Count;
    }

    public static void PositionAllPlayers(Vector3 pos, bool increment)
    {
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i] != null)
            {
                players[i].transform.position = pos + (increment ? new Vector3(i * 0.5f, 0f, 0f) : Vector3.zero);
            }
        }
    }

    public static void SetCollidersActive(bool active, bool includeTriggers = false)
    {
        foreach (PlayerFarming player in players)
        {
            Collider2D collider = player != null ? player.GetComponent<Collider2D>() : null;
            if (collider != null) collider.enabled = active;
        }
    }

    // Applies the player's skin, which puts the skeleton back to its own colours.
    public void SetSkin(bool BlackAndWhite)
    {
        if (Spine == null || Spine.skeleton == null)
        {
            return;
        }
        Spine.skeleton.R = 1f;
        Spine.skeleton.G = 1f;
        Spine.skeleton.B = 1f;
        Spine.skeleton.A = 1f;
    }

    public void SetSkin()
    {
        SetSkin(false);
    }

    public void SetInactive()
    {
        if (state != null) state.CURRENT_STATE = StateMachine.State.InActive;
    }

    public void AbortGoTo(bool SetIdle = true)
    {
        GoToAndStopping = false;
        if (SetIdle && state != null) state.CURRENT_STATE = StateMachine.State.Idle;
    }

    // A player counts as on screen when its screen point lies inside the screen.
    public bool IsPlayerWithinScreenView(out Vector3 screenPos)
    {
        Camera camera = CameraManager.instance != null ? CameraManager.instance.CameraRef : null;
        screenPos = camera != null ? camera.WorldToScreenPoint(transform.position) : Vector3.zero;
        return camera != null && screenPos.z >= 0f && screenPos.x >= 0f && screenPos.x <= Screen.width
            && screenPos.y >= 0f && screenPos.y <= Screen.height;
    }

    public void GetBlackSoul(int delta, bool giveXP = true)
    {
    }
}

public class PlayerController : MonoBehaviour
{
    private float invincibleTimer;
    private float untouchableTimer;
    private float immuneToProjectilesTimer;
    private int untouchableTimerFlash;

    public void ResetSpecificMovementAnimations()
    {
    }
}

public class PlayerSpells : MonoBehaviour
{
    public FaithAmmo faithAmmo;
    public float slowMotionSpeed = 0.3f;

    // The time scale used while the player aims a curse.
    public float SlowMotionSpeed
    {
        get { return slowMotionSpeed; }
    }

    public void SetSpell(EquipmentType spell, int level)
    {
        PlayerFarming player = GetComponent<PlayerFarming>();
        if (player != null) player.currentCurse = spell;
    }
}

public class PlayerWeapon : MonoBehaviour
{
    public void SetWeapon(EquipmentType weapon, int level)
    {
        PlayerFarming player = GetComponent<PlayerFarming>();
        if (player != null) player.currentWeapon = weapon;
    }
}

public class SimpleSpineAnimator : MonoBehaviour
{
    public class SpineChartacterAnimationData
    {
        public StateMachine.State State;
        public string DefaultAnimation;
    }

    public List<SpineChartacterAnimationData> Animations = new List<SpineChartacterAnimationData>();

    public SpineChartacterAnimationData GetAnimationData(StateMachine.State state)
    {
        return Animations.Find(data => data != null && data.State == state);
    }

    public void ChangeStateAnimation(StateMachine.State state, string animation)
    {
        SpineChartacterAnimationData data = GetAnimationData(state);
        if (data == null)
        {
            data = new SpineChartacterAnimationData { State = state };
            Animations.Add(data);
        }
        data.DefaultAnimation = animation;
    }
}
