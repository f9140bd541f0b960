// K1-K3: the Knucklebones plugin's rotating team turns, the Ratau-exit regroup and the bypass of
// the core's old Knucklebones prototype, driven through the game stand-in.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using KnuckleBones;
using MMTools;
using src.UINavigator;
using TMPro;
using UnityEngine;
using Xunit;

namespace COTLMP.Tests
{
    /// <summary>
    /// Each test gets a new instance, so GameTest's constructor resets the scene and clears the
    /// shared log first; Log and the counts below only see lines written by the current test.
    /// </summary>
    public sealed class KnucklebonesTests : GameTest
    {
        // ---- K1: rotating team turns ----

        private static KBGameScreen NewMatch()
        {
            // Each call builds a separate screen object, and the helpers below look for the human
            // board, its columns and the turn panel under it.
            return new GameObject("Knucklebones", typeof(RectTransform), typeof(KBGameScreen)).GetComponent<KBGameScreen>();
        }

        /// <summary>
        /// GetComponentInChildren returns the first KBPlayer in the hierarchy; the tests treat that
        /// as the human board.
        /// </summary>
        private static KBPlayer Human(KBGameScreen screen) => screen.GetComponentInChildren<KBPlayer>();

        /// <summary>
        /// Button i is taken as column i: K1_FullColumnsDisabled fills DiceTubs[1] and expects
        /// button 1 to be the disabled one.
        /// </summary>
        private static MMButton[] Columns(KBGameScreen screen) => Human(screen).GetComponentsInChildren<MMButton>();

        private static UINavigatorNew Navigator => MonoSingleton<UINavigatorNew>.Instance;

        /// <summary>The plugin's "P<n>  TURN" label, or null when there is no panel.</summary>
        private static TextMeshProUGUI TurnLabel(KBGameScreen screen)
        {
            // Looked up by name under the screen, so a missing panel (a vanilla match or a hidden
            // screen) returns null instead of failing here.
            Transform panel = screen.transform.Find("COTLMP8 Knucklebones Active Player");
            return panel == null ? null : panel.Find("Turn").GetComponent<TextMeshProUGUI>();
        }

        /// <summary>The human board's turn: the assigned player clicks a column; returns the label shown.</summary>
        private static string HumanTurn(KBGameScreen screen, int column)
        {
            // The label is read after PerformTurn and before the click, while the turn is still
            // assigned; the two frames let the click finish before the next turn starts.
            screen.PerformTurn(Human(screen), null);
            string label = TurnLabel(screen).text;
            Columns(screen)[column].onClick.Invoke();
            Frames(2);
            return label;
        }

        [Fact]
        public void K1_RotatingTeamTurns()
        {
            // Three players and four turns: the assigned player is turn % 3, giving P1, P2, P3,
            // then P1 again.
            StartHub(3);
            KBGameScreen screen = NewMatch();
            var labels = new List<string>();
            for (int turn = 0; turn < 4; turn++)
            {
                screen.PerformTurn(Human(screen), null);
                labels.Add(TurnLabel(screen).text);
                Assert.True(TurnLabel(screen).transform.parent.gameObject.activeSelf);
                // Only the assigned player's input drives the board.
                Assert.Same(Player(turn % 3), Navigator.AllowInputOnlyFromPlayer);
                // The clicked columns are 0, 1, 2, 0, which is why the tubs end with 2, 1 and 1
                // dice.
                Columns(screen)[turn % 3].onClick.Invoke();
                Frames(2);
            }
            Assert.Equal(new[] { "P1  TURN", "P2  TURN", "P3  TURN", "P1  TURN" }, labels);
            Assert.Equal(new[] { 2, 1, 1 }, Human(screen).DiceTubs.Select(t => t.Dice.Count));
        }

        [Fact]
        public void K1_TurnOrderRestartsAfterPlayerLeaves()
        {
            // Session gives four players who actually joined, so removing one goes through the
            // game's own leave path.
            Session(4);
            KBGameScreen screen = NewMatch();
            // P1, P2 and P3 play; without the removal P4 would be next.
            for (int column = 0; column < 3; column++) HumanTurn(screen, column);
            // Slot 3 is P4; after it leaves, the test expects the rotation to restart at P1 rather
            // than carry on.
            CoopManager.Instance.RemoveCoopPlayer(Player(3));
            Frames();
            Assert.Equal("P1  TURN", HumanTurn(screen, 0));
            Assert.Equal("P2  TURN", HumanTurn(screen, 1));
        }

