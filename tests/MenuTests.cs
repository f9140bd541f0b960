// Menus and minigames: personal overlays that leave the others playing (M9), the single-user
// kitchen and timing minigames (M10), minigame input and the kitchen walker routed to the owner
// (M11), independent hold actions and interaction ownership (M12), the global menu access panel
// (M19), the 8P difficulty row (M20) and the cult-name confirm (M21).
using Lamb.UI;
using Lamb.UI.FollowerInteractionWheel;
using Lamb.UI.KitchenMenu;
using Lamb.UI.PauseMenu;
using MMTools;
using Rewired;
using src.UINavigator;
using TMPro;
using UnityEngine;
using Xunit;

namespace COTLMP.Tests
{
    /// <summary>
    /// xUnit calls Dispose after each test, so a pad connected by OpenAssignMenu does not carry
    /// over into later tests.
    /// </summary>
    public sealed class MenuTests : GameTest, System.IDisposable
    {
        private Joystick _pad;

        // A pad plugged in for the assignment menu (it closes itself without one) is unplugged.
        public void Dispose()
        {
            if (_pad != null) ReInput.controllers.DisconnectJoystick(_pad);
        }

        /// <summary>
        /// Rewired action ids that PadPress and SetAxis send on a player's behalf.
        /// </summary>
        private const int Interact = 9, Horizontal = 35, Accept = 38;

        /// <summary>The hub with its players placed (the spawn formation runs a frame later).</summary>
        private static void Hub(int players)
        {
            StartHub(players);
            // Half a second lets the delayed spawn formation finish before the test moves or reads
            // player positions.
            EngineLoop.RunFor(0.5f);
        }

        private static T Spawn<T>(string name, Vector3 position) where T : Component
        {
            GameObject obj = new GameObject(name, typeof(T));
            obj.transform.position = position;
            return obj.GetComponent<T>();
        }

        /// <summary>The player presses a Rewired action for one frame.</summary>
        private static void PadPress(int slot, int action)
        {
            // Rewired player index equals the slot, so slot 1 is P2. The button is held for one
            // frame and released for one, so each call is one separate press.
            Player pad = ReInput.players.GetPlayer(slot);
            pad.SetButton(action, true);
            Frames();
            pad.SetButton(action, false);
            Frames();
        }

        private static UIFollowerInteractionWheelOverlayController OpenFollowerWheel(PlayerFarming player)
        {
            // A new follower interaction is triggered with the player's state; after one frame the
            // wheel it opens is fetched from the scene.
            Spawn<Interaction_FollowerInteraction>("Follower", Vector3.zero).OnInteract(player.state);
            Frames();
            return Object.FindObjectOfType<UIFollowerInteractionWheelOverlayController>();
        }

        // ---- M9 personal menus ----

        [Fact]
        public void M9_PersonalMenusDoNotPauseOthers()
        {
            // P2 opens a personal wheel: the test expects the game to keep running, input limited
            // to P2, only P2 held in InActive, and a "P2" owner badge.
            Hub(3);
            PlayerFarming p2 = Player(1);
            UIFollowerInteractionWheelOverlayController wheel = OpenFollowerWheel(p2);
            EngineLoop.RunFor(0.3f);

            Assert.False(SimulationManager.IsPaused);
            Assert.False(UIManager.Instance.MenusBlocked);
            Assert.Same(p2, UINavigatorNew.Instance.AllowInputOnlyFromPlayer);
            Assert.Equal(StateMachine.State.InActive, p2.state.CURRENT_STATE);
            Transform badge = wheel.transform.Find("COTLMP Menu Owner P2");
            Assert.Equal("P2", badge.GetComponentInChildren<TextMeshProUGUI>().text);

            // Closing the wheel returns P2 to Idle and gives input back to the Lamb.
            wheel.Hide();
            Assert.Equal(StateMachine.State.Idle, p2.state.CURRENT_STATE);
            Assert.Same(Player(0), UINavigatorNew.Instance.AllowInputOnlyFromPlayer);
        }

