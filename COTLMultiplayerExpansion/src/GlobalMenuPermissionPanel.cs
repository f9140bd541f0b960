/*
 * Gates the pause and inventory menus for players two to eight behind per-player switches, and
 * shows those switches as a panel on the controller assignment menu. The switches live in a static
 * array shared by every panel instance and by CanOpenGlobalMenu, and EnsureLoaded fills it once
 * from PlayerPrefs before either path reads it. Attach adds the panel component to a menu once and
 * Start builds the panel. Clicks or F2 to F8 then call Toggle, which flips a switch, saves it and
 * redraws the labels.
 */
using HarmonyLib;
using Lamb.UI;
using Lamb.UI.PauseMenu;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion;

internal sealed class GlobalMenuPermissionPanel : MonoBehaviour
{
    /// <summary>
    /// Keys are this prefix followed by the 1-based player number, so slot 1 is stored under the
    /// key ending in P2.
    /// </summary>
    private const string PlayerPrefsPrefix = "COTLMP8P.GlobalMenuAccess.P";

    /// <summary>
    /// Indexed by slot, 0 for P1 to 7 for P8. It is static, so the settings outlive any one menu
    /// and CanOpenGlobalMenu can read them without a panel.
    /// </summary>
    private static readonly bool[] Allowed = new bool[8];
    private static bool _loaded;
    private static float _nextBlockedLogAt;

    private GameObject _panel;
    private readonly TextMeshProUGUI[] _labels = new TextMeshProUGUI[8];

    public static void Attach(UICoopAssignController menu)
    {
        EnsureLoaded();
        if (menu == null || menu.gameObject == null) return;
        // The component check keeps repeated Attach calls on the same menu from stacking panels.
        if (menu.gameObject.GetComponent<GlobalMenuPermissionPanel>() == null)
            menu.gameObject.AddComponent<GlobalMenuPermissionPanel>();
    }

    public static bool CanOpenGlobalMenu(PlayerFarming player, string menuName)
    {
        EnsureLoaded();
        // Null players, the lamb and IDs of 0 or below are always allowed. Higher IDs are clamped,
        // so an ID of 9 uses the P8 switch.
        if (player == null || player.isLamb || player.playerID <= 0)
            return true;

        int slot = Mathf.Clamp(player.playerID, 0, 7);
        if (Allowed[slot])
            return true;

        // Logs at most once per second of unscaled time, which still advances when the time scale
        // is zero, so repeated blocked attempts do not flood the log.
        if (Time.unscaledTime >= _nextBlockedLogAt)
        {
            _nextBlockedLogAt = Time.unscaledTime + 1f;
            Plugin.Log.LogInfo(string.Format("[GlobalMenus] Blocked {0} from P{1}; permission is OFF", menuName, slot + 1));
        }
        return false;
    }

    private static void EnsureLoaded()
    {
        if (_loaded)
            return;

        _loaded = true;
        // P1 is forced on, and the other slots count as on only when a 1 is stored, so they
        // default to off.
        Allowed[0] = true;
        for (int slot = 1; slot < 8; slot++)
            Allowed[slot] = PlayerPrefs.GetInt(PlayerPrefsPrefix + (slot + 1), 0) == 1;
    }

    private void Start()
    {
        CreatePanel();
    }

    private void Update()
    {
        // Hotkeys work only while the panel is shown.
        if (_panel == null || !_panel.activeInHierarchy)
            return;

        // Unity's F-key codes are consecutive, so F2 maps to slot 1 (P2) and F8 to slot 7 (P8).
        for (int key = (int)KeyCode.F2; key <= (int)KeyCode.F8; key++)
        {
            if (Input.GetKeyDown((KeyCode)key))
                Toggle(key - (int)KeyCode.F2 + 1);
        }
    }