        [Fact]
        public void K1_TimeoutPlacesDieUnderCursorElseDefault()
        {
            StartHub(2);
            KBGameScreen screen = NewMatch();
            List<KBDiceTub> tubs = Human(screen).DiceTubs;
            // The game is paused: only the unscaled clock runs.
            Time.timeScale = 0f;
            screen.PerformTurn(Human(screen), null);
            // Column 0 is under the cursor, so the automatic placement should go into tubs[0].
            Navigator.NavigateToNew(Columns(screen)[0]);
            // After 9.5 seconds nothing is placed yet; 0.6 seconds more (10.1 in total) places the
            // die, so the limit falls between those two times.
            EngineLoop.RunFor(9.5f);
            Assert.All(tubs, t => Assert.Empty(t.Dice));
            EngineLoop.RunFor(0.6f);
            Assert.Single(tubs[0].Dice);
            Assert.Contains("P1 timed out; the die was placed automatically.", Log);

            // P2's turn with nothing under the cursor: the die goes into the default (middle) column.
            screen.PerformTurn(Human(screen), null);
            // Clearing the navigator leaves no column selected, so the die falls back to tubs[1].
            Navigator.Clear();
            EngineLoop.RunFor(10.1f);
            Assert.Single(tubs[1].Dice);
            Assert.Contains("P2 timed out", Log);
        }

        [Fact]
        public void K1_FullColumnsDisabled()
        {
            StartHub(2);
            KBGameScreen screen = NewMatch();
            KBDiceTub middle = Human(screen).DiceTubs[1];
            // Three dice in the middle tub count as a full column, so only button 1 is expected to
            // be disabled.
            for (int i = 0; i < 3; i++) middle.Dice.Add(new GameObject("Dice", typeof(Dice)).GetComponent<Dice>());
            screen.PerformTurn(Human(screen), null);
            Assert.Equal(new[] { true, false, true }, Columns(screen).Select(b => b.interactable));
        }

        [Fact]
        public void K1_GameCoopMatchStaysVanilla()
        {
            StartHub(2);
            KBGameScreen screen = NewMatch();
            // Sets the game's private co-op flag through Traverse; the test expects such a match
            // to get no panel, no input lock and no assignment log line.
            Traverse.Create(screen).Field("_isCoop").SetValue(true);
            screen.PerformTurn(Human(screen), null);
            Assert.Null(TurnLabel(screen));
            Assert.Null(Navigator.AllowInputOnlyFromPlayer);
            Assert.DoesNotContain("Team turn assigned", Log);
        }

        [Fact]
        public void K1_OpponentTurnHidesPanelAndKeepsRotation()
        {
            StartHub(2);
            KBGameScreen screen = NewMatch();
            HumanTurn(screen, 0);
            // The opponent's turn hides the panel but does not use up a turn: P1 played before it,
            // so the next human turn still goes to P2.
            screen.PerformTurn(screen.GetComponentInChildren<KBOpponent>(), null);
            Frames(2);
            Assert.False(TurnLabel(screen).transform.parent.gameObject.activeSelf);
            Assert.Equal("P2  TURN", HumanTurn(screen, 0));
        }

        [Fact]
        public void K1_HideDropsStateAndPanel()
        {
            StartHub(2);
            KBGameScreen screen = NewMatch();
            HumanTurn(screen, 0);
            // After Hide and a frame the panel is gone; reactivating the screen then starts a new
            // match at P1, even though P1 had already played.
            screen.Hide();
            Frames();
            Assert.Null(TurnLabel(screen));
            // The screen is shown again for a new match: the rotation starts from P1.
            screen.gameObject.SetActive(true);
            Assert.Equal("P1  TURN", HumanTurn(screen, 1));
        }

        // ---- K2: Ratau-exit regroup ----

        private static readonly Vector3 LambSpot = new Vector3(10f, 5f, 0f);

