// Stand-in for the game (Assembly-CSharp): the menus and overlays (Lamb.UI) the plugins hook, with the
// buttons and graphics they use.
using System;
using Rewired;
using TMPro;
using Unify.Input;
using UnityEngine;
using UnityEngine.UI;

public class MMButton : Button
{
    public Action OnSelected;
    public Action OnDeselected;
    public Action OnConfirmDenied;
    public Action OnPointerEntered;
    public Action OnPointerExited;
    public Action OnTryNavigateLeft;
    public Action OnTryNavigateRight;

    public bool Interactable
    {
        get { return interactable; }
        set { interactable = value; }
    }
}

public class MMUIRadialGraphic : Graphic
{
}

namespace src.UI.InfoCards
{
    public class RecipeInfoCard : MonoBehaviour
    {
    }
}

namespace Lamb.UI
{
    // Base of every menu: Show opens it and pauses the simulation, Hide closes it.
    public class UIMenuBase : MonoBehaviour
    {
        public event Action OnHide;
        public event Action OnHidden;

        public bool IsShowing;

        /// <summary>
        /// The immediate flag is ignored here: both show callbacks run at once, while the game's
        /// menus play a show animation unless it is set.
        /// </summary>
        public void Show(bool immediate = false)
        {
            gameObject.SetActive(true);
            IsShowing = true;
            SimulationManager.Pause();
            OnShowStarted();
            OnShowCompleted();
        }

        /// <summary>
        /// The immediate flag is ignored here too: the menu deactivates at once and both hide
        /// callbacks and events fire in the same call, with no hide animation in between.
        /// </summary>
        public void Hide(bool immediate = false)
        {
            IsShowing = false;
            OnHideStarted();
            if (OnHide != null) OnHide();
            gameObject.SetActive(false);
            SimulationManager.UnPause();
            OnHideCompleted();
            if (OnHidden != null) OnHidden();
        }

        public virtual void OnCancelButtonInput()
        {
            Hide();
        }

        protected virtual void OnShowStarted()
        {
        }

        protected virtual void OnShowCompleted()
        {
        }

        protected virtual void OnHideStarted()
        {
        }

        protected virtual void OnHideCompleted()
        {
        }
    }

    public class UIPlayerDetailsMenuController : UIMenuBase
    {
    }

    public class UICookingFireMenuController : UIMenuBase
    {
    }

    // Assigns connected gamepads to the Lamb side (-1) or the goat side (1) and spawns the goats.
    public class UICoopAssignController : UIMenuBase
    {
        public static int[] displayedConnectedGamepadsPreviousSelection = new int[4];
        private static int keyboardInputOptionPreviousSelection = -1;

        internal CoopAssignInputOption[] displayedConnectedGamepads;
        internal CoopAssignInputOption keyboardInputOption;
        private float preventSpawnBufferTime;
        private bool confirmLock;
        public bool mouseToggleDisabled;
        public MMButton spawnButton;
        public RectTransform GamepadContentContainer;

        // Stands in for the menu's prefab: four gamepad options, the keyboard option and the spawn
        // button.
        private void Awake()
        {
            if (GamepadContentContainer == null)
            {
                GamepadContentContainer = new GameObject("Gamepads", typeof(RectTransform)).GetComponent<RectTransform>();
                GamepadContentContainer.SetParent(transform, false);
            }
            if (displayedConnectedGamepads == null)
            {
                displayedConnectedGamepads = new CoopAssignInputOption[4];
                for (int i = 0; i < displayedConnectedGamepads.Length; i++)
                {
                    displayedConnectedGamepads[i] = CreateOption("Gamepad " + (i + 1), GamepadContentContainer);
                }
            }
            if (keyboardInputOption == null)
            {
                keyboardInputOption = CreateOption("Keyboard", transform);
            }
            if (spawnButton == null)
            {
                spawnButton = new GameObject("Spawn Button", typeof(RectTransform), typeof(MMButton)).GetComponent<MMButton>();
                spawnButton.transform.SetParent(transform, false);
                spawnButton.onClick.AddListener(ConfirmSpawnButtonPress);
                spawnButton.gameObject.SetActive(false);
            }
        }

        private static CoopAssignInputOption CreateOption(string name, Transform parent)
        {
            GameObject option = new GameObject(name, typeof(RectTransform));
            option.transform.SetParent(parent, false);
            return option.AddComponent<CoopAssignInputOption>();
        }

        private void OnEnable()
        {
            preventSpawnBufferTime = Time.realtimeSinceStartup;
            confirmLock = false;
        }

        protected override void OnShowStarted()
        {
        }

        private void Update()
        {
            UpdateDisplayedConnectedGamepads();
        }

        // One option per connected pad, as many as the menu has.
        private void UpdateDisplayedConnectedGamepads()
        {
            int connected = ReInput.controllers != null ? ReInput.controllers.Joysticks.Count : 0;
            for (int i = 0; i < displayedConnectedGamepads.Length; i++)
            {
                if (displayedConnectedGamepads[i] != null) displayedConnectedGamepads[i].gameObject.SetActive(i < connected);
            }
            CheckInputsForSpawnButton();
        }

