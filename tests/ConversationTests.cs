// Conversations (M2-M6): non-blocking NPC conversations, dialogue-advance ownership, the hub
// release of the other players, the town-event recovery window and the F10 emergency escape.
using System.Linq;
using System.Text.RegularExpressions;
using Lamb.UI;
using Lamb.UI.FollowerInteractionWheel;
using MMTools;
using Rewired;
using src.UINavigator;
using Unify.Input;
using UnityEngine;
using Xunit;
using State = StateMachine.State;

namespace COTLMP.Tests
{
    public sealed class ConversationTests : GameTest
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every Fact, so this constructor runs
        /// before each test. Each test therefore starts with no conversation, transition or
        /// letterbox, and with an output log that is empty.
        /// </summary>
        public ConversationTests()
        {
            // A calm world: no conversation, transition or letterbox left by an earlier test, and
            // the plugin's recovery windows (10 s at most) and F10 debounce long over.
            if (MMConversation.isPlaying && (object)MMConversation.mmConversation != null)
                MMConversation.mmConversation.ClearConversation();
            MMTransition.ForceStopMMTransition();
            LetterBox.Hide();
            EngineLoop.RunFor(10.5f);
            // The log is cleared after the 10.5 s settling run, so `Log` and `Count` see only
            // lines written during the test itself.
            PluginHost.Output.Clear();
        }

        /// <summary>
        /// This is the player the UI navigator takes input from. The tests read it to see which
        /// player owns the dialogue-advance button.
        /// </summary>
        private static PlayerFarming InputOwner => UINavigatorNew.Instance.AllowInputOnlyFromPlayer;

        /// <summary>
        /// Plays an empty `ConversationObject`. The M3 tests and M4 pass `false` so that players
        /// are not locked. The other tests keep the default.
        /// </summary>
        private static void Talk(bool lockPlayers = true)
        {
            MMConversation.Play(new ConversationObject(), lockPlayers);
        }

        /// <summary>
        /// Closes through the live conversation's own close path, so any callback runs as part of
        /// that close. `M2_StaleGenerationCloseIsIgnored` uses the callback to open a second
        /// conversation from inside the first one's close.
        /// </summary>
        private static void Close(System.Action callback = null)
        {
            MMConversation.mmConversation.DoClose(false, callback, false);
        }

        /// <summary>The player presses the dialogue-advance button for one frame.</summary>
        private static void Advance(PlayerFarming player)
        {
            // The press goes to the Rewired player matching `playerID`, so the plugin sees which
            // player advanced the dialogue.
            Rewired.Player pad = ReInput.players.GetPlayer(player.playerID);
            pad.SetButton(RewiredInputSource.AdvanceDialogueAction, true);
            // There is one frame with the button held and one with it released, so the press
            // counts as a single down-then-up.
            Frames();
            pad.SetButton(RewiredInputSource.AdvanceDialogueAction, false);
            Frames();
        }

        /// <summary>The game freezes the player (a cutscene or ceremony locks it in InActive).</summary>
        private static void Freeze(PlayerFarming player)
        {
            // The tests expect the plugin's recovery to undo both fields: `Idle`, with
            // `LockStateChanges` false.
            player.state.CURRENT_STATE = State.InActive;
            player.state.LockStateChanges = true;
        }

        private static UIFollowerInteractionWheelOverlayController OpenWheel(PlayerFarming player)
        {
            // A bare `Follower` on a new GameObject is enough to open the wheel for the given
            // player. The caller hides the returned controller to simulate picking an option.
            return UIManager.Instance.ShowFollowerInteractionWheel(new GameObject("Follower").AddComponent<Follower>(), player);
        }

        /// <summary>
        /// The text is escaped so that the brackets in tags such as "[QoL]" match literally. Use
        /// this where the number of log lines matters, not just whether a line appears.
        /// </summary>
        private static int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

        // ---- M2 ----

