// Stand-in for the game (Assembly-CSharp): save data, difficulty and equipment types.
/// <summary>
/// Weapons and curses; None (9999) means nothing is equipped.
/// </summary>
public enum EquipmentType
{
    Sword = 0,
    Axe = 1,
    Dagger = 2,
    Fireball = 100,
    Tentacles = 101,
    None = 9999
}

/// <summary>
/// The save data the plugins read: the run's equipment levels and the animal following each
/// player (one entry per player of the game's two).
/// </summary>
public class DataManager
{
    public static int StartingEquipmentLevel;

    public static DataManager Instance { get; set; } = new DataManager();

    public int CurrentRunWeaponLevel;
    public int CurrentRunCurseLevel;
    public StructuresData.Ranchable_Animal[] FollowingPlayerAnimals = new StructuresData.Ranchable_Animal[2];
}

public static class DifficultyManager
{
    public static void LoadCurrentDifficulty()
    {
    }
}
