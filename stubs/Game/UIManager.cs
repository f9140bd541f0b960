// Stand-in for the game (Assembly-CSharp): the UI manager that opens menus, the UI navigator and the
// scene singleton base they share.
using Lamb.UI;
using Lamb.UI.FollowerInteractionWheel;
using Lamb.UI.KitchenMenu;
using Lamb.UI.PauseMenu;
using MMTools;
using UnityEngine;
using UnityEngine.UI;

public class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T _instance;

    // The live instance in the scene, found on first use.
    public static T Instance
    {
        get
        {
            if (_instance == null) _instance = FindObjectOfType<T>();
            return _instance;
        }
        set { _instance = value; }
    }
}

public class UIManager : MonoSingleton<UIManager>
{
    public bool ForceBlockPause;
    public bool ForceBlockMenus;
    public bool ForceDisableSaving;

    // Menus are blocked while forced, during a transition or conversation, and while a menu is open.
    public bool MenusBlocked
    {
        get
        {
            if (ForceBlockMenus || MMTransition.IsPlaying || MMConversation.isPlaying)
            {
                return true;
            }
            foreach (UIMenuBase menu in FindObjectsOfType<UIMenuBase>())
            {
                if (menu != null && menu.gameObject.activeInHierarchy) return true;
            }
            return false;
        }
    }

    public static void PlayAudio(string path)
    {
    }

    public UIPauseMenuController ShowPauseMenu(PlayerFarming playerFarming)
    {
        return ShowMenu<UIPauseMenuController>("Pause Menu");
    }

    public UIPlayerDetailsMenuController ShowDetailsMenu(PlayerFarming playerFarming)
    {
        return ShowMenu<UIPlayerDetailsMenuController>("Player Details Menu");
    }

    public UICoopAssignController ShowCoopAssignMenu()
    {
        return ShowMenu<UICoopAssignController>("Coop Assign Menu");
    }

    public UICookingFireMenuController ShowCookingFireMenu()
    {
        return ShowMenu<UICookingFireMenuController>("Cooking Fire Menu");
    }

    public UIKitchenMenuController ShowKitchenMenu()
    {
        return ShowMenu<UIKitchenMenuController>("Kitchen Menu");
    }

    public UIFollowerInteractionWheelOverlayController ShowFollowerInteractionWheel(Follower follower, PlayerFarming playerFarming)
    {
        UIFollowerInteractionWheelOverlayController wheel = CreateMenu<UIFollowerInteractionWheelOverlayController>("Follower Interaction Wheel");
        wheel.Show(follower, playerFarming);
        return wheel;
    }

    public UICookingMinigameOverlayController ShowCookingMinigame(Structure structure, Interaction kitchen)
    {
        UICookingMinigameOverlayController minigame = CreateOverlay<UICookingMinigameOverlayController>("Cooking Minigame");
        minigame.Initialise(structure, kitchen);
        return minigame;
    }

    public UIRebuildBedMinigameOverlayController ShowRebuildBedMinigame(Structure structure, Interaction kitchen)
    {
        UIRebuildBedMinigameOverlayController minigame = CreateOverlay<UIRebuildBedMinigameOverlayController>("Rebuild Bed Minigame");
        minigame.Initialise(structure, kitchen);
        return minigame;
    }

    private T ShowMenu<T>(string name) where T : UIMenuBase
    {
        T menu = CreateMenu<T>(name);
        menu.Show();
        return menu;
    }

    // Stands in for instantiating the menu's prefab under the UI canvas.
    private T CreateMenu<T>(string name) where T : UIMenuBase
    {
        GameObject menuObject = new GameObject(name, typeof(RectTransform), typeof(Canvas));
        menuObject.SetActive(false);
        menuObject.transform.SetParent(transform, false);
        return menuObject.AddComponent<T>();
    }

    private T CreateOverlay<T>(string name) where T : MonoBehaviour
    {
        GameObject overlayObject = new GameObject(name, typeof(RectTransform), typeof(Canvas));
        overlayObject.transform.SetParent(transform, false);
        return overlayObject.AddComponent<T>();
    }
}

namespace src.UINavigator
{
    // Routes UI input; while AllowInputOnlyFromPlayer is set only that player drives the menus.
    public class UINavigatorNew : MonoSingleton<UINavigatorNew>
    {
        public PlayerFarming AllowInputOnlyFromPlayer;
        private Selectable _currentSelectable;

        // Moves the selection: the old button is deselected and the new one selected.
        public void NavigateToNew(Selectable selectable)
        {
            MMButton previous = _currentSelectable as MMButton;
            if (previous != null && previous != selectable && previous.OnDeselected != null) previous.OnDeselected();
            _currentSelectable = selectable;
            MMButton next = selectable as MMButton;
            if (next != null && next.OnSelected != null) next.OnSelected();
        }

        public void Clear()
        {
            _currentSelectable = null;
        }
    }
}
