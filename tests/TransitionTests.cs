// The transition votes (building entry, dungeon door), the temple exit and the transition
// watchdogs: players touch the game's door triggers, press RT or F10, and the transitions run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MMBiomeGeneration;
using MMTools;
using Rewired;
using TMPro;
using UnityEngine;
using Xunit;

namespace COTLMP.Tests
{
    /// <summary>
    /// Each test builds its doors, altar and exit from new GameObjects and drives them by calling
    /// the trigger handler directly. Results are checked through player visibility, state,
    /// MMTransition.IsPlaying and log lines.
    /// </summary>
    public sealed class TransitionTests : GameTest, IDisposable
    {
        /// <summary>
        /// Only the pads plugged by StartHubWithPads are tracked here, so Dispose unplugs exactly
        /// those.
        /// </summary>
        private readonly List<Joystick> _pads = new List<Joystick>();

        public TransitionTests()
        {
            // A transition, conversation or letterbox an earlier test left playing would hold every door.
            MMTransition.ForceStopMMTransition();
            MMConversation.isPlaying = false;
            LetterBox.IsPlaying = false;
        }

        public void Dispose()
        {
            // Unplugging these pads keeps a later test from finding them already assigned to
            // players.
            foreach (Joystick pad in _pads) ReInput.controllers.DisconnectJoystick(pad);
        }

        // ---- M38 building entry vote ----

        [Fact]
        public void M38_BuildingEntryVote()
        {
            StartHub(3);
            EnterBuilding door = Building();

            Touch(door, Player(0));
            Assert.False(Visible(Player(0)));
            // The initiator is hidden and set to InActive while the vote waits, and no transition
            // starts until everyone has voted.
            Assert.Equal(StateMachine.State.InActive, Player(0).state.CURRENT_STATE);
            Assert.False(MMTransition.IsPlaying);
            Assert.Contains("CHURCH ENTRY", Labels());

            // Two of three entering is not enough, so no transition starts. The third entry makes
            // the vote unanimous and starts the transition.
            Touch(door, Player(1));
            Assert.False(MMTransition.IsPlaying);
            Touch(door, Player(2));
            Assert.Contains("BUILDING ENTRY APPROVED (3 entered, 0 denied): everyone entered", Log);
            Assert.True(MMTransition.IsPlaying);

            EngineLoop.RunFor(1.5f);
            // After 1.5 s the Church is loaded and the hidden Lamb is shown again.
            Assert.Equal(FollowerLocation.Church, PlayerFarming.Location);
            Assert.True(Visible(Player(0)));
        }

        [Fact]
        public void M38_DenyMajorityCancelsAndBlocksInitiator()
        {
            // The pads go to P2 and P3, so pads[0] is P2's vote and pads[1] is P3's.
            Joystick[] pads = StartHubWithPads(3, 1, 2);
            EnterBuilding door = Building();

            Touch(door, Player(0));
            Deny(pads[0]);
            // One deny out of three does not settle the vote, so the initiator stays hidden.
            Assert.False(Visible(Player(0)));
            Deny(pads[1]);
            Assert.Contains("BUILDING ENTRY DENIED (1 entered, 2 denied)", Log);
            Assert.True(Visible(Player(0)));
            Assert.NotEqual(StateMachine.State.InActive, Player(0).state.CURRENT_STATE);
            // A denied initiator is shown, released from InActive and pushed more than 4 units
            // from the door, which sits 8 units up from the origin.
            Assert.True(Vector3.Distance(Player(0).transform.position, door.transform.position) > 4f);

            // The denied initiator cannot start another vote for 5 s.
            Touch(door, Player(0));
            // A touch inside the five seconds starts no vote, so the initiator stays visible.
            Assert.True(Visible(Player(0)));
            EngineLoop.RunFor(5f);
            Touch(door, Player(0));
            Assert.False(Visible(Player(0)));
        }

        [Fact]
        public void M38_TieGoesToEntry()
        {
            Joystick[] pads = StartHubWithPads(4, 2, 3);
            EnterBuilding door = Building();

            // With four players, two enter and two deny. The 2 to 2 tie is approved and the
            // transition starts.
            Touch(door, Player(0));
            Touch(door, Player(1));
            Deny(pads[0]);
            Deny(pads[1]);
            Assert.Contains("BUILDING ENTRY APPROVED (2 entered, 2 denied)", Log);
            Assert.True(MMTransition.IsPlaying);
        }