        [Fact]
        public void M2_NonBlockingNpcConversations()
        {
            StartHub(3);
            PlayerFarming lamb = Player(0), p2 = Player(1);
            // The Lamb is set to `Moving` so that the test can show the other player's
            // conversation leaves it untouched.
            lamb.state.CURRENT_STATE = State.Moving;
            // P2 picks "talk" on a follower's wheel: the wheel closes and the conversation starts.
            UIFollowerInteractionWheelOverlayController wheel = OpenWheel(p2);
            Frames();
            wheel.Hide();
            Talk();

            // Non-blocking means the simulation keeps running and the Lamb keeps moving. Only P2,
            // the speaker, is `InActive`.
            Assert.False(SimulationManager.IsPaused);
            Assert.Equal(State.Moving, lamb.state.CURRENT_STATE);
            Assert.Equal(State.InActive, p2.state.CURRENT_STATE);
            // Input ownership passes to P2 only after a frame has run.
            Frames();
            Assert.Same(p2, InputOwner);
            Assert.Contains("[QoL] Opened non-blocking NPC conversation for player 2", Log);

            // On close, P2 returns to `Idle`, unlocked, and input ownership returns to the Lamb.
            Close();
            Assert.Equal(State.Idle, p2.state.CURRENT_STATE);
            Assert.False(p2.state.LockStateChanges);
            Assert.Same(lamb, InputOwner);
            Assert.Contains("[QoL] Closed non-blocking NPC conversation", Log);
        }

        [Fact]
        public void M2_StaleGenerationCloseIsIgnored()
        {
            StartHub(3);
            PlayerFarming lamb = Player(0);
            Talk();
            // The first conversation's close callback chains straight into the next one; the
            // first close's late end must not end the second session.
            Close(() => Talk());

            // The chained open has started a second conversation and the Lamb is still `InActive`.
            // The log holds one close and two opens, so the first session's late end did not end
            // the second.
            Assert.True(MMConversation.isPlaying);
            Assert.Equal(State.InActive, lamb.state.CURRENT_STATE);
            Assert.Equal(1, Count("[QoL] Closed non-blocking NPC conversation"));
            Assert.Equal(2, Count("[QoL] Opened non-blocking NPC conversation"));

            // Clearing ends the second session. The Lamb goes back to `Idle` and the close count
            // reaches 2.
            MMConversation.mmConversation.ClearConversation();
            Assert.Equal(State.Idle, lamb.state.CURRENT_STATE);
            Assert.Equal(2, Count("[QoL] Closed non-blocking NPC conversation"));
        }

        [Fact]
        public void M2_ConversationPresentationSuppressed()
        {
            StartHub(3);
            CameraFollowTarget camera = CameraFollowTarget.Instance;
            PlayerFarming p2 = Player(1);
            Talk();
            // P2 moves after the conversation starts, so the freeze call below can be checked to
            // leave it `Moving`.
            p2.state.CURRENT_STATE = State.Moving;

            // Each of the following calls is a step the game takes when it presents a
            // conversation. The asserts expect none of them to take effect: `IN_CONVERSATION`
            // stays false, the camera distance stays at 12 or more, the depth-of-field values stay
            // as asserted, and P2 keeps moving.
            GameManager.GetInstance().OnConversationNext();
            Assert.False(camera.IN_CONVERSATION);
            GameManager.GetInstance().CameraSetTargetZoom(4f);
            BiomeConstants.Instance.DepthOfFieldTween(1f, 2f, 3f, 4f, 5f);
            CoopManager.Instance.FreezeOtherPlayersForConversation();

            Assert.True(camera.targetDistance >= 12f);
            Assert.Equal(8.7f, BiomeConstants.Instance.FocusDistance);
            Assert.Equal(26f, BiomeConstants.Instance.Aperture);
            Assert.Equal(200f, BiomeConstants.Instance.FocusLengthEnd);
            Assert.Equal(State.Moving, p2.state.CURRENT_STATE);
        }

        [Fact]
        public void M2_ChurchAnyoneAdvancesAndWatchdogCloses()
        {
            StartHub(3);
            // In the church, P3 (index 2), who is not the speaker, can take ownership by
            // advancing.
            PlayerFarming.Location = FollowerLocation.Church;
            Talk();

            Advance(Player(2));
            Assert.Same(Player(2), InputOwner);
            Assert.Contains("[QoL] Conversation advance ownership recovered with P3", Log);

            // At 18 s the conversation still plays. A further 2.5 s brings it past the 20 s church
            // limit, so the watchdog closes it and the Lamb ends `Idle`.
            EngineLoop.RunFor(18f);
            Assert.True(MMConversation.isPlaying);
            EngineLoop.RunFor(2.5f);
            Assert.False(MMConversation.isPlaying);
            Assert.Contains("[QoL] Church conversation exceeded 20 seconds; closing it", Log);
            Assert.Equal(State.Idle, Player(0).state.CURRENT_STATE);
        }