    private void CreatePanel()
    {
        if (_panel != null) return;

        RectTransform root = transform as RectTransform;
        if (root == null) return;

        // Existing menu text, inactive included, supplies the font so the labels match the game.
        // When there is none, each label keeps the default font of a new component.
        TextMeshProUGUI fontTemplate = GetComponentInChildren<TextMeshProUGUI>(true);
        _panel = new GameObject("COTLMP Global Menu Permissions", typeof(RectTransform), typeof(Image));
        _panel.transform.SetParent(root, false);
        _panel.transform.SetAsLastSibling();

        RectTransform rect = _panel.GetComponent<RectTransform>();
        // Anchored and pivoted at the top-right corner, so the 350 by 330 panel sits 32 units in
        // from the right edge and 72 down from the top.
        rect.anchorMin = new Vector2(1f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(1f, 1f);
        rect.anchoredPosition = new Vector2(-32f, -72f);
        rect.sizeDelta = new Vector2(350f, 330f);

        Image background = _panel.GetComponent<Image>();
        background.color = new Color(0.035f, 0.040f, 0.035f, 0.86f);
        // The background ignores pointer hits, so clicks on empty panel space are not swallowed by
        // it.
        background.raycastTarget = false;

        CreateLabel(_panel.transform, fontTemplate, "GLOBAL MENU ACCESS", new Vector2(0f, -9f), new Vector2(330f, 36f), 24f, TextAlignmentOptions.Center);
        CreateLabel(_panel.transform, fontTemplate, "Pause + inventory  |  Click or F2-F8", new Vector2(0f, -38f), new Vector2(330f, 25f), 15f, TextAlignmentOptions.Center);

        for (int slot = 0; slot < 8; slot++)
        {
            // A for loop's variable is shared across iterations, so each listener captures its own
            // copy; without it, every cell would toggle slot 8, the value left after the loop.
            int capturedSlot = slot;
            int column = slot % 2;
            int row = slot / 2;
            GameObject cell = new GameObject("P" + (slot + 1) + " Global Menu Permission", typeof(RectTransform), typeof(Image), typeof(Button));
            cell.transform.SetParent(_panel.transform, false);
            RectTransform cellRect = cell.GetComponent<RectTransform>();
            cellRect.anchorMin = new Vector2(0.5f, 1f);
            cellRect.anchorMax = new Vector2(0.5f, 1f);
            cellRect.pivot = new Vector2(0.5f, 1f);
            // Two columns of four rows: slot 5 is column 1, row 2, giving (83, -154). The last row
            // ends at -68 - 3 * 43 - 34 = -231, just above the separator at -245.
            cellRect.anchoredPosition = new Vector2(column == 0 ? -83f : 83f, -68f - row * 43f);
            cellRect.sizeDelta = new Vector2(154f, 34f);

            Image cellBackground = cell.GetComponent<Image>();
            cellBackground.color = slot == 0
                ? new Color(0.45f, 0.160f, 0.120f, 0.92f)
                : new Color(0.130f, 0.140f, 0.130f, 0.92f);
            Button button = cell.GetComponent<Button>();
            // P1's cell is shaded red, cannot be clicked and gets no listener.
            button.interactable = slot != 0;
            if (slot != 0)
                button.onClick.AddListener(delegate { Toggle(capturedSlot); });

            // Labels start empty, and RefreshLabels fills all eight once the grid exists.
            _labels[slot] = CreateLabel(cell.transform, fontTemplate, string.Empty, Vector2.zero, new Vector2(150f, 32f), 18f, TextAlignmentOptions.Center);
        }

        CreateEmergencyHelp(_panel.transform, fontTemplate);
        RefreshLabels();
        Plugin.Log.LogInfo("[GlobalMenus] Added P1-P8 permission panel to controller assignment menu");
    }

    /// <summary>
    /// Only draws the separator, the F10 badge and the help text; no key handling is set up here.
    /// </summary>
    private static void CreateEmergencyHelp(Transform parent, TextMeshProUGUI fontTemplate)
    {
        GameObject separator = new GameObject("Emergency Separator", typeof(RectTransform), typeof(Image));
        separator.transform.SetParent(parent, false);
        RectTransform separatorRect = separator.GetComponent<RectTransform>();
        separatorRect.anchorMin = new Vector2(0.5f, 1f);
        separatorRect.anchorMax = new Vector2(0.5f, 1f);
        separatorRect.pivot = new Vector2(0.5f, 1f);
        separatorRect.anchoredPosition = new Vector2(0f, -245f);
        separatorRect.sizeDelta = new Vector2(318f, 2f);
        Image separatorImage = separator.GetComponent<Image>();
        separatorImage.color = new Color(0.580f, 0.160f, 0.120f, 0.80f);
        separatorImage.raycastTarget = false;

        GameObject badge = new GameObject("F10 Emergency Badge", typeof(RectTransform), typeof(Image));
        badge.transform.SetParent(parent, false);
        RectTransform badgeRect = badge.GetComponent<RectTransform>();
        badgeRect.anchorMin = new Vector2(0.5f, 1f);
        badgeRect.anchorMax = new Vector2(0.5f, 1f);
        badgeRect.pivot = new Vector2(0.5f, 1f);
        badgeRect.anchoredPosition = new Vector2(-128f, -261f);
        badgeRect.sizeDelta = new Vector2(58f, 38f);
        Image badgeImage = badge.GetComponent<Image>();
        badgeImage.color = new Color(0.480f, 0.120f, 0.090f, 0.96f);
        badgeImage.raycastTarget = false;
        TextMeshProUGUI f10 = CreateLabel(badge.transform, fontTemplate, "F10", Vector2.zero, new Vector2(56f, 36f), 20f, TextAlignmentOptions.Center);
        f10.color = new Color(1f, 0.880f, 0.520f, 1f);

        CreateLabel(parent, fontTemplate, "EMERGENCY RECOVERY", new Vector2(35f, -257f), new Vector2(235f, 28f), 18f, TextAlignmentOptions.Left);
        TextMeshProUGUI help = CreateLabel(
            parent,
            fontTemplate,
            "Closes stuck menus and restores players, camera and controls.",
            new Vector2(35f, -284f),
            new Vector2(235f, 39f),
            12.5f,
            TextAlignmentOptions.TopLeft);
        help.fontStyle = FontStyles.Normal;
        help.color = new Color(0.780f, 0.780f, 0.730f, 1f);
        help.enableWordWrapping = true;
    }

    private static TextMeshProUGUI CreateLabel(Transform parent, TextMeshProUGUI template, string value, Vector2 anchoredPosition, Vector2 size, float fontSize, TextAlignmentOptions alignment)
    {
        GameObject labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelObject.transform.SetParent(parent, false);
        RectTransform rect = labelObject.GetComponent<RectTransform>();
        // The top-centre anchor and pivot make anchoredPosition an offset from the parent's top
        // middle, so Vector2.zero puts a label at the top centre of its cell.
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;

        TextMeshProUGUI label = labelObject.GetComponent<TextMeshProUGUI>();
        if (template != null)
        {
            label.font = template.font;
            label.fontSharedMaterial = template.fontSharedMaterial;
        }
        label.text = value;
        label.fontSize = fontSize;
        label.fontStyle = FontStyles.Bold;
        label.alignment = alignment;
        label.color = Color.white;
        // Labels ignore pointer hits so clicks on a cell's text still reach that cell's Button.
        label.raycastTarget = false;
        return label;
    }

    private void Toggle(int slot)
    {
        if (slot <= 0 || slot >= 8) return; // P1 is the owner and always controls the game.
        Allowed[slot] = !Allowed[slot];
        // Saved at once under the 1-based number, so toggling slot 2 writes the key ending in P3,
        // and the change persists across restarts.
        PlayerPrefs.SetInt(PlayerPrefsPrefix + (slot + 1), Allowed[slot] ? 1 : 0);
        PlayerPrefs.Save();
        RefreshLabels();
        Plugin.Log.LogInfo(string.Format("[GlobalMenus] P{0} permission changed to {1}", slot + 1, Allowed[slot] ? "ON" : "OFF"));
    }

    private void RefreshLabels()
    {
        for (int slot = 0; slot < _labels.Length; slot++)
        {
            if (_labels[slot] == null) continue;
            // Slot 0 always reads as on. For example, slot 3 switched off reads P4  OFF in grey,
            // while P1 and switched-on slots are gold.
            _labels[slot].text = slot == 0 ? "P1  ALWAYS ON" : string.Format("P{0}  {1}", slot + 1, Allowed[slot] ? "ON" : "OFF");
            _labels[slot].color = slot == 0 || Allowed[slot]
                ? new Color(1f, 0.86f, 0.48f, 1f)
                : new Color(0.72f, 0.72f, 0.68f, 1f);
        }
    }
}