        /// <summary>Four players, the Lamb at LambSpot, the others scattered far away and locked.</summary>
        private static void ScatteredHub()
        {
            // Ensures no transition from an earlier test is still running and delaying the
            // regroup.
            MMTransition.ResumePlay(); // no transition left playing by an earlier scene
            StartHub(4);
            Frames(2);
            Player(0).transform.position = LambSpot;
            for (int slot = 1; slot < 4; slot++)
            {
                // Slots 1–3 go to (40,-30), (80,-30) and (120,-30). Locked in InActive, they can
                // only reach Idle if the regroup unlocks them itself.
                Player(slot).transform.position = new Vector3(40f * slot, -30f, 0f);
                Player(slot).state.CURRENT_STATE = StateMachine.State.InActive;
                Player(slot).state.LockStateChanges = true;
            }
        }

        /// <summary>
        /// Counts log lines with both markers, one for each recovery pass. Because the log is
        /// cleared per test, the count starts at zero.
        /// </summary>
        private static int RecoveryPasses => Log.Split('\n').Count(l => l.Contains("Stabilized") && l.Contains("(RatauOutside lower post-door recovery)"));

        [Fact]
        public void K2_RatauExitRegroup()
        {
            // Timeline after the location change: no pass by 0.12 s, the first by 0.22 s, nothing
            // new at 0.72 s, the second by 0.92 s, the third by 1.57 s, and no fourth by 3.57 s.
            ScatteredHub();
            PlayerFarming.Location = FollowerLocation.Hub1_RatauOutside;
            Frames();
            EngineLoop.RunFor(0.12f);
            Assert.Equal(0, RecoveryPasses);
            Assert.Equal(new Vector3(40f, -30f, 0f), Player(1).transform.position);

            EngineLoop.RunFor(0.1f);
            Assert.Equal(1, RecoveryPasses);
            // With LambSpot at (10,5), P2 lands at (9.1,3.05), P3 at (10.9,3.05) and P4 at
            // (8.5,2.5); the Lamb itself does not move.
            Assert.Equal(LambSpot + new Vector3(-0.9f, -1.95f, 0f), Player(1).transform.position);
            Assert.Equal(LambSpot + new Vector3(0.9f, -1.95f, 0f), Player(2).transform.position);
            Assert.Equal(LambSpot + new Vector3(-1.5f, -2.5f, 0f), Player(3).transform.position);
            Assert.Equal(LambSpot, Player(0).transform.position);
            Assert.All(new[] { 1, 2, 3 }, slot =>
            {
                Assert.False(Player(slot).state.LockStateChanges);
                Assert.Equal(StateMachine.State.Idle, Player(slot).state.CURRENT_STATE);
            });

            EngineLoop.RunFor(0.5f);
            Assert.Equal(1, RecoveryPasses);
            EngineLoop.RunFor(0.2f);
            Assert.Equal(2, RecoveryPasses);
            EngineLoop.RunFor(0.65f);
            Assert.Equal(3, RecoveryPasses);
            EngineLoop.RunFor(2f);
            Assert.Equal(3, RecoveryPasses);
        }

        [Fact]
        public void K2_LaterPassesMoveOnlyStrayPlayers()
        {
            ScatteredHub();
            PlayerFarming.Location = FollowerLocation.Hub1_RatauOutside;
            Frames();
            // The first pass has already run, and then the players are moved by hand before the
            // second pass at about 0.95 s.
            EngineLoop.RunFor(0.25f);
            Vector3 near = LambSpot + new Vector3(1f, 1f, 0f);
            Player(1).transform.position = near;
            Player(2).transform.position = LambSpot + new Vector3(20f, 0f, 0f);
            EngineLoop.RunFor(0.7f);
            Assert.Equal(2, RecoveryPasses);
            // P2, about 1.4 units from the Lamb, is left alone; P3, 20 units away, is put back
            // into its formation slot.
            Assert.Equal(near, Player(1).transform.position);
            Assert.Equal(LambSpot + new Vector3(0.9f, -1.95f, 0f), Player(2).transform.position);
        }