        [Fact]
        public void M9_SecondMenuKeepsFirstOwnerHeld()
        {
            // The first menu is the cooking fire: closing the follower wheel frees everyone (M5).
            Hub(4);
            PlayerFarming p2 = Player(1), p3 = Player(2);
            // P2 starts in Moving so the test can check later that closing the fire restores that
            // exact state.
            p2.state.CURRENT_STATE = StateMachine.State.Moving;
            Spawn<Interaction_CookingFire>("Cooking Fire", Vector3.zero).OnInteract(p2.state);
            OpenFollowerWheel(p3);
            EngineLoop.RunFor(0.3f);

            // Only the two menu owners are held; P1 and P4 keep playing.
            Assert.Equal(StateMachine.State.InActive, p2.state.CURRENT_STATE);
            Assert.Equal(StateMachine.State.InActive, p3.state.CURRENT_STATE);
            Assert.NotEqual(StateMachine.State.InActive, Player(0).state.CURRENT_STATE);
            Assert.NotEqual(StateMachine.State.InActive, Player(3).state.CURRENT_STATE);

            Object.FindObjectOfType<UICookingFireMenuController>().Hide();
            // Closing the fire frees P2 only; P3 stays held because its wheel is still open.
            Assert.Equal(StateMachine.State.Moving, p2.state.CURRENT_STATE);
            Assert.Equal(StateMachine.State.InActive, p3.state.CURRENT_STATE);
        }

        [Fact]
        public void M9_ReopenedMenuGetsItsOverlayAgain()
        {
            Hub(3);
            UIFollowerInteractionWheelOverlayController wheel = OpenFollowerWheel(Player(1));
            EngineLoop.RunFor(0.3f);
            wheel.Hide();

            wheel.Show(null, Player(2));
            EngineLoop.RunFor(0.3f);
            // The badge is named after the current owner, so reopening the wheel for P3 must
            // produce a "P3" badge.
            Assert.NotNull(wheel.transform.Find("COTLMP Menu Owner P3"));
        }

        [Fact]
        public void M9_OverlaysClosedOnTransition()
        {
            Hub(3);
            Spawn<Interaction_CookingFire>("Cooking Fire", Vector3.zero).OnInteract(Player(1).state);
            UIFollowerInteractionWheelOverlayController wheel = OpenFollowerWheel(Player(2));
            UICookingFireMenuController fire = Object.FindObjectOfType<UICookingFireMenuController>();

            // A room transition is expected to close both personal menus, log the count, and free
            // the owners.
            MMTransition.Play(MMTransition.TransitionType.ChangeRoom);

            Assert.False(wheel.gameObject.activeSelf);
            Assert.False(fire.gameObject.activeSelf);
            Assert.Contains("Transition cleanup closed 2 personal menu(s)", Log);
            Assert.Equal(StateMachine.State.Idle, Player(1).state.CURRENT_STATE);
        }

        // ---- M10 single-user kitchen and timing minigames ----

        [Fact]
        public void M10_SingleUserKitchenMenu()
        {
            Hub(3);
            Interaction_Kitchen kitchenA = Spawn<Interaction_Kitchen>("Kitchen A", new Vector3(4f, 0f, 0f));
            Interaction_Kitchen kitchenB = Spawn<Interaction_Kitchen>("Kitchen B", new Vector3(-4f, 0f, 0f));
            Player(1).currentInteraction = kitchenA;
            Player(2).currentInteraction = kitchenB;

            // A frame after P2's kitchen menu opens, P3's request at another kitchen is rejected;
            // there is still one menu and the game is not paused.
            kitchenA.ShowMenu();
            Frames();
            kitchenB.ShowMenu();
            Assert.Single(Object.FindObjectsOfType<UIKitchenMenuController>());
            Assert.Contains("Kitchen is already in use; rejected P3", Log);
            Assert.False(SimulationManager.IsPaused);

            Object.FindObjectOfType<UIKitchenMenuController>().Hide();
            // Once the first menu is hidden, P3 can open the kitchen and input passes to P3.
            kitchenB.ShowMenu();
            Frames();
            Assert.Single(Object.FindObjectsOfType<UIKitchenMenuController>());
            Assert.Same(Player(2), UINavigatorNew.Instance.AllowInputOnlyFromPlayer);
        }

