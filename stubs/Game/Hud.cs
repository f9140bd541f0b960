// Stand-in for the game (Assembly-CSharp): the HUD, each player's hearts, fervour bar and co-op indicator icon.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HUD_Manager : MonoBehaviour
{
    public static HUD_Manager Instance;

    public HUD_HealthManager healthManager;

    // The off-screen indicator of the second player.
    private Image _playerTwoWidget;
    private RectTransform _playerTwoArrow;

    private void Awake()
    {
        Instance = this;
        if (healthManager == null)
        {
            GameObject health = new GameObject("Health", typeof(RectTransform), typeof(HUD_HealthManager));
            health.transform.SetParent(transform, false);
            healthManager = health.GetComponent<HUD_HealthManager>();
        }
        if (_playerTwoWidget == null)
        {
            GameObject widget = new GameObject("Player Two Widget", typeof(RectTransform), typeof(Image));
            widget.transform.SetParent(transform, false);
            _playerTwoWidget = widget.GetComponent<Image>();
            GameObject arrow = new GameObject("Player Two Arrow", typeof(RectTransform));
            arrow.transform.SetParent(widget.transform, false);
            _playerTwoArrow = arrow.GetComponent<RectTransform>();
        }
    }

    private void Update()
    {
    }

    public void Show(int delay, bool immediate = false)
    {
        gameObject.SetActive(true);
    }
}

/// <summary>
/// Keeps one heart bar per player.
/// </summary>
public class HUD_HealthManager : MonoBehaviour
{
    /// <summary>
    /// Sets up the player's heart bar: the bar already bound to the player, or a new one.
    /// </summary>
    public void Init(PlayerFarming playerFarming)
    {
        if (playerFarming == null) return;
        HUD_Hearts hearts = null;
        foreach (HUD_Hearts candidate in GetComponentsInChildren<HUD_Hearts>(true))
        {
            if (candidate.playerFarming == playerFarming) hearts = candidate;
        }
        if (hearts == null)
        {
            GameObject bar = new GameObject("Hearts P" + (playerFarming.playerID + 1), typeof(RectTransform), typeof(HUD_Hearts));
            bar.transform.SetParent(transform, false);
            hearts = bar.GetComponent<HUD_Hearts>();
        }
        hearts.playerFarming = playerFarming;
        playerFarming.hudHearts = hearts;
        if (playerFarming.playerSpells != null) playerFarming.playerSpells.faithAmmo = hearts.faithAmmo;
        hearts.faithAmmo.Init(playerFarming);
        hearts.coopIndicatorIcon.SetUsername(playerFarming.playerID);
    }
}

/// <summary>
/// One player's heart bar with its fervour bar and co-op indicator icon.
/// </summary>
public class HUD_Hearts : MonoBehaviour
{
    public PlayerFarming playerFarming;
    public CoopIndicatorIcon coopIndicatorIcon;
    public FaithAmmo faithAmmo;
    public Image currentWeapon;
    public Image currentCurse;

    private bool createdLoop;
    private readonly List<HUD_Heart> hearts = new List<HUD_Heart>();

    private void Awake()
    {
        if (faithAmmo == null)
        {
            GameObject ammo = new GameObject("FaithAmmo", typeof(RectTransform), typeof(FaithAmmo));
            ammo.transform.SetParent(transform, false);
            faithAmmo = ammo.GetComponent<FaithAmmo>();
        }
        if (coopIndicatorIcon == null)
        {
            GameObject icon = new GameObject("CoopIndicatorIcon", typeof(RectTransform), typeof(CoopIndicatorIcon));
            icon.transform.SetParent(transform, false);
            coopIndicatorIcon = icon.GetComponent<CoopIndicatorIcon>();
        }
    }

    public void SetWeapon(EquipmentType weapon, int level, PlayerFarming playerfarming)
    {
        currentWeapon.enabled = weapon != EquipmentType.None;
    }

    public void SetCurse(EquipmentType curse, int level, PlayerFarming playerfarming)
    {
        currentCurse.enabled = curse != EquipmentType.None;
    }

    private void ClearHealthEvents()
    {
    }

