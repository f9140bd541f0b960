// Players and controllers (M14-M18, M22-M25, M45): Rewired and the player slots grown to eight,
// pads that add and remove players, the assignment menu, spawn formation and visuals, respawns,
// revives, per-slot colours and controller ownership.
using System.Linq;
using Lamb.UI;
using Lamb.UI.PauseMenu;
using MMTools;
using Rewired;
using TMPro;
using Unify.Input;
using UnityEngine;
using Xunit;

namespace COTLMP.Tests
{
    /// <summary>
    /// Each test drives the game through virtual Rewired pads and its own co-op calls, then checks
    /// player counts, which Rewired slot owns which pad, and lines in the plugin's log. xUnit
    /// builds a new instance for every test, so the constructor and Dispose bracket each one with
    /// the same reset.
    /// </summary>
    public sealed class PlayerTests : GameTest, System.IDisposable
    {
        public PlayerTests()
        {
            // This is the same reset as in Dispose, so a test also starts from solo play if state
            // was left behind by a test in another class.
            BackToSolo();
        }

        // Pads stay plugged in and the plugin's slot bookkeeping lives on between tests, so each test
        // starts and ends with every pad unplugged, solo play and a fresh run, through the game's calls.
        public void Dispose()
        {
            // The scene is reset before BackToSolo, so the new run it starts does not begin in the
            // scene the test left behind.
            EngineLoop.ResetScene();
            BackToSolo();
        }

        /// <summary>
        /// The order matters: pads are unplugged first, co-op is switched off, and only then are
        /// the Rewired assignments refreshed, so the refresh sees solo play with no pads. The
        /// "Base" run then starts from that state.
        /// </summary>
        private static void BackToSolo()
        {
            // The loop walks a copy of the joystick list, so disconnecting a pad does not change
            // the collection while it is being enumerated.
            foreach (Joystick pad in ReInput.controllers.Joysticks.ToList())
            {
                ReInput.controllers.DisconnectJoystick(pad);
            }
            CoopManager.CoopActive = false;
            CoopManager.RefreshCoopPlayerRewired();
            GameManager.NewRun("Base", false);
        }

        /// <summary>
        /// The returned Joystick is the object later passed to ContainsController. A different
        /// name, as in the vJoy test, gives the pad a different identity.
        /// </summary>
        private static Joystick PlugPad(string name = "Gamepad") => ReInput.controllers.ConnectJoystick(name);

        /// <summary>
        /// Slot numbers are zero-based Rewired player indices, and slot 0 belongs to the Lamb, as
        /// the M45 tests check.
        /// </summary>
        private static Rewired.Player Slot(int slot) => RewiredInputManager.GetPlayer(slot);

        private static UIManager UI => MonoSingleton<UIManager>.Instance;

        /// <summary>
        /// The search includes inactive children and matches by GameObject name. First throws if
        /// the pause menu has no such button.
        /// </summary>
        private static MMButton CoopButton(UIPauseMenuController menu) =>
            menu.GetComponentsInChildren<MMButton>(true).First(b => b.name == "Coop Button");

        /// <summary>
        /// The label comes from the first TextMeshProUGUI under the button, inactive ones included.
        /// </summary>
        private static string CoopLabel(UIPauseMenuController menu) =>
            CoopButton(menu).GetComponentInChildren<TextMeshProUGUI>(true).text;

        /// <summary>Pushes the pads' d-pad one way for a frame, then lets the confirm buffer pass.</summary>
        private static void PushPads(string direction, params Joystick[] pads)
        {
            // All the listed pads press in the same two frames, so one call can move several menu
            // entries at once. The release comes before the wait, so the next push starts a fresh
            // press.
            foreach (Joystick pad in pads) pad.SetButton(direction, true);
            Frames(2);
            foreach (Joystick pad in pads) pad.SetButton(direction, false);
            EngineLoop.RunFor(0.3f);
        }

        // ---- M14 ----

        [Fact]
        public void M14_RewiredAndPlayerSlotsForEight()
        {
            // The plugin's load log must report the expansion, and Rewired must then list eight
            // players.
            Assert.Contains("Rewired UserData expanded from 4 to 8 runtime players", PluginHost.LoadLog);
            Assert.Equal(8, ReInput.players.playerCount);

            // The array is cut back to two entries, so StartHub(3) has to grow it to eight and
            // place the third player's object at index 2.
            CoopManager.AllPlayerGameObjects = new GameObject[2]; // the game's own two slots
            StartHub(3);
            Assert.Equal(8, CoopManager.AllPlayerGameObjects.Length);
            Assert.Same(Player(2).gameObject, CoopManager.AllPlayerGameObjects[2]);
        }