        [Fact]
        public void M10_CookAllGuardKeepsOneCook()
        {
            Hub(3);
            Interaction_Kitchen kitchenA = Spawn<Interaction_Kitchen>("Kitchen A", new Vector3(4f, 0f, 0f));
            Interaction_Kitchen kitchenB = Spawn<Interaction_Kitchen>("Kitchen B", new Vector3(-4f, 0f, 0f));
            Player(1).currentInteraction = kitchenA;
            Player(2).currentInteraction = kitchenB;
            Vector3 p3Start = Player(2).transform.position;

            // P3's CookAll at the second kitchen must not start a second minigame; its unchanged
            // position shows it was not walked to the kitchen.
            kitchenA.CookAll();
            Frames(2);
            kitchenB.CookAll();
            Frames(2);

            Assert.Single(Object.FindObjectsOfType<UICookingMinigameOverlayController>());
            Assert.Equal(p3Start, Player(2).transform.position);
            Assert.Contains("Prevented overlapping cooking timing minigames", Log);
        }

        [Fact]
        public void M10_RepairGuardAndClaim()
        {
            Hub(3);
            Interaction_RepairStructure bedA = Spawn<Interaction_RepairStructure>("Bed A", Vector3.zero);
            Interaction_RepairStructure bedB = Spawn<Interaction_RepairStructure>("Bed B", Vector3.one);
            Player(1).currentInteraction = bedA;
            Player(2).currentInteraction = bedB;

            bedA.OnInteract(Player(1).state);
            Frames();
            // While P2's repair minigame is open, P3's repair is refused and the log names both
            // repair and cooking.
            bedB.OnInteract(Player(2).state);
            UIRebuildBedMinigameOverlayController minigame = Object.FindObjectOfType<UIRebuildBedMinigameOverlayController>();
            Assert.Single(Object.FindObjectsOfType<UIRebuildBedMinigameOverlayController>());
            Assert.Contains("Prevented overlapping repair/cooking timing minigames", Log);

            // After the minigame closes and a frame passes, P3's repair is accepted and opens a
            // single new minigame.
            minigame.Close();
            Frames();
            bedB.OnInteract(Player(2).state);
            Assert.Single(Object.FindObjectsOfType<UIRebuildBedMinigameOverlayController>());
        }

        // ---- M11 minigame input and the kitchen walker ----

        [Fact]
        public void M11_MinigameInputAndWalkerRoutedToOwner()
        {
            Hub(3);
            Interaction_Kitchen kitchen = Spawn<Interaction_Kitchen>("Kitchen", new Vector3(6f, 2f, 0f));
            Vector3 lambStart = Player(0).transform.position;
            Player(1).currentInteraction = kitchen;

            // CookAll walks the interacting player, P2, to the kitchen; the Lamb is not moved.
            kitchen.CookAll();
            Frames(2);
            Assert.Equal(kitchen.transform.position, Player(1).transform.position);
            Assert.Equal(lambStart, Player(0).transform.position);

            UICookingMinigameOverlayController minigame = Object.FindObjectOfType<UICookingMinigameOverlayController>();
            // Presses from P1 and P3 must not count; only the owner P2's press adds a hit and is
            // recorded in HitBy.
            PadPress(0, Interact);
            PadPress(2, Interact);
            Assert.Equal(0, minigame.Hits);
            PadPress(1, Interact);
            Assert.Equal(1, minigame.Hits);
            Assert.Same(Player(1), minigame.HitBy);
        }

        // ---- M12 hold actions, shared building, interaction ownership ----