        // The spawn button shows once a shown pad is on the goat side.
        private void CheckInputsForSpawnButton()
        {
            bool anyGoat = false;
            foreach (CoopAssignInputOption option in displayedConnectedGamepads)
            {
                if (option != null && option.gameObject.activeSelf && option.selection == 1) anyGoat = true;
            }
            if (spawnButton != null) spawnButton.gameObject.SetActive(anyGoat);
        }

        private void ConfirmSpawnButtonPress()
        {
            confirmLock = true;
            Hide();
        }

        // Every pad goes back to the Lamb's Rewired player.
        public static void SetInputForSoloPlay()
        {
            Player lamb = RewiredInputManager.GetPlayer(0);
            if (lamb == null || ReInput.controllers == null) return;
            foreach (Joystick joystick in ReInput.controllers.Joysticks) lamb.controllers.AddController(joystick, true);
        }
    }

    // Asks for the cult's name; the world waits while it is open.
    public class UICultNameMenuController : UIMenuBase
    {
        public event Action<string> OnNameConfirmed;

        private TMP_InputField _nameInputField;

        private void Awake()
        {
            if (_nameInputField == null)
            {
                GameObject input = new GameObject("Name Input", typeof(RectTransform));
                input.transform.SetParent(transform, false);
                _nameInputField = input.AddComponent<TMP_InputField>();
            }
        }

        protected override void OnShowStarted()
        {
            Time.timeScale = 0f;
        }

        protected override void OnShowCompleted()
        {
        }

        private void OnConfirmButtonClicked()
        {
            Time.timeScale = 1f;
            if (OnNameConfirmed != null) OnNameConfirmed(_nameInputField.text);
            Hide();
        }
    }

    public class UICookingMinigameOverlayController : MonoBehaviour
    {
        private Structure structure;
        private Interaction kitchen;
        public int Hits;
        public PlayerFarming HitBy;

        public void Initialise(Structure structure, Interaction kitchen)
        {
            this.structure = structure;
            this.kitchen = kitchen;
        }

        // An interact press while menus are free scores a hit for the cook.
        private void Update()
        {
            UIManager manager = MonoSingleton<UIManager>.Instance;
            if (manager != null && manager.MenusBlocked)
            {
                return;
            }
            if (InputManager.Gameplay.GetInteractButtonDown())
            {
                Hits++;
                HitBy = PlayerFarming.Instance;
            }
        }

        public void Close()
        {
            Destroy(gameObject);
        }
    }

    public class UIRebuildBedMinigameOverlayController : MonoBehaviour
    {
        private Structure structure;
        private Interaction kitchen;
        public int Hits;
        public PlayerFarming HitBy;

        public void Initialise(Structure structure, Interaction kitchen)
        {
            this.structure = structure;
            this.kitchen = kitchen;
        }

        public void Initialise(Structure structure)
        {
            this.structure = structure;
        }

        // An interact press while menus are free hammers once for the repairer.
        private void Update()
        {
            UIManager manager = MonoSingleton<UIManager>.Instance;
            if (manager != null && manager.MenusBlocked)
            {
                return;
            }
            if (InputManager.Gameplay.GetInteractButtonDown())
            {
                Hits++;
                HitBy = PlayerFarming.Instance;
            }
        }

        public void Close()
        {
            Destroy(gameObject);
        }
    }
}

namespace Lamb.UI.PauseMenu
{
    public class UIPauseMenuController : UIMenuBase
    {
        private MMButton _coopButton;
        private TextMeshProUGUI _coopButtonText;
        private bool DenyCoop;

        // Stands in for the menu's prefab: a button column holding the co-op button.
        private void Awake()
        {
            if (_coopButton == null)
            {
                GameObject buttons = new GameObject("Buttons", typeof(RectTransform));
                buttons.transform.SetParent(transform, false);
                _coopButton = new GameObject("Coop Button", typeof(RectTransform), typeof(MMButton)).GetComponent<MMButton>();
                _coopButton.transform.SetParent(buttons.transform, false);
                _coopButtonText = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
                _coopButtonText.transform.SetParent(_coopButton.transform, false);
            }
        }

        private void Start()
        {
            _coopButton.onClick.AddListener(OnCoopButtonPressed);
            RefreshCoopText();
        }

        // Two players at most: the button adds the second player or removes it.
        private void OnCoopButtonPressed()
        {
            Hide();
            if (PlayerFarming.playersCount < 2) CoopManager.AddPlayerFromMenu();
            else CoopManager.RemovePlayerFromMenu();
        }

        private void RefreshCoopText()
        {
            if (_coopButtonText != null) _coopButtonText.text = PlayerFarming.playersCount < 2 ? "Add Player" : "Remove Player";
            if (_coopButton != null) _coopButton.Interactable = !DenyCoop;
        }
    }
}

namespace Lamb.UI.KitchenMenu
{
    public class UIKitchenMenuController : UIMenuBase
    {
    }
}

namespace Lamb.UI.FollowerInteractionWheel
{
    public class UIFollowerInteractionWheelOverlayController : UIMenuBase
    {
        private Follower _follower;
        private PlayerFarming _playerFarming;

        public void Show(Follower follower, PlayerFarming playerFarming)
        {
            _follower = follower;
            _playerFarming = playerFarming;
            Show();
        }
    }
}

namespace Lamb.UI.DeathScreen
{
    public class UIDeathScreenOverlayController : UIMenuBase
    {
        public static UIDeathScreenOverlayController Instance;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
