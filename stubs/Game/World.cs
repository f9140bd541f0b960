// Stand-in for the game (Assembly-CSharp): world pieces the plugins touch: the simulation clock,
// rooms and their door locks, enemies, structures and shallow water.
using System.Collections.Generic;
using UnityEngine;

public static class SimulationManager
{
    public static bool IsPaused;

    public static void Pause()
    {
        IsPaused = true;
    }

    public static void UnPause()
    {
        IsPaused = false;
    }
}

public class RoomManager : MonoBehaviour
{
    public static RoomManager r;

    // The enemy group the room spawns; -1 until one is picked.
    public int EnemyChoice = -1;

    private void Awake()
    {
        r = this;
    }
}

// The lock on a room's doors; its blocking collider stands in the doorway while it is shut.
public class RoomLockController : MonoBehaviour
{
    public static List<RoomLockController> RoomLockControllers = new List<RoomLockController>();

    public GameObject BlockingCollider;
    public bool Open;
    public bool ForcedLocked;

    private void OnEnable()
    {
        if (!RoomLockControllers.Contains(this)) RoomLockControllers.Add(this);
    }

    private void OnDisable()
    {
        RoomLockControllers.Remove(this);
    }
}

public class UnitObject : MonoBehaviour
{
    public bool IsBoss;
}

public class MiniBossController : MonoBehaviour
{
}

public class StructureBrain
{
    public enum TYPES
    {
        NONE,
        TEMPLE,
        TEMPLE_II,
        TEMPLE_III,
        SHRINE,
        BED,
        COOKING_FIRE,
        KITCHEN,
        FARM_PLOT
    }

    public TYPES Type;
    public bool ReservedByPlayer;
}

public class StructuresData
{
    public class Ranchable_Animal
    {
        public int ID;
    }
}

public class Structure : MonoBehaviour
{
    public StructureBrain Brain;

    public StructureBrain.TYPES Type
    {
        get { return Brain != null ? Brain.Type : StructureBrain.TYPES.NONE; }
    }

    public void ProgressCompleted()
    {
    }
}

// Shallow water: players inside it walk with the water footstep sound.
public class WaterInteraction : MonoBehaviour
{
    public List<Collider2D> playerColliders = new List<Collider2D>();
    public bool inTrigger;
    public string footstepSound = "event:/player/footstep_water";
    // Each player's last position in the water, one entry per co-op player.
    public Vector3[] PlayerOldPosition = new Vector3[2];

    private void Update()
    {
        for (int i = 0; i < playerColliders.Count; i++)
        {
            if (playerColliders[i] != null) PlayerOldPosition[i] = playerColliders[i].transform.position;
        }
    }

    public void OnTriggerEnter2D(Collider2D collision)
    {
        if (collision == null || collision.GetComponentInParent<PlayerFarming>() == null) return;
        if (!playerColliders.Contains(collision)) playerColliders.Add(collision);
        inTrigger = true;
        if (AudioManager.Instance != null) AudioManager.Instance.playerFootstepOverride = footstepSound;
    }

    public void OnTriggerExit2D(Collider2D collision)
    {
        playerColliders.Remove(collision);
        inTrigger = false;
        if (AudioManager.Instance != null) AudioManager.Instance.playerFootstepOverride = null;
    }
}