        // ---- M15 ----

        [Fact]
        public void M15_HotPluggedPadSpawnsPlayer()
        {
            StartHub(3);
            Joystick pad = PlugPad();
            // Three players plus one hot-plugged pad gives four players, and the new one is index
            // 3 with its pad in Rewired slot 3.
            Assert.Equal(4, PlayerFarming.playersCount);
            Assert.NotNull(Player(3));
            Assert.True(Slot(3).controllers.ContainsController(pad));
        }

        [Fact]
        public void M15_PadPluggedAtEightPlayersIsIgnored()
        {
            StartHub(8);
            Joystick pad = PlugPad();
            Assert.Equal(8, PlayerFarming.playersCount);
            // At eight players the pad must belong to no Rewired player at all, not just stay out
            // of a new slot.
            Assert.DoesNotContain(ReInput.players.Players, p => p.controllers.ContainsController(pad));
        }

        [Fact]
        public void M15_PauseMenuAddsPlayersUpToEight()
        {
            StartHub(3);
            UIPauseMenuController pause = UI.ShowPauseMenu(Player(0));
            Frames();
            // The label counts the current players against eight. At 8/8 the same button reads
            // "Remove Player", as in M17_PauseMenuRemovesLastGoatAtEight.
            Assert.Equal("Add Player (3/8)", CoopLabel(pause));

            CoopButton(pause).onClick.Invoke();
            // Clicking closes the pause menu and opens the assign menu. The assign menu is found
            // in the scene, not through UIManager.
            Assert.False(pause.IsShowing);
            Assert.True(Object.FindObjectOfType<UICoopAssignController>().IsShowing);
        }

        [Fact]
        public void M15_PadPluggedAfterAGoatLeftTakesAFreeSlot()
        {
            StartHub(3);
            // Slot 1's goat is removed, but the pad still goes to slot 3. The remaining goat with
            // playerID 2 must stay single, so it is neither duplicated nor renumbered.
            CoopManager.Instance.RemoveCoopPlayer(Player(1));
            Joystick pad = PlugPad();
            Assert.Single(PlayerFarming.players, p => p.playerID == 2);
            Assert.True(Slot(3).controllers.ContainsController(pad));
        }

        // ---- M16 ----

        [Fact]
        public void M16_AssignMenuSpawnsAGoatPerPad()
        {
            StartHub(1);
            Joystick[] pads = Enumerable.Range(0, 5).Select(_ => PlugPad()).ToArray();
            UICoopAssignController menu = UI.ShowCoopAssignMenu();
            Frames();
            // The menu always holds eight entries, and only the five that match plugged pads are
            // active.
            Assert.Equal(8, menu.displayedConnectedGamepads.Length);
            Assert.Equal(5, menu.displayedConnectedGamepads.Count(o => o.gameObject.activeSelf));

            PushPads("D-Pad Right", pads);
            Press(KeyCode.Return);
            // One player plus five joined pads makes 6. Pad i lands in slot i + 1 in plug order,
            // so the first pad takes slot 1 and the fifth takes slot 5.
            Assert.Equal(6, PlayerFarming.playersCount);
            for (int i = 0; i < pads.Length; i++)
            {
                Assert.True(Slot(i + 1).controllers.ContainsController(pads[i]));
            }
            Assert.False(menu.IsShowing);
        }

        [Fact]
        public void M16_ConfirmingAgainKeepsExistingGoats()
        {
            StartHub(1);
            Joystick first = PlugPad();
            Joystick second = PlugPad();
            UI.ShowCoopAssignMenu();
            PushPads("D-Pad Right", first);
            Press(KeyCode.Return);
            Assert.True(Slot(1).controllers.ContainsController(first));

            // Reopened, the menu shows the first pad on its goat's side; only the second one joins.
            UICoopAssignController menu = UI.ShowCoopAssignMenu();
            Frames();
            // Selection 1 is the side the first pad was pushed to with D-Pad Right before the
            // first confirm.
            Assert.Equal(1, menu.displayedConnectedGamepads[0].selection);
            PushPads("D-Pad Right", second);
            Press(KeyCode.Return);
            // The Lamb plus the first and second pads makes 3. The first pad stays in slot 1
            // instead of being assigned again.
            Assert.Equal(3, PlayerFarming.playersCount);
            Assert.True(Slot(1).controllers.ContainsController(first));
            Assert.True(Slot(2).controllers.ContainsController(second));
        }