    /// <summary>
    /// Shows one heart per two HP of the player's total, each full, half or empty.
    /// </summary>
    private void UpdateHearts()
    {
        if (playerFarming == null || playerFarming.health == null) return;
        Health health = playerFarming.health;
        int count = Mathf.CeilToInt(health.totalHP / 2f);
        while (hearts.Count < count)
        {
            GameObject heart = new GameObject("Heart", typeof(RectTransform), typeof(Image), typeof(HUD_Heart));
            heart.transform.SetParent(transform, false);
            hearts.Add(heart.GetComponent<HUD_Heart>());
        }
        for (int i = 0; i < hearts.Count; i++)
        {
            float hp = health.HP - i * 2f;
            hearts[i].Activate(i < count, createdLoop);
            hearts[i].SetSprite(hp >= 2f ? HUD_Heart.HeartState.Full : hp >= 1f ? HUD_Heart.HeartState.Half : HUD_Heart.HeartState.Empty, createdLoop);
        }
        createdLoop = true;
    }
}

/// <summary>
/// One heart; a change made with DoEffects plays a short pop.
/// </summary>
public class HUD_Heart : MonoBehaviour
{
    public enum HeartState
    {
        Full,
        Half,
        Empty
    }

    public HeartState State;

    public void SetSprite(HeartState state, bool DoEffects = true)
    {
        State = state;
        if (DoEffects) transform.localScale = Vector3.one * 1.2f;
    }

    public void Activate(bool active, bool DoEffects)
    {
        gameObject.SetActive(active);
        if (DoEffects) transform.localScale = Vector3.one * 1.2f;
    }
}

/// <summary>
/// A player's fervour bar; setting Ammo redraws it.
/// </summary>
public class FaithAmmo : MonoBehaviour
{
    public PlayerFarming playerFarming;
    public GameObject Container;
    public float Total = 10f;

    private float _ammo;
    private Image _fill;

    public float Ammo
    {
        get { return _ammo; }
        set
        {
            _ammo = value;
            UpdateBar();
        }
    }

    private void Awake()
    {
        if (Container == null)
        {
            Container = new GameObject("FaithBarContainer", typeof(RectTransform));
            Container.transform.SetParent(transform, false);
            GameObject fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(Container.transform, false);
            _fill = fill.GetComponent<Image>();
        }
    }

    public void Init(PlayerFarming playerFarming)
    {
        this.playerFarming = playerFarming;
        UpdateBar();
    }

    private void UpdateBar()
    {
        if (_fill != null) _fill.fillAmount = Total > 0f ? _ammo / Total : 0f;
    }
}

/// <summary>
/// The icon that names a co-op player on the HUD; damage flashes every icon in the list red.
/// </summary>
public class CoopIndicatorIcon : MonoBehaviour
{
    private static readonly List<CoopIndicatorIcon> Icons = new List<CoopIndicatorIcon>();

    // The game names its players through four username slots.
    private static readonly string[] Usernames = { "P1", "P2", "P3", "P4" };

    public bool isLambIcon;
    public Image LambImage;
    public Image GoatImage;
    public TextMeshProUGUI UserName;

    private bool animateOnDamaged = true;

    private void Awake()
    {
        if (GoatImage == null)
        {
            LambImage = CreateChild("Lamb", typeof(Image)).GetComponent<Image>();
            GoatImage = CreateChild("Goat", typeof(Image)).GetComponent<Image>();
            UserName = CreateChild("UserName", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        }
    }

    private GameObject CreateChild(string name, System.Type component)
    {
        GameObject child = new GameObject(name, typeof(RectTransform), component);
        child.transform.SetParent(transform, false);
        return child;
    }

    private void OnEnable()
    {
        Icons.Add(this);
    }

    private void OnDisable()
    {
        Icons.Remove(this);
    }

    public void SetUsername(int playernumber)
    {
        UserName.text = Usernames[playernumber];
    }

    public static void AnimateDamageOnIcons(PlayerFarming playerFarming)
    {
        foreach (CoopIndicatorIcon icon in Icons)
        {
            if (!icon.animateOnDamaged) continue;
            (icon.isLambIcon ? icon.LambImage : icon.GoatImage).color = Color.red;
        }
    }
}

/// <summary>
/// The adoration presentation over a ranch animal.
/// </summary>
public class AnimationAdorationUI : MonoBehaviour
{
    public void Hide(bool instant = false)
    {
        Debug.LogError("Hide adoration");
        gameObject.SetActive(false);
    }
}

namespace src.UI.InfoCards
{
    /// <summary>
    /// The outline drawn around an info card.
    /// </summary>
    public class InfoCardOutlineRenderer : Graphic
    {
    }
}