        [Fact]
        public void M12_IndependentHoldActionsAndOwnership()
        {
            Hub(3);
            Interaction_PlayerClearRubble rubble = Spawn<Interaction_PlayerClearRubble>("Rubble", Vector3.zero);
            // The player who interacts becomes the owner, even when that player is not the Lamb.
            rubble.OnInteract(Player(1).state);
            Assert.Same(Player(1), rubble.playerFarming);

            // Starting the hold must not freeze the other players, so each hold action stays
            // independent.
            rubble.OnHoldToInteractStarted();
            Assert.NotEqual(StateMachine.State.InActive, Player(0).state.CURRENT_STATE);
            Assert.NotEqual(StateMachine.State.InActive, Player(2).state.CURRENT_STATE);
            Assert.True(Spawn<Interaction_PlayerBuild>("Build", Vector3.zero).CanMultiplePlayersInteract);
        }

        // ---- M19 global menu access ----

        /// <summary>The host opens the controller-assignment menu, a pad plugged in before the hub.</summary>
        private UICoopAssignController OpenAssignMenu()
        {
            // The pad is connected before the hub and kept in _pad, so Dispose can disconnect it.
            _pad = ReInput.controllers.ConnectJoystick("Pad");
            Hub(3);
            UICoopAssignController menu = UIManager.Instance.ShowCoopAssignMenu();
            Frames();
            return menu;
        }

        private static TextMeshProUGUI AccessLabel(UICoopAssignController menu, int player)
        {
            return menu.transform.Find("COTLMP Global Menu Permissions/P" + player + " Global Menu Permission").GetComponentInChildren<TextMeshProUGUI>();
        }

        private static void SetAccess(UICoopAssignController menu, int player, bool on)
        {
            // "P1  ALWAYS ON" also ends in " ON", so P1 always reads as on. For player 3 the key
            // is F1 + 2, which is F3; it is pressed only when the label differs from the wanted
            // state.
            if (AccessLabel(menu, player).text.EndsWith(" ON") != on) Press(KeyCode.F1 + (player - 1));
        }

        [Fact]
        public void M19_GlobalMenuAccessPanel()
        {
            UICoopAssignController menu = OpenAssignMenu();
            SetAccess(menu, 3, false);
            // P3 is first forced off, so F3 must switch it on, update the label, and save 1 in
            // PlayerPrefs.
            Press(KeyCode.F3);
            Assert.Equal("P3  ON", AccessLabel(menu, 3).text);
            Assert.Equal(1, PlayerPrefs.GetInt("COTLMP8P.GlobalMenuAccess.P3"));

            string before = AccessLabel(menu, 2).text;
            // Clicking P2's row must change its label as F2 would; P1's row stays ALWAYS ON.
            menu.transform.Find("COTLMP Global Menu Permissions/P2 Global Menu Permission").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.NotEqual(before, AccessLabel(menu, 2).text);
            Assert.Equal("P1  ALWAYS ON", AccessLabel(menu, 1).text);
        }

        [Fact]
        public void M19_SwitchedOffSlotBlocksPauseButNeverTheLamb()
        {
            UICoopAssignController menu = OpenAssignMenu();
            SetAccess(menu, 2, false);
            SetAccess(menu, 3, true);
            menu.Hide();

            // With access off, P2 gets neither the pause nor the details menu (null); P3 with
            // access on and the Lamb still get the pause menu.
            Assert.Null(UIManager.Instance.ShowPauseMenu(Player(1)));
            Assert.Null(UIManager.Instance.ShowDetailsMenu(Player(1)));
            Assert.NotNull(UIManager.Instance.ShowPauseMenu(Player(2)));
            Assert.NotNull(UIManager.Instance.ShowPauseMenu(Player(0)));
        }

        // ---- M20 8P difficulty row ----

        /// <summary>The Lamb pauses, NORMAL saved; returns the difficulty row.</summary>
        private static MMButton OpenDifficultyRow(out UIPauseMenuController pause)
        {
            Hub(2);
            // Saved before the menu opens, so the row starts from value 1, which the label shows
            // as NORMAL.
            PlayerPrefs.SetInt("COTLMP.8PDifficulty", 1);
            pause = UIManager.Instance.ShowPauseMenu(Player(0));
            Frames();
            return pause.transform.Find("Buttons/COTLMP 8P Difficulty Button").GetComponent<MMButton>();
        }