        // ---- M3 ----

        [Fact]
        public void M3_DialogueAdvanceOwnershipRecovery()
        {
            StartHub(3);
            // In a dungeon, with players unlocked, the same ownership recovery happens outside the
            // hub.
            PlayerFarming.Location = FollowerLocation.Dungeon1_1;
            Talk(false);

            Advance(Player(2));
            Assert.Same(Player(2), InputOwner);
            Assert.Contains("[QoL] Conversation advance ownership recovered with P3", Log);
        }

        [Fact]
        public void M3_InputFallsBackToLambWhenAdvancingPlayerLeaves()
        {
            StartHub(3);
            PlayerFarming.Location = FollowerLocation.Dungeon1_1;
            Talk(false);
            Advance(Player(1));
            Assert.Same(Player(1), InputOwner);

            // P2 held ownership. After it is removed and one frame runs, input falls back to the
            // Lamb (index 0).
            CoopManager.Instance.RemoveCoopPlayer(Player(1), false);
            Frames();
            Assert.Same(Player(0), InputOwner);
        }

        // ---- M4 ----

        [Fact]
        public void M4_OtherPlayersReleasedDuringHubConversation()
        {
            StartHub(3);
            Talk(false);
            // The conversation pulled everyone standing near the speaker into Talk.
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                player.state.CURRENT_STATE = State.Talk;
                player.state.LockStateChanges = true;
                player.GoToAndStopping = true;
            }
            // Ten frames give the plugin time to act. Only the Lamb stays in `Talk`. P2 and P3 are
            // released: `Idle`, unlocked, and not walking to a stop point.
            Frames(10);