        [Fact]
        public void M38_F10CancelsBuildingVoteWithoutCooldown()
        {
            StartHub(3);
            EnterBuilding door = Building();
            Touch(door, Player(0));

            // Right after the emergency cancel, a second touch starts a new vote, so F10 applies
            // none of the five-second block a deny majority does.
            F10();
            Assert.Contains("BUILDING ENTRY DENIED (1 entered, 0 denied): emergency exit", Log);
            Assert.True(Visible(Player(0)));
            Touch(door, Player(0));
            Assert.False(Visible(Player(0)));
        }

        // ---- M37 dungeon doors ----

        [Fact]
        public void M37_DungeonDoorVote()
        {
            StartHub(3);
            Door door = DungeonDoor(false);

            // P3 starts the vote this time, so the door sees a player other than the Lamb first.
            Touch(door, Player(2));
            Assert.False(Visible(Player(2)));
            Assert.False(MMTransition.IsPlaying);
            Assert.Contains("NEXT ROOM", Labels());

            Touch(door, Player(0));
            Touch(door, Player(1));
            Assert.Contains("DOOR EXIT APPROVED (3 entered, 0 denied)", Log);
            // The initiator P3's replayed trigger reaches the door as the Lamb's.
            Assert.Contains("Routed room door trigger from playerID=2 through Lamb", Log);
            Assert.True(MMTransition.IsPlaying);

            EngineLoop.RunFor(1.5f);
            // After 1.5 s the biome generator reports a current room, and the initiator P3 is
            // shown again.
            Assert.NotNull(BiomeGenerator.Instance.CurrentRoom);
            Assert.True(Visible(Player(2)));
        }

        [Fact]
        public void M37_LockedDoorRejects()
        {
            StartHub(3);
            Door door = DungeonDoor(true);

            Touch(door, Player(1));
            Assert.Contains("Returned P2 inside: the room door is still locked", Log);
            Assert.True(Visible(Player(1)));
            // P2 ends up exactly at P3's position and visible again, and no transition has
            // started.
            Assert.Equal(Player(2).transform.position, Player(1).transform.position);
            Assert.False(MMTransition.IsPlaying);
        }

        [Fact]
        public void M37_DoorDenyMajorityCancelsAndBlocksInitiator()
        {
            Joystick[] pads = StartHubWithPads(3, 1, 2);
            Door door = DungeonDoor(false);

            // The vote runs as in the building test: P2's and P3's pads deny.
            Touch(door, Player(0));
            Deny(pads[0]);
            Deny(pads[1]);
            Assert.Contains("DOOR EXIT DENIED (1 entered, 2 denied)", Log);
            Assert.True(Visible(Player(0)));
            // The denied initiator is pushed more than 4 units from the door, so it is no longer
            // standing on the trigger.
            Assert.True(Vector3.Distance(Player(0).transform.position, door.transform.position) > 4f);

            // A touch inside the block changes nothing. After five seconds a touch starts a vote
            // again.
            Touch(door, Player(0));
            Assert.True(Visible(Player(0)));
            Assert.False(MMTransition.IsPlaying);
            EngineLoop.RunFor(5f);
            Touch(door, Player(0));
            Assert.False(Visible(Player(0)));
        }

        [Fact]
        public void M37_F10CancelsDoorVoteWithoutCooldown()
        {
            StartHub(3);
            Door door = DungeonDoor(false);
            Touch(door, Player(0));

            F10();
            Assert.Contains("DOOR EXIT DENIED (1 entered, 0 denied): emergency exit", Log);
            Assert.True(Visible(Player(0)));
            // Right after the emergency cancel the door vote starts again, with no block.
            Touch(door, Player(0));
            Assert.False(Visible(Player(0)));
        }

        // ---- M31 temple exit ----

        [Fact]
        public void M31_TempleExitHeldWhileAltarBusy()
        {
            StartHub(3);
            Interaction_TempleAltar altar = TempleAltar();
            altar.Activated = true;
            // Both conditions are set, an activated altar and a locked Lamb, so the exit counts as
            // busy.
            Player(0).state.LockStateChanges = true; // the Lamb is held at the altar for the sermon
            Door exit = Exit();

            Touch(exit, Player(1));
            // A held player is placed 2 to 2.5 units from the exit and stays visible, so no exit
            // vote starts.
            float distance = Vector3.Distance(Player(1).transform.position, exit.transform.position);
            Assert.InRange(distance, 2f, 2.5f);
            Assert.True(Visible(Player(1)));
            Assert.False(MMTransition.IsPlaying);
        }