        [Fact]
        public void M16_PadJoiningAfterADropoutTakesAFreeSlot()
        {
            StartHub(1);
            Joystick first = PlugPad(), second = PlugPad(), third = PlugPad();
            UI.ShowCoopAssignMenu();
            PushPads("D-Pad Right", first, second);
            Press(KeyCode.Return);

            // In one confirm slot 1's pad goes back to the Lamb and a third pad joins.
            UI.ShowCoopAssignMenu();
            Frames();
            // The first pad moves back with D-Pad Left and the third pad joins in the same open
            // menu, and both changes are applied by the one Return.
            PushPads("D-Pad Left", first);
            PushPads("D-Pad Right", third);
            Press(KeyCode.Return);
            // The count stays 3: the Lamb, slot 2 and slot 3. The third pad takes slot 3, not the
            // slot 1 the first pad left, and slot 2 keeps its pad and a single playerID 2.
            Assert.Equal(3, PlayerFarming.playersCount);
            Assert.Single(PlayerFarming.players, p => p.playerID == 2);
            Assert.True(Slot(2).controllers.ContainsController(second));
            Assert.True(Slot(3).controllers.ContainsController(third));
        }

        // ---- M17 ----

        [Fact]
        public void M17_LostPadRemovesItsPlayer()
        {
            // Two players plus two pads gives indices 2 and 3, so the pad plugged last belongs to
            // Player(3).
            StartHub(2);
            Joystick kept = PlugPad();
            Joystick lost = PlugPad();
            Assert.NotNull(Player(3));

            // The game asks the co-op manager to drop a player when a pad goes away.
            ReInput.controllers.DisconnectJoystick(lost);
            // The pad is disconnected before the call, so the removal has a lost pad to act on,
            // and the log names playerID 3.
            CoopManager.RemovePlayerFromMenu();
            Assert.Null(Player(3));
            Assert.NotNull(Player(2));
            Assert.Contains("Removing playerID 3 (auto-disconnect)", Log);

            // Another lost pad inside the 8 s cool-down is held off.
            EngineLoop.RunFor(2.5f);
            ReInput.controllers.DisconnectJoystick(kept);
            CoopManager.RemovePlayerFromMenu();
            Assert.NotNull(Player(2));
        }

        [Fact]
        public void M17_PauseMenuRemovesLastGoatAtEight()
        {
            StartHub(8);
            UIPauseMenuController pause = UI.ShowPauseMenu(Player(0));
            Frames();
            // At eight players the label switches from adding to removing.
            Assert.Equal("Remove Player (8/8)", CoopLabel(pause));

            CoopButton(pause).onClick.Invoke();
            // The click removes the highest slot: 8 becomes 7 and index 7 is empty.
            Assert.Equal(7, PlayerFarming.playersCount);
            Assert.Null(Player(7));

            // The removed slot is not wanted any more: the respawn heartbeats leave it empty.
            EngineLoop.RunFor(2.5f);
            // The log line shows the guard has ended, so this checks that slot 7 stays empty after
            // the guard is released, not only while it holds.
            Assert.Null(Player(7));
            Assert.Contains("Remove guard released", Log);
        }

        [Fact]
        public void M17_RemoveGuardCutByASceneChangeIsReleased()
        {
            StartHub(8);
            UIPauseMenuController pause = UI.ShowPauseMenu(Player(0));
            Frames();
            CoopButton(pause).onClick.Invoke();

            // The scene changes before the guard's 2 s are over.
            EngineLoop.ResetScene();
            // The scene is reset while the guard from the first click may still be held. The
            // second click must still remove a player, giving 7, so that guard does not carry over
            // to the new scene.
            StartHub(8);
            pause = UI.ShowPauseMenu(Player(0));
            Frames();
            CoopButton(pause).onClick.Invoke();
            Assert.Equal(7, PlayerFarming.playersCount);
        }

        // ---- M18 ----

        [Fact]
        public void M18_NewPlayersSpawnInFormationWithDelayedVisuals()
        {
            StartHub(2);
            // The Lamb at (5, 5, 0) is the anchor of the formation. The other two players are
            // expected 2 units to its left and right: 5 - 2 = 3 and 5 + 2 = 7 on x.
            Player(0).transform.position = new Vector3(5f, 5f, 0f);
            CoopManager.Instance.SpawnCoopPlayer(2, false);
            PlayerFarming goat = Player(2);
            MeshRenderer mesh = goat.Spine.GetComponent<MeshRenderer>();
            // The new goat's mesh is hidden right after spawning and shown within 30 frames.
            Assert.False(mesh.enabled);

            Frames(30);
            Assert.True(mesh.enabled);
            Assert.Equal(new Vector3(3f, 5f, 0f), Player(1).transform.position);
            Assert.Equal(new Vector3(7f, 5f, 0f), goat.transform.position);
        }