            Assert.Equal(State.Talk, Player(0).state.CURRENT_STATE);
            foreach (PlayerFarming other in new[] { Player(1), Player(2) })
            {
                Assert.Equal(State.Idle, other.state.CURRENT_STATE);
                Assert.False(other.state.LockStateChanges);
                Assert.False(other.GoToAndStopping);
            }
        }

        // ---- M5 ----

        [Fact]
        public void M5_TownEventRecoveryWindow()
        {
            StartHub(3);
            // Both structures get brains of a given type. Completing the bed leaves frozen P2
            // `InActive`, so it arms nothing. Completing `TEMPLE_II` arms the recovery window and
            // frees P2 at once.
            Structure bed = new GameObject("Bed").AddComponent<Structure>();
            bed.Brain = new StructureBrain { Type = StructureBrain.TYPES.BED };
            Structure temple = new GameObject("Temple").AddComponent<Structure>();
            temple.Brain = new StructureBrain { Type = StructureBrain.TYPES.TEMPLE_II };
            Freeze(Player(1));

            bed.ProgressCompleted();
            Assert.Equal(State.InActive, Player(1).state.CURRENT_STATE);
            temple.ProgressCompleted();
            Assert.Equal(State.Idle, Player(1).state.CURRENT_STATE);
            Assert.Contains("[QoL] Armed town event movement/camera recovery: temple construction completed", Log);

            // The ceremony freezes a player again inside the 10 s window, then after it.
            EngineLoop.RunFor(9f);
            // 9 s after arming is inside the 10 s window, so a fresh freeze of P3 is undone within
            // one frame.
            Freeze(Player(2));
            Frames();
            Assert.Equal(State.Idle, Player(2).state.CURRENT_STATE);
            // A further 1.5 s brings the total to 10.5 s, past the window. This freeze survives 5
            // frames.
            EngineLoop.RunFor(1.5f);
            Freeze(Player(2));
            Frames(5);
            Assert.Equal(State.InActive, Player(2).state.CURRENT_STATE);
        }

        [Fact]
        public void M5_FollowerWheelCloseArmsRecovery()
        {
            StartHub(3);
            UIFollowerInteractionWheelOverlayController wheel = OpenWheel(Player(1));
            Frames();
            // Hiding P2's wheel arms the same window. 1 s later, a freeze of P3 is undone within a
            // frame.
            wheel.Hide();
            Assert.Contains("[QoL] Armed town event movement/camera recovery: follower wheel closed", Log);

            EngineLoop.RunFor(1f);
            Freeze(Player(2));
            Frames();
            Assert.Equal(State.Idle, Player(2).state.CURRENT_STATE);
        }

        // ---- M6 ----

        [Fact]
        public void M6_F10EmergencyEscape()
        {
            // One F10 press must clear four stuck players at once, along with a paused simulation,
            // a zero time scale and input forced to P3.
            StartHub(4);
            PlayerFarming lamb = Player(0), p2 = Player(1), p3 = Player(2), p4 = Player(3);
            // P2 repairs a bed in its timing minigame, P3 walked into the church door and waits
            // in its vote, the Lamb has its details menu open and a conversation hangs; P4 is
            // stuck dead.
            Interaction_RepairStructure bed = new GameObject("Bed").AddComponent<Interaction_RepairStructure>();
            p2.currentInteraction = bed;
            bed.OnInteract(p2.state);
            // The overlay opened by P2's interaction is kept so that, after F10, the test can
            // check that it was destroyed.
            UIRebuildBedMinigameOverlayController minigame = Object.FindObjectOfType<UIRebuildBedMinigameOverlayController>();
            EnterBuilding door = new GameObject("Church door", typeof(BoxCollider2D)).AddComponent<EnterBuilding>();
            door.Destination = FollowerLocation.Church;
            Frames();
            // `OnTriggerEnter2D` is private, so it is called through reflection with P3's
            // collider, as if P3 had walked into the church door. The frame before it lets the
            // door finish setting up.
            typeof(EnterBuilding).GetMethod("OnTriggerEnter2D", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(door, new object[] { p3.GetComponent<Collider2D>() });
            UIPlayerDetailsMenuController details = UIManager.Instance.ShowDetailsMenu(lamb);
            Talk();
            p4.state.CURRENT_STATE = State.Dead;
            Time.timeScale = 0f;
            SimulationManager.Pause();
            UINavigatorNew.Instance.AllowInputOnlyFromPlayer = p3;

            Press(KeyCode.F10);

            // Unity's overloaded `==` compares a destroyed object equal to null, so this passes
            // only if F10 destroyed the minigame overlay.
            Assert.True(minigame == null);
            Assert.Contains("[QoL] Cancelled personal repair minigame for P2.", Log);
            Assert.False(details.gameObject.activeSelf);
            Assert.False(MMConversation.isPlaying);
            Assert.Contains("[Emergency] Forcibly closed a stuck conversation (F10 emergency)", Log);
            // The room vote is expected to end with P3 counted as entered and nobody denied.
            Assert.Contains("[RoomVote] BUILDING ENTRY DENIED (1 entered, 0 denied): emergency exit.", Log);
            Assert.Contains("[Emergency] F10 closed", Log);
            Assert.False(SimulationManager.IsPaused);
            Assert.Equal(1f, Time.timeScale);
            // All four players, including the dead P4, must end `Idle` and unlocked.
            foreach (PlayerFarming player in new[] { lamb, p2, p3, p4 })
            {
                Assert.Equal(State.Idle, player.state.CURRENT_STATE);
                Assert.False(player.state.LockStateChanges);
            }
            // `All` over P3's child renderers requires every one of them to be enabled.
            Assert.True(p3.GetComponentsInChildren<Renderer>().All(r => r.enabled));
            Assert.Same(lamb, InputOwner);
        }

        [Fact]
        public void M6_F10LeavesDownedPlayerForRevive()
        {
            StartHub(3);
            PlayerFarming.Location = FollowerLocation.Dungeon1_2;
            // In a dungeon, a knocked-out P2 in `CoopDowned` must stay downed so it can be
            // revived. F10 still frees the frozen P3.
            Player(1).IsKnockedOut = true;
            Player(1).state.CURRENT_STATE = State.CoopDowned;
            Freeze(Player(2));

            Press(KeyCode.F10);

            Assert.Equal(State.CoopDowned, Player(1).state.CURRENT_STATE);
            Assert.Equal(State.Idle, Player(2).state.CURRENT_STATE);
        }
    }
}