        [Fact]
        public void M31_StaleAltarLockRecovered()
        {
            StartHub(2);
            Interaction_TempleAltar altar = TempleAltar();
            altar.Activated = true;
            // The altar's flags are set but the Lamb is not locked, so these flags have nothing
            // behind them. Within three seconds they are cleared and the collider is turned back
            // on.
            altar.CoopPlayerFrozen = true;
            altar.Collider.enabled = false;

            EngineLoop.RunFor(3f);
            Assert.False(altar.Activated);
            Assert.False(altar.CoopPlayerFrozen);
            Assert.True(altar.Collider.enabled);
            Assert.Contains("[Temple] Recovered the temple exit (stale temple exit lock)", Log);
        }

        [Fact]
        public void M31_F10FreesBusyTempleExit()
        {
            StartHub(2);
            Interaction_TempleAltar altar = TempleAltar();
            altar.Activated = true;
            Player(0).state.LockStateChanges = true;

            // F10 clears the busy altar at once, so the touch that follows starts the exit vote.
            F10();
            Assert.False(altar.Activated);
            Assert.Contains("[Temple] Recovered the temple exit (F10 emergency)", Log);
            Door exit = Exit();
            Touch(exit, Player(1));
            Assert.False(Visible(Player(1))); // not held: the exit vote starts
        }

        // ---- M39 transition cleanup, watchdog, exception recovery ----

        [Fact]
        public void M39_TransitionCleanupAndRegroup()
        {
            StartHub(3);
            Frames(5); // the spawn formation is placed
            // A playing conversation is started first, so the cleanup on MMTransition.Play has one
            // to close. The log reports no personal menus and conversation=True.
            MMConversation.Play(new ConversationObject());
            MMTransition.Play(MMTransition.TransitionType.ChangeRoom);
            Assert.False(MMConversation.isPlaying);
            Assert.Contains("Transition cleanup closed 0 personal menu(s) and conversation=True", Log);
            // P3 is moved 100 units away so the validation after the transition has someone to
            // regroup.
            Player(2).transform.position = new Vector3(100f, 0f, 0f);

            EngineLoop.RunFor(1.5f);
            // After 1.5 s P3 is within 3 units of the Lamb, and the log counts 1 player regrouped.
            Assert.True(Vector3.Distance(Player(2).transform.position, Player(0).transform.position) < 3f);
            Assert.Contains("Post-transition validation regrouped/recovered 1 player(s) in the loaded area (ChangeRoom)", Log);
        }

        [Fact]
        public void M39_StuckTransitionWatchdog()
        {
            StartHub(2);
            // The transition is given a duration of 100 s, so only the watchdog can end it within
            // this test.
            MMTransition.Play(MMTransition.TransitionType.EnterBiome, MMTransition.Effect.BlackFade, null, 100f);
            Player(1).state.CURRENT_STATE = StateMachine.State.InActive;

            // At 11 s the transition is still playing, and by 13 s it has been stopped. This
            // brackets the 12.0 s timeout in the log, and P2's InActive state is reset to Idle.
            EngineLoop.RunFor(11f);
            Assert.True(MMTransition.IsPlaying);
            EngineLoop.RunFor(2f);
            Assert.False(MMTransition.IsPlaying);
            Assert.Equal(StateMachine.State.Idle, Player(1).state.CURRENT_STATE);
            Assert.Contains("Transition watchdog timed out after 12.0s (EnterBiome)", Log);
        }

        [Fact]
        public void M39_RoomChangeExceptionRecovered()
        {
            StartHub(2);
            // The callback throws, so the room change fails during the transition. Within one
            // second the watchdog has stopped it and returned P2 from InActive to Idle.
            MMTransition.Play(MMTransition.TransitionType.ChangeRoom, MMTransition.Effect.BlackFade, null, 1f, "",
                () => throw new InvalidOperationException("room failed to load"));
            Player(1).state.CURRENT_STATE = StateMachine.State.InActive;

            EngineLoop.RunFor(1f);
            Assert.False(MMTransition.IsPlaying);
            Assert.Equal(StateMachine.State.Idle, Player(1).state.CURRENT_STATE);
            Assert.Contains("Transition watchdog recovered gameplay after: MMTransition ChangeRoom exception", Log);
        }

        // ---- scene helpers ----