        // ---- M22 ----

        [Fact]
        public void M22_ExtraPlayersReturnAfterNewRun()
        {
            StartHub(2);
            // The two pads add players 2 and 3 before the new run into Dungeon1.
            PlugPad();
            PlugPad();
            GameManager.NewRun("Dungeon1", true);

            EngineLoop.ResetScene();
            StartHub(2);
            // After the reset only two players are set up, so the two extra slots must come back
            // once the dungeon location is set and one second has passed.
            PlayerFarming.Location = FollowerLocation.Dungeon1_1;
            EngineLoop.RunFor(1f);
            Assert.Contains("scheduling respawn of 2 extra slot(s)", Log);
            Assert.NotNull(Player(2));
            Assert.NotNull(Player(3));
        }

        // ---- M23 ----

        [Fact]
        public void M23_MissingExtraSlotRespawns()
        {
            StartHub(2);
            // One pad gives the third player, index 2. The 30 frames let its spawn and visuals
            // finish before it is removed.
            PlugPad();
            Frames(30);
            // The game drops the goat; its pad stays with slot 2.
            CoopManager.Instance.RemoveCoopPlayer(Player(2));
            Assert.Null(Player(2));

            // Within two seconds the pad still held by slot 2 makes the heartbeat spawn the goat
            // again, and the log names the slot.
            EngineLoop.RunFor(2f);
            Assert.NotNull(Player(2));
            Assert.Contains("spawning missing slot 2", Log);
        }

        [Fact]
        public void M23_RespawnCutByASceneChangeRunsInTheNextScene()
        {
            StartHub(2);
            PlugPad();
            Frames(30);
            CoopManager.Instance.RemoveCoopPlayer(Player(2));
            // The heartbeat has started the respawn, which is still waiting when the scene goes.
            EngineLoop.RunFor(0.6f);
            Assert.Null(Player(2));

            EngineLoop.ResetScene();
            StartHub(2);
            EngineLoop.RunFor(2f);
            // After the new hub is set up, two seconds are enough for the slot to be filled in the
            // new scene.
            Assert.NotNull(Player(2));
        }

        // ---- M24 ----

        [Fact]
        public void M24_ReviveLeavesNoStuckDownedGoat()
        {
            StartHub(3);
            PlayerFarming.Location = FollowerLocation.Dungeon1_1;
            PlayerFarming goat = Player(2);
            // The revive interaction is added to the goat so the test can check that waking it
            // disables the interaction.
            Interaction_CoopRevive revive = goat.gameObject.AddComponent<Interaction_CoopRevive>();
            goat.IsKnockedOut = true;
            goat.health.HP = 0f;
            goat.state.CURRENT_STATE = StateMachine.State.CoopDowned;
            goat.state.LockStateChanges = true; // the downed animation still holds the state

            // The goat is woken with 2 as the first argument and the Lamb as the third. Its state
            // must be unlocked and set to Idle, or the goat would stay frozen in CoopDowned.
            CoopManager.WakeKnockedOutPlayer(goat, 2f, Player(0));
            Assert.False(goat.state.LockStateChanges);
            Assert.Equal(StateMachine.State.Idle, goat.state.CURRENT_STATE);
            Assert.False(revive.enabled);
        }

        [Fact]
        public void M24_HeartbeatsWakeOnlyFalselyDownedGoats()
        {
            StartHub(3);
            PlayerFarming.Location = FollowerLocation.Dungeon1_1;
            Frames(30);
            PlayerFarming downed = Player(2);
            downed.IsKnockedOut = true;
            downed.health.HP = 0f;
            // This goat is truly down: it is flagged, its HP is 0 and its state is CoopDowned.
            downed.state.CURRENT_STATE = StateMachine.State.CoopDowned;
            // P2 kept its health but is still flagged knocked out.
            PlayerFarming stale = Player(1);
            stale.IsKnockedOut = true;

            // After one second of heartbeats the truly downed goat keeps both its flag and its
            // state, and only the flag on the goat with health left is cleared.
            EngineLoop.RunFor(1f);
            Assert.True(downed.IsKnockedOut);
            Assert.Equal(StateMachine.State.CoopDowned, downed.state.CURRENT_STATE);
            Assert.False(stale.IsKnockedOut);
        }