        [Fact]
        public void M20_DifficultyRowCyclesAndSaves()
        {
            MMButton row = OpenDifficultyRow(out UIPauseMenuController pause);
            TextMeshProUGUI label = row.GetComponentInChildren<TextMeshProUGUI>();
            Assert.Equal("8P DIFFICULTY: NORMAL", label.text);

            // Each click steps up one value and saves it: 1 NORMAL → 2 HARD → 3 → wraps to 0 EASY.
            // The pause menu stays open throughout.
            row.onClick.Invoke();
            Assert.Equal("8P DIFFICULTY: HARD", label.text);
            Assert.Equal(2, PlayerPrefs.GetInt("COTLMP.8PDifficulty"));
            row.onClick.Invoke();
            row.onClick.Invoke();
            Assert.Equal("8P DIFFICULTY: EASY", label.text);
            Assert.Equal(0, PlayerPrefs.GetInt("COTLMP.8PDifficulty"));
            Assert.True(pause.gameObject.activeSelf);
        }

        [Fact]
        public void M20_StickStepsOncePerPush()
        {
            MMButton row = OpenDifficultyRow(out _);
            UINavigatorNew.Instance.NavigateToNew(row);
            Player pad = ReInput.players.GetPlayer(0);
            // Holding left for five frames steps once, from 1 to 0. Releasing and pushing again
            // steps from 0, wrapping round to EXTREME.
            pad.SetAxis(Horizontal, -1f);
            Frames(5);
            Assert.Equal(0, PlayerPrefs.GetInt("COTLMP.8PDifficulty"));
            pad.SetAxis(Horizontal, 0f);
            Frames();
            pad.SetAxis(Horizontal, -1f);
            Frames(2);
            pad.SetAxis(Horizontal, 0f);
            Frames();
            Assert.Equal("8P DIFFICULTY: EXTREME", row.GetComponentInChildren<TextMeshProUGUI>().text);
        }

        [Fact]
        public void M20_SecondAttachAddsNoSecondRow()
        {
            OpenDifficultyRow(out UIPauseMenuController pause);
            // Start is called again through reflection, and the test expects the row not to be
            // added a second time.
            CallGame(pause, "Start");
            Assert.Single(pause.GetComponentsInChildren<MMButton>(true), b => b.name == "COTLMP 8P Difficulty Button");
        }

        // ---- M21 cult-name menu ----

        private static UICultNameMenuController ShowCultNameMenu(string name, System.Action<string> confirmed)
        {
            UICultNameMenuController menu = new GameObject("Cult Name Menu", typeof(RectTransform)).AddComponent<UICultNameMenuController>();
            // The handler is attached and the name typed before Show, so the first accepted
            // confirm reports that name.
            menu.OnNameConfirmed += confirmed;
            menu.GetComponentInChildren<TMP_InputField>().text = name;
            menu.Show();
            return menu;
        }

        [Fact]
        public void M21_CultNameEnterConfirms()
        {
            Hub(3);
            string confirmed = null;
            UICultNameMenuController menu = ShowCultNameMenu("Lambs", n => confirmed = n);
            // The menu is expected not to stop game time.
            Assert.Equal(1f, Time.timeScale);
            // A Return right after showing is ignored; after 0.4 s a Return confirms the name and
            // closes the menu.
            Press(KeyCode.Return);
            Assert.Null(confirmed);

            EngineLoop.RunFor(0.4f);
            Press(KeyCode.Return);
            Assert.Equal("Lambs", confirmed);
            Assert.False(menu.gameObject.activeSelf);
        }

        [Fact]
        public void M21_CoopAcceptConfirmsOnlyANamedCult()
        {
            Hub(3);
            string confirmed = null;
            UICultNameMenuController menu = ShowCultNameMenu("  ", n => confirmed = n);
            EngineLoop.RunFor(0.4f);
            // P3's accept is ignored for a whitespace-only name and confirms once a real name is
            // typed.
            PadPress(2, Accept);
            Assert.Null(confirmed);

            menu.GetComponentInChildren<TMP_InputField>().text = "Goats";
            PadPress(2, Accept);
            Assert.Equal("Goats", confirmed);
        }
    }
}