        /// <summary>The player walks onto the trigger, and the game's physics reports it.</summary>
        private static void Touch(Component trigger, PlayerFarming player)
        {
            // The player is moved onto the trigger first, so the handler finds it at the trigger's
            // position. GetMethod returns null for a type without a non-public instance
            // OnTriggerEnter2D, and the Invoke then throws.
            player.transform.position = trigger.transform.position;
            trigger.GetType().GetMethod("OnTriggerEnter2D", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(trigger, new object[] { player.GetComponent<Collider2D>() });
        }

        private static bool Visible(PlayerFarming player)
        {
            // Visibility is read from the Spine child's MeshRenderer. Hidden voters and
            // pushed-back players are checked the same way.
            return player.Spine.GetComponent<MeshRenderer>().enabled;
        }

        private static List<string> Labels()
        {
            // FindObjectsOfType skips inactive objects, so only on-screen labels such as the vote
            // prompts are collected.
            return UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().Select(t => t.text).ToList();
        }

        private static EnterBuilding Building()
        {
            EnterBuilding door = new GameObject("Church Door", typeof(BoxCollider2D), typeof(EnterBuilding)).GetComponent<EnterBuilding>();
            // The door leads to the Church and sits 8 units above the origin, which the push-back
            // distance checks measure from.
            door.Destination = FollowerLocation.Church;
            door.transform.position = new Vector3(0f, 8f, 0f);
            Frames(2);
            return door;
        }

        private static Door DungeonDoor(bool locked)
        {
            // The location is set to a dungeon room and a BiomeGenerator is created, so
            // BiomeGenerator.Instance exists for the room check after the door vote.
            PlayerFarming.Location = FollowerLocation.Dungeon1_1;
            new GameObject("BiomeGenerator", typeof(BiomeGenerator));
            Door door = new GameObject("Door", typeof(BoxCollider2D), typeof(Door)).GetComponent<Door>();
            door.transform.position = new Vector3(0f, 8f, 0f);
            if (locked)
            {
                // A locked door gets a lock controller whose blocking collider sits one unit below
                // the door.
                door.RoomLockController = new GameObject("Room Lock", typeof(RoomLockController)).GetComponent<RoomLockController>();
                door.RoomLockController.BlockingCollider = new GameObject("Blocker", typeof(BoxCollider2D));
                door.RoomLockController.BlockingCollider.transform.position = new Vector3(0f, 7f, 0f);
            }
            Frames();
            return door;
        }

        private static Interaction_TempleAltar TempleAltar()
        {
            PlayerFarming.Location = FollowerLocation.Church;
            Interaction_TempleAltar altar = new GameObject("Altar", typeof(BoxCollider2D), typeof(Interaction_TempleAltar)).GetComponent<Interaction_TempleAltar>();
            altar.transform.position = new Vector3(0f, 4f, 0f);
            // Collider is set to the altar's own BoxCollider2D, so the tests can toggle
            // altar.Collider.enabled.
            altar.Collider = altar.GetComponent<Collider2D>();
            return altar;
        }

        private static Door Exit()
        {
            Door exit = new GameObject("Temple Exit", typeof(BoxCollider2D), typeof(Door)).GetComponent<Door>();
            // The exit sits 8 units below the origin, opposite the doors.
            exit.transform.position = new Vector3(0f, -8f, 0f);
            return exit;
        }

        /// <summary>
        /// The pads are plugged in before the co-op manager exists, so no player is spawned for
        /// them; each is then the own pad of the player of that slot.
        /// </summary>
        private Joystick[] StartHubWithPads(int players, params int[] slots)
        {
            // Pads are named after the player they belong to: slot 1 gives "Pad P2".
            Joystick[] pads = slots.Select(s => ReInput.controllers.ConnectJoystick("Pad P" + (s + 1))).ToArray();
            _pads.AddRange(pads);
            StartHub(players);
            for (int i = 0; i < slots.Length; i++)
            {
                // Each listed player is bound to the Rewired player of the same index.
                // AddController with true takes the pad from any other player, so Deny on that pad
                // votes for that player only.
                Player(slots[i]).rewiredPlayer = ReInput.players.GetPlayer(slots[i]);
                Player(slots[i]).rewiredPlayer.controllers.AddController(pads[i], true);
            }
            return pads;
        }

        /// <summary>Pulls the pad's right trigger ("RT  DENY") and lets it go.</summary>
        private static void Deny(Joystick pad)
        {
            // The trigger is held for two frames and released for two frames, so each Deny is one
            // separate pull and the axis is back at rest before the next one.
            pad.SetAxis(5, 1f);
            Frames(2);
            pad.SetAxis(5, 0f);
            Frames(2);
        }

        private static void F10()
        {
            // The 0.8 s wait comes before the key press, so consecutive F10 calls are not
            // swallowed as one.
            EngineLoop.RunFor(0.8f); // past the key's debounce from any earlier press
            Press(KeyCode.F10);
        }
    }
}