        // ---- M25 ----

        [Fact]
        public void M25_SlotColoursAndNumberBadges()
        {
            StartHub(6);
            PlayerFarming p3 = Player(2);
            // SetSkin is called directly, so the tint can be read from the skeleton without
            // waiting frames. The third slot's green and blue are compared to three decimals.
            p3.SetSkin();
            Assert.Equal(0.79f, p3.Spine.skeleton.G, 3);
            Assert.Equal(0.56f, p3.Spine.skeleton.B, 3);

            CoopIndicatorIcon icon = Player(5).hudHearts.coopIndicatorIcon;
            // The badge shows the index plus one, so Player(5) reads "6".
            Assert.Equal("6", icon.UserName.text);
            Assert.Equal(new Color(1f, 0.84f, 0.18f), icon.GoatImage.color);
        }

        [Fact]
        public void M25_HaloLoadedForSlotThreeAndUp()
        {
            StartHub(3);
            Frames(2);
            // Index 2, the third player, gets a halo sprite named for P3, while index 1 gets none.
            // This sets the halo's lower bound at slot three.
            Assert.NotNull(Player(2).CoopIndicatorGoat.GetComponent<SpriteRenderer>().sprite);
            Assert.Null(Player(1).CoopIndicatorGoat.GetComponent<SpriteRenderer>().sprite);
            Assert.Contains("[MP] Loaded halo sprite: halo_p3.png", Log);
        }

        // ---- M45 ----

        [Fact]
        public void M45_UnownedPadsHealToPadlessGoats()
        {
            // The pads are plugged before the hub exists, so they are not handed out when plugged.
            // After the 0.6 s, the unowned pads have gone to the padless goats in plug order.
            Joystick first = PlugPad();
            Joystick second = PlugPad();
            StartHub(3);
            EngineLoop.RunFor(0.6f);
            Assert.True(Slot(1).controllers.ContainsController(first));
            Assert.True(Slot(2).controllers.ContainsController(second));
            // The goat's own rewiredPlayer must be the slot's Rewired player. The keyboard stays
            // with the Lamb only.
            Assert.Same(Slot(2), Player(2).rewiredPlayer);
            Assert.False(Player(2).canUseKeyboard);
            Assert.True(Player(0).canUseKeyboard);
        }

        [Fact]
        public void M45_LambsPadTakenOnlyAsLastResort()
        {
            Joystick lambs = PlugPad();
            Joystick spare = PlugPad();
            // Passing true to AddController takes the pad away from any other player, so the Lamb
            // owns it outright before the hub starts.
            Slot(0).controllers.AddController(lambs, true);
            StartHub(2);
            EngineLoop.RunFor(0.6f);
            // With a spare pad free, the Lamb keeps its own pad and the spare goes to slot 1.
            Assert.True(Slot(0).controllers.ContainsController(lambs));
            Assert.True(Slot(1).controllers.ContainsController(spare));
        }

        [Fact]
        public void M45_VJoyPadGetsItsOwnMap()
        {
            StartHub(2);
            Joystick vjoy = PlugPad("vJoy Device");
            Assert.NotNull(Player(2));
            // Only the maps in category 0 for the vJoy pad in slot 2 are collected, flattened into
            // the action ids they bind.
            var actions = Slot(2).controllers.maps.GetMaps(vjoy)
                .Where(m => m.categoryId == 0).SelectMany(m => m.AllMaps).Select(e => e.actionId).ToList();
            Assert.Contains(0, actions);
            Assert.Contains(1, actions);
        }

        [Fact]
        public void M45_RumbleStopsOnlyForOrphanedPads()
        {
            StartHub(2);
            PlugPad();
            EngineLoop.RunFor(0.6f);
            MMVibrate.Rumble(Player(2));
            // The refresh runs while slot 2 still has its goat, so the rumble started on Player(2)
            // must keep going.
            CoopManager.RefreshCoopPlayerRewired();
            Assert.True(MMVibrate.IsRumbling);

            EngineLoop.RunFor(0.6f);
            // The game drops the goat; its pad stays with slot 2 and may still be rumbling.
            CoopManager.Instance.RemoveCoopPlayer(Player(2));
            // Once the goat is gone, the refresh treats slot 2's pad as orphaned and stops the
            // rumble.
            CoopManager.RefreshCoopPlayerRewired();
            Assert.False(MMVibrate.IsRumbling);
        }
    }
}