        [Fact]
        public void K2_DoorTransitionOutOfRatauHouseRegroupsAfterIt()
        {
            ScatteredHub();
            PlayerFarming.Location = FollowerLocation.Hub1_RatauInside;
            Frames();
            // The Lamb leaves Ratau's house: the door's transition loads the outside halfway through.
            MMTransition.Play(MMTransition.TransitionType.ChangeRoom, MMTransition.Effect.BlackFade, null, 1f, "",
                () => PlayerFarming.Location = FollowerLocation.Hub1_RatauOutside);
            EngineLoop.RunFor(0.9f);
            Assert.Contains("(location changed)", Log);
            // At 0.9 s the location change has been logged but no pass has run; the test expects
            // the regroup to wait until the transition completes.
            Assert.Equal(0, RecoveryPasses);
            EngineLoop.RunFor(0.4f);
            Assert.Contains("(transition completed)", Log);
            Assert.Equal(1, RecoveryPasses);
            Assert.Equal(LambSpot + new Vector3(-0.9f, -1.95f, 0f), Player(1).transform.position);
        }

        // ---- K3: bypass of the core's prototype ----

        private const string BypassLine = "Replaced the obsolete multi-die core prototype with safe housekeeping.";

        /// <summary>
        /// Builds an empty group and a group with three enemies, both inactive, plus a RoomManager,
        /// so the test can see whether the dense group would be picked.
        /// </summary>
        private static EnemyGroupsChance DungeonRoomWithTwoGroups()
        {
            GameObject sparse = new GameObject("Group 1");
            GameObject dense = new GameObject("Group 2");
            for (int i = 0; i < 3; i++) new GameObject("Enemy", typeof(UnitObject)).transform.SetParent(dense.transform, false);
            sparse.SetActive(false);
            dense.SetActive(false);
            new GameObject("Room", typeof(RoomManager));
            EnemyGroupsChance groups = new GameObject("Enemies", typeof(EnemyGroupsChance)).GetComponent<EnemyGroupsChance>();
            groups.Groups.Add(new GroupProbability { GroupObject = sparse });
            groups.Groups.Add(new GroupProbability { GroupObject = dense });
            return groups;
        }

        [Fact]
        public void K3_CorePrototypeBypass()
        {
            StartHub(5);
            PlayerFarming.Location = FollowerLocation.Dungeon1_1;
            // The plugin type is found by name through HarmonyLib; resetting its once-only flag
            // makes the bypass line appear in this test whatever ran before.
            Traverse.Create(AccessTools.TypeByName("COTLMPKnucklebonesCoop.RotatingKnucklebonesPatch")).Field("_loggedCoreBypass").SetValue(false);
            Traverse patches = Traverse.Create(typeof(COTLMultiplayerExpansion.Patches));
            var podiumOwners = patches.Field("_podiumOwnerSlotByInstanceId").GetValue<Dictionary<int, int>>();
            // Any entry will do: the test only checks that the housekeeping empties the
            // dictionary.
            podiumOwners[12345] = 2;
            // Set to true so that a reset to false by the housekeeping shows up in the final
            // assert.
            patches.Field("_faithAmmoDumped").SetValue(true);

            // Two room starts, but the single-line assert below expects the bypass to be logged
            // only once.
            DungeonRoomWithTwoGroups().InitEnemies();
            DungeonRoomWithTwoGroups().InitEnemies();

            // The absence of the balance line shows that the prototype's dense-group choice did
            // not run.
            Assert.DoesNotContain("[Balance] Selected dense room group", Log);
            Assert.Single(Log.Split('\n'), l => l.Contains(BypassLine));
            Assert.Empty(podiumOwners);
            Assert.False(patches.Field("_faithAmmoDumped").GetValue<bool>());
        }

        [Fact]
        public void K3_BypassPollsF10()
        {
            // No players: nothing else polls F10, so the room start's housekeeping is the escape's
            // only way in.
            EngineLoop.RunFor(1f);
            // F10 is held across the InitEnemies call, so the room start's housekeeping sees the
            // key down, and it is released only afterwards.
            Input.SetKey(KeyCode.F10, true);
            Frames();
            new GameObject("Enemies", typeof(EnemyGroupsChance)).GetComponent<EnemyGroupsChance>().InitEnemies();
            Input.SetKey(KeyCode.F10, false);
            Assert.Contains("[Emergency] F10 closed", Log);
        }
    }
}
