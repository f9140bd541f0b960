// Stand-in for the game (Assembly-CSharp): health, enemy spawning, dungeon doors and building entrances.
using System;
using System.Collections.Generic;
using MMBiomeGeneration;
using MMTools;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class Health : MonoBehaviour
{
    public enum Team
    {
        Neutral,
        Team1,
        Team2
    }

    // The enemies alive in the room.
    public static List<Health> team2 = new List<Health>();

    public Team team;
    public bool isPlayer;
    public bool isPlayerAlly;
    public bool InanimateObject;
    public bool invincible;
    public bool untouchable;
    public float totalHP;
    public float HP;

    public float CurrentHP
    {
        get { return HP; }
    }

    private void OnEnable()
    {
        if (team == Team.Team2) team2.Add(this);
    }

    private void OnDisable()
    {
        team2.Remove(this);
    }

    public void InitHP()
    {
        HP = totalHP;
    }

    public void ClearAllStasisEffects()
    {
    }
}

/// <summary>
/// One enemy group a room can pick.
/// </summary>
[Serializable]
public class GroupProbability
{
    public GameObject GroupObject;
}

/// <summary>
/// A room's enemy groups; InitEnemies picks one (unless the room already chose) and wakes it.
/// </summary>
public class EnemyGroupsChance : MonoBehaviour
{
    public List<GroupProbability> Groups = new List<GroupProbability>();

    public void InitEnemies()
    {
        if (Groups.Count == 0) return;
        if (RoomManager.r.EnemyChoice == -1) RoomManager.r.EnemyChoice = UnityEngine.Random.Range(0, Groups.Count);
        Groups[RoomManager.r.EnemyChoice].GroupObject.SetActive(true);
    }
}

/// <summary>
/// A room whose enemies come in random rounds, spawned at one of its spawn point sets.
/// </summary>
public class EnemyRoundsRandom : MonoBehaviour
{
    [Serializable]
    public class EnemyRound
    {
        public List<AssetReferenceGameObject> Enemies = new List<AssetReferenceGameObject>();
    }

    [Serializable]
    public class SpawnPointSet
    {
        public Vector3[] Positions = new Vector3[0];
    }

    public List<EnemyRound> Rounds = new List<EnemyRound>();

    private SpawnPointSet[] SpawnPointSets = new SpawnPointSet[0];

    public List<AssetReferenceGameObject> GetEnemyRound(int round)
    {
        return new List<AssetReferenceGameObject>(Rounds[round].Enemies);
    }
}

/// <summary>
/// A dungeon room's exit: a player walking into it changes the room.
/// </summary>
public class Door : MonoBehaviour
{
    public RoomLockController RoomLockController;

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (collision == null || collision.GetComponentInParent<PlayerFarming>() == null || MMTransition.IsPlaying) return;
        if (BiomeGenerator.Instance != null) BiomeGenerator.Instance.ChangeRoom(this);
    }
}

/// <summary>
/// A building's entrance: a player walking into it takes everyone to its destination.
/// </summary>
public class EnterBuilding : MonoBehaviour
{
    public FollowerLocation Destination;

    private Collider2D _collider;
    private bool _triggered;
    private bool _doorInitialized;

    private void Awake()
    {
        _collider = GetComponent<Collider2D>();
    }

    private void Start()
    {
        _doorInitialized = true;
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (_triggered || !_doorInitialized || collision == null || collision.GetComponentInParent<PlayerFarming>() == null) return;
        _triggered = true;
        MMTransition.Play(MMTransition.TransitionType.ChangeSceneAutoResume, MMTransition.Effect.BlackFade, Destination.ToString(), 1f, "", () => PlayerFarming.Location = Destination);
    }
}

namespace MMBiomeGeneration
{
    /// <summary>
    /// A generated dungeon room, known by the path of its prefab.
    /// </summary>
    public class BiomeRoom
    {
        public string GameObjectPath;
    }

    /// <summary>
    /// Builds the dungeon and moves the party from room to room.
    /// </summary>
    public class BiomeGenerator : MonoBehaviour
    {
        public static BiomeGenerator Instance;

        public BiomeRoom CurrentRoom;

        private void Awake()
        {
            Instance = this;
        }

        public void ChangeRoom(Door door)
        {
            StartCoroutine(ChangeRoomRoutine(door));
        }

        /// <summary>
        /// Fades out, enters the room behind the door and places the party at its entrance (the
        /// new room's origin).
        /// </summary>
        private System.Collections.IEnumerator ChangeRoomRoutine(Door door)
        {
            bool faded = false;
            MMTransition.Play(MMTransition.TransitionType.ChangeRoom, MMTransition.Effect.BlackFade, null, 1f, "", () => faded = true);
            while (!faded) yield return null;
            CurrentRoom = new BiomeRoom();
            PlayerFarming.PositionAllPlayers(Vector3.zero, false);
        }
    }
}
