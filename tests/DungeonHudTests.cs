// Dungeon, podiums and HUD: M33, M34, M35, M36, M40, M41, M42, M43, M44, M46.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MMBiomeGeneration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Podium = Interaction_WeaponSelectionPodium;

namespace COTLMP.Tests
{
    /// <summary>
    /// The tests drive game components directly, through reflection and `CallGame`, and check
    /// fields, positions and log lines. `Session` starts players without a run, and `StartRun` adds
    /// a fresh run on top.
    /// </summary>
    public sealed class DungeonHudTests : GameTest
    {
        /// <summary>
        /// M40 enters this room to trigger the entrance auto-equip. Other rooms use their own
        /// paths.
        /// </summary>
        private const string EntranceRoom = "Assets/Rooms/Entrance Room Dungeon1.prefab";

        // ---- helpers ----

        private static T Spawn<T>(string name) where T : Component
        {
            // The component is added through the GameObject constructor's type list and then
            // fetched back.
            return new GameObject(name, typeof(T)).GetComponent<T>();
        }

        /// <summary>The session, then a new run (run flags and podium clones start over).</summary>
        private static void StartRun(int players)
        {
            Session(players);
            // A new run resets the run flags and podium clones.
            // `M36_PositioningWaitsForSavedExtraPlayers` relies on this run remembering P3 and P4.
            GameManager.NewRun("Dungeon1_1", true);
        }

        /// <summary>Enters a dungeon room with a shut room lock.</summary>
        private static RoomLockController EnterDungeonRoom(string path)
        {
            PlayerFarming.Location = FollowerLocation.Dungeon1_1;
            // The plugin reads the room through `BiomeGenerator`'s current room path. M40 later
            // swaps that room to leave the entrance.
            Spawn<BiomeGenerator>("BiomeGenerator").CurrentRoom = new BiomeRoom { GameObjectPath = path };
            return Spawn<RoomLockController>("RoomLock");
        }

        private static T Field<T>(object target, string field)
        {
            // Reads a public or private instance field by reflection and casts it to `T`. A wrong
            // field name makes `GetField` return null, so the call throws.
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);
        }

        private static List<Podium> Named(string name)
        {
            // Clones are found by exact GameObject name, such as "WeaponPodium_P3".
            return Object.FindObjectsOfType<Podium>().Where(p => p.name == name).ToList();
        }

        private static void AssertNoGameException()
        {
            // The test treats any log line with this tag as a game exception.
            Assert.DoesNotContain("[Error  : Unity Log]", Log);
        }

        // ---- M33 teleporter ----

        [Fact]
        public void M33_TeleporterWarpInForMorePlayers()
        {
            Session(4);
            var teleporter = Spawn<Interaction_BaseTeleporter>("Teleporter");
            // A warp event that carries data: the stencil array is expected to hold 8 materials,
            // the active array 4 (one per player), and no recovery is logged.
            CallGame(teleporter, "HandleAnimationStateEvent", null, new Spine.Event(0f, new Spine.EventData("warp")));
            Assert.Equal(8, Field<Material[]>(teleporter, "PlayerStencilRT").Length);
            Assert.Equal(4, Field<Material[]>(teleporter, "activeStencils").Length);
            Assert.DoesNotContain("Recovered teleporter player state", Log);
        }

        [Fact]
        public void M33_EventWithoutDataRecoversLockedPlayers()
        {
            Session(4);
            Player(2).state.LockStateChanges = true;
            var teleporter = Spawn<Interaction_BaseTeleporter>("Teleporter");
            // A null event: P3's state lock is cleared, the recovery is logged, and the stencil
            // array still holds 8.
            CallGame(teleporter, "HandleAnimationStateEvent", null, null);
            Assert.False(Player(2).state.LockStateChanges);
            Assert.Equal(8, Field<Material[]>(teleporter, "PlayerStencilRT").Length);
            Assert.Contains("Recovered teleporter player state", Log);
        }

        // ---- M34 fishing and temple altar ----

        [Fact]
        public void M34_FishingAndAltarSeeTwoPlayers()
        {
            Session(4);
            // The roster is snapshotted. After fishing and the altar run for 3 frames, the list
            // must match in order and `playersCount` must stay 4.
            var roster = PlayerFarming.players.ToList();
            Spawn<Interaction_Fishing>("Fishing").OnInteract(Player(0).state);
            Spawn<Interaction_TempleAltar>("Altar").OnInteract(Player(0).state);
            Frames(3);
            Assert.Equal(roster, PlayerFarming.players);
            Assert.Equal(4, PlayerFarming.playersCount);
            Assert.DoesNotContain("Suppressed fishing", Log);
            Assert.DoesNotContain("Suppressed temple altar", Log);
            AssertNoGameException();
        }

        [Fact]
        public void M34_RosterRestoredWhenAltarThrows()
        {
            Session(4);
            // With a null inserted, the list holds 5 entries while `playersCount` stays 4. The
            // altar's exception is suppressed and logged, and P4 stays in the list.
            PlayerFarming.players.Insert(1, null); // a stale entry makes the presentation throw
            try
            {
                Spawn<Interaction_TempleAltar>("Altar").OnInteract(Player(0).state);
                Assert.Contains(Player(3), PlayerFarming.players);
                Assert.Equal(5, PlayerFarming.players.Count);
                Assert.Equal(4, PlayerFarming.playersCount);
                Assert.Contains("Suppressed temple altar presentation exception: NullReferenceException", Log);
            }
            finally
            {
                // The null is removed even when an assert fails.
                PlayerFarming.players.Remove(null);
            }
        }

        // ---- M35 podiums ----

        [Fact]
        public void M35_ExtraPodiumsForP3AndP4()
        {
            StartRun(4);
            EnterDungeonRoom("Assets/Rooms/Weapon Room.prefab");
            var weapon = Spawn<Podium>("Weapon Podium");
            // The source podium is Lamb-only. The clones built for P3 and P4 are checked below to
            // drop that.
            weapon.LambOnly = true;
            weapon.SetWeapon(EquipmentType.Sword, 1);
            Spawn<Podium>("Curse Podium").SetCurse(EquipmentType.Fireball, 1);
            EngineLoop.RunFor(0.5f);
            weapon.SetWeapon(EquipmentType.Axe, 1); // no second build: the clones keep the Sword
            EngineLoop.RunFor(0.5f);

            // This reads the plugin's private static map from podium instance ID to owner slot.
            // Slots are zero-based player indices, so the P3 clones map to 2 and the P4 clones to
            // 3.
            var owners = (Dictionary<int, int>)typeof(COTLMultiplayerExpansion.Patches)
                .GetField("_podiumOwnerSlotByInstanceId", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            foreach (string name in new[] { "WeaponPodium_P3", "WeaponPodium_P4", "CursePodium_P3", "CursePodium_P4" })
            {
                var clone = Assert.Single(Named(name));
                Assert.Equal(name.EndsWith("P3") ? 2 : 3, owners[clone.GetInstanceID()]);
            }
            var p3Weapon = Named("WeaponPodium_P3")[0];
            Assert.False(p3Weapon.LambOnly);
            // P3 takes from its clone and gets the Sword, not the later Axe.
            p3Weapon.OnInteract(Player(2).state);
            Assert.Equal(EquipmentType.Sword, Player(2).currentWeapon);
        }

        [Fact]
        public void M35_PodiumBuildCutByASceneChangeBuildsInTheNextRun()
        {
            StartRun(4);
            EnterDungeonRoom("Assets/Rooms/Weapon Room.prefab");
            Spawn<Podium>("Weapon Podium").SetWeapon(EquipmentType.Sword, 1);
            Assert.Empty(Named("WeaponPodium_P4")); // the build waits between its clones

            // The scene is reset while the build is still waiting. After a new run and room, one
            // P4 clone exists 0.5 s later, so the cut build neither blocks nor duplicates.
            EngineLoop.ResetScene();
            StartRun(4);
            EnterDungeonRoom("Assets/Rooms/Weapon Room.prefab");
            Spawn<Podium>("Weapon Podium").SetWeapon(EquipmentType.Sword, 1);
            EngineLoop.RunFor(0.5f);
            Assert.Single(Named("WeaponPodium_P4"));
        }

        [Fact]
        public void M35_AffinityRelaxedForThreePlayers()
        {
            Session(3);
            var podium = Spawn<Podium>("Lamb Podium");
            podium.TypeOfWeapon = EquipmentType.Dagger;
            podium.LambOnly = true;
            // With three players, P3 (index 2) still receives the Dagger from a Lamb-only podium.
            podium.OnInteract(Player(2).state);
            Assert.Equal(EquipmentType.Dagger, Player(2).currentWeapon);
        }

        // ---- M36 room entry ----

        [Fact]
        public void M36_RoomEntryFormation()
        {
            StartRun(4);
            PlayerFarming.Location = FollowerLocation.Dungeon1_1;
            var entry = new Vector3(6f, -3f, 0f);
            // Every player must end within 2.1 of the entry and more than 1 apart from every other
            // player. With 4 players the nested loops check 6 pairs.
            PlayerFarming.PositionAllPlayers(entry, false);
            var spots = PlayerFarming.players.Select(p => p.transform.position).ToList();
            Assert.All(spots, s => Assert.True(Vector3.Distance(s, entry) <= 2.1f));
            for (int i = 0; i < spots.Count; i++)
                for (int j = i + 1; j < spots.Count; j++)
                    Assert.True(Vector3.Distance(spots[i], spots[j]) > 1f);
        }

        [Fact]
        public void M36_PositioningWaitsForSavedExtraPlayers()
        {
            StartRun(4); // the run remembers P3 and P4
            EngineLoop.ResetScene();
            // Only 2 players exist although the run remembers 4, so positioning is deferred and
            // the Lamb has not moved yet.
            StartHub(2);
            PlayerFarming.Location = FollowerLocation.Dungeon1_1;
            var entry = new Vector3(4f, 2f, 0f);
            PlayerFarming.PositionAllPlayers(entry, false);
            Assert.NotEqual(entry, Player(0).transform.position);

            // Slots 2 and 3 spawn. After 10 frames, the deferred positioning logs 4 players and
            // places all of them near the entry.
            CoopManager.Instance.SpawnCoopPlayer(2, false);
            CoopManager.Instance.SpawnCoopPlayer(3, false);
            Frames(10);
            Assert.Contains("DeferredPositionAllPlayers: proceeding with 4 players", Log);
            Assert.All(PlayerFarming.players, p => Assert.True(Vector3.Distance(p.transform.position, entry) <= 2.1f));
        }

        // ---- M40 entrance auto-equip ----

        [Fact]
        public void M40_EntranceAutoEquipThenDoorsOpen()
        {
            StartRun(4);
            var roomLock = EnterDungeonRoom(EntranceRoom);
            Spawn<Podium>("Weapon Podium").SetWeapon(EquipmentType.Sword, 1);
            Spawn<Podium>("Curse Podium").SetCurse(EquipmentType.Fireball, 1);
            // At 7 s, P3 is still unarmed. At 20 s in total, every player carries the Sword and
            // Fireball, P3's weapon clone is taken, and the room lock is open.
            EngineLoop.RunFor(7f);
            Assert.Equal(EquipmentType.None, Player(2).currentWeapon);
            EngineLoop.RunFor(13f);

            Assert.All(PlayerFarming.players, p => Assert.Equal(EquipmentType.Sword, p.currentWeapon));
            Assert.All(PlayerFarming.players, p => Assert.Equal(EquipmentType.Fireball, p.currentCurse));
            Assert.True(Named("WeaponPodium_P3")[0].WeaponTaken);
            Assert.True(roomLock.Open);
        }

        [Fact]
        public void M40_LeavingTheEntranceCancelsAutoEquip()
        {
            StartRun(3);
            var roomLock = EnterDungeonRoom(EntranceRoom);
            Spawn<Podium>("Weapon Podium").SetWeapon(EquipmentType.Sword, 1);
            EngineLoop.RunFor(2f);
            // The current room changes 2 s in. At 10 s in total, P3 is still unarmed and the lock
            // is still shut.
            BiomeGenerator.Instance.CurrentRoom = new BiomeRoom { GameObjectPath = "Assets/Rooms/Room 2.prefab" };
            EngineLoop.RunFor(8f);
            Assert.Equal(EquipmentType.None, Player(2).currentWeapon);
            Assert.False(roomLock.Open);
        }

        // ---- M41 room stabiliser ----

        [Fact]
        public void M41_StrayGoatBroughtBackOnRoomEntry()
        {
            StartRun(4);
            EnterDungeonRoom("Assets/Rooms/Room 3.prefab");
            var p3 = Player(2);
            // P3 is moved 20 right and 9 down, about 21.9 away. Within 1.5 s it is back within 3
            // of the Lamb, and the log names its playerID, 2.
            p3.transform.position = Player(0).transform.position + new Vector3(20f, -9f, 0f);
            EngineLoop.RunFor(1.5f);
            Assert.True(Vector3.Distance(p3.transform.position, Player(0).transform.position) < 3f);
            Assert.Contains("Room stabilize repositioned playerID=2", Log);
        }

        // ---- M42 HUD hearts and fervour ----

        [Fact]
        public void M42_FervourBarBoundToItsPlayer()
        {
            Session(4);
            var p3 = Player(2);
            var bar = p3.hudHearts.faithAmmo;
            // P3's bar is pointed at P4, and P3's spells at P4's bar. After one frame, both must
            // be bound back to P3.
            bar.playerFarming = Player(3);
            p3.playerSpells.faithAmmo = Player(3).hudHearts.faithAmmo;
            Frames(1);
            Assert.Same(p3, bar.playerFarming);
            Assert.Same(bar, p3.playerSpells.faithAmmo);
            Assert.Same(p3, p3.hudHearts.playerFarming);
        }

        [Fact]
        public void M42_SetWeaponAndCurseGuards()
        {
            Session(3);
            var hearts = Player(2).hudHearts;
            // A null player, and a bar with no curse icon, must pass without throwing. A disabled
            // `Image` then shows that `SetWeapon` for P3 enables the weapon icon.
            hearts.SetWeapon(EquipmentType.Sword, 1, null);
            hearts.SetCurse(EquipmentType.Fireball, 1, Player(2)); // no curse icon on this bar
            hearts.currentWeapon = new GameObject("Weapon", typeof(Image)).GetComponent<Image>();
            hearts.currentWeapon.enabled = false;
            hearts.SetWeapon(EquipmentType.Sword, 1, Player(2));
            Assert.True(hearts.currentWeapon.enabled);
        }

        [Fact]
        public void M42_StrayHeartEffectsSuppressed()
        {
            Session(3);
            // A second bar claims P3 while P3 keeps its own. The heart under it must keep scale
            // one, and the suppression is logged with ownerID=2.
            var stale = Spawn<HUD_Hearts>("Stale Hearts");
            stale.playerFarming = Player(2); // P3 keeps its own bar
            var heart = Spawn<HUD_Heart>("Heart");
            heart.transform.SetParent(stale.transform, false);
            heart.SetSprite(HUD_Heart.HeartState.Half, true);
            heart.Activate(true, true);
            Assert.Equal(Vector3.one, heart.transform.localScale);
            Assert.Contains("Suppressing stale heart effect for ownerID=2", Log);
        }

        // ---- M43 off-screen indicators ----

        private static List<Image> Widgets()
        {
            // Inactive widgets are included. The tests read index 0 as P2, 1 as P3 and 2 as P4.
            return HUD_Manager.Instance.GetComponentsInChildren<Image>(true).Where(i => i.name == "Player Two Widget(Clone)").ToList();
        }

        [Fact]
        public void M43_IndicatorShownForFarPlayer()
        {
            Session(4);
            // P3 is placed 16 units to the right. Only its widget is shown.
            Player(2).transform.position = Player(0).transform.position + new Vector3(16f, 0f, 0f);
            Frames(1);
            var widgets = Widgets();
            Assert.False(widgets[0].gameObject.activeSelf); // P2, close by
            Assert.True(widgets[1].gameObject.activeSelf);  // P3, far
            Assert.False(widgets[2].gameObject.activeSelf); // P4
        }

        [Fact]
        public void M43_IndicatorClampedShrunkAndHiddenWhenPlayerLeaves()
        {
            Session(3);
            // P3 is 50 units away. Its widget is expected at the asserted clamped position with
            // half scale, and it hides one frame after P3 is removed.
            Player(2).transform.position = Player(0).transform.position + new Vector3(40f, 30f, 0f);
            Frames(1);
            var widget = Widgets()[1].rectTransform;
            Assert.Equal(new Vector3(1860f, 1020f, 0f), widget.position);
            Assert.Equal(0.5f, widget.localScale.x, 3);
            CoopManager.Instance.RemoveCoopPlayer(Player(2));
            Frames(1);
            Assert.False(widget.gameObject.activeSelf);
        }

        // ---- M44 capacity ----

        [Fact]
        public void M44_RanchAnimalFollowsEighthPlayer()
        {
            Session(8);
            DataManager.Instance = new DataManager(); // a save made for two players
            var ranchable = Spawn<Interaction_Ranchable>("Goat Animal");
            // The eighth player is index 7. The animal is stored in slot 7 of the following-animal
            // list, and that slot is cleared on stop.
            ranchable.Animal = new StructuresData.Ranchable_Animal { ID = 7 };
            ranchable.playerFarming = Player(7);
            ranchable.FollowPlayer();
            Assert.Same(ranchable.Animal, DataManager.Instance.FollowingPlayerAnimals[7]);
            ranchable.StopFollowingPlayer();
            Assert.Null(DataManager.Instance.FollowingPlayerAnimals[7]);
        }

        [Fact]
        public void M44_ShrineTakesFourthPlayer()
        {
            Session(4);
            var shrine = Spawn<Interaction_DLCShrine>("Shrine");
            shrine.OnInteract(Player(3).state);
            // The fourth player (index 3) is recorded as 1 in `playerAnimsSet[3]`.
            Assert.Equal(1, Field<int[]>(shrine, "playerAnimsSet")[3]);
        }

        [Fact]
        public void M44_ShallowWaterWithThreePlayers()
        {
            Session(4);
            var water = Spawn<WaterInteraction>("Water");
            // Three players enter the water and two frames run before the Lamb exits.
            foreach (var p in PlayerFarming.players.Take(3)) water.OnTriggerEnter2D(p.GetComponent<Collider2D>());
            Frames(2);
            water.OnTriggerExit2D(Player(0).GetComponent<Collider2D>());
            Assert.True(water.inTrigger); // the other two are still in the water
            Assert.DoesNotContain("Suppressed WaterInteraction", Log);
            AssertNoGameException();
        }

        [Fact]
        public void M44_AdorationHideLogsNoError()
        {
            // `Hide` on a lone adoration UI must not log the "Hide adoration" message.
            Spawn<AnimationAdorationUI>("Adoration").Hide();
            Assert.DoesNotContain("Hide adoration", Log);
        }

        // ---- M46 clear rubble ----

        [Fact]
        public void M46_ThirdPlayerFreedWhenRubbleRoutineThrows()
        {
            Session(4);
            var rubble = Spawn<Interaction_PlayerClearRubble>("Rubble");
            // The routine throws for P3. P3 must still end `Idle`, out of `activatingPlayers`,
            // with no game exception logged.
            rubble.OnInteract(Player(2).state);
            Assert.Equal(StateMachine.State.Idle, Player(2).state.CURRENT_STATE);
            Assert.DoesNotContain(Player(2), rubble.activatingPlayers);
            AssertNoGameException();
        }

        [Fact]
        public void M46_RunningRoutineKeepsClearing()
        {
            Session(4);
            var rubble = Spawn<Interaction_PlayerClearRubble>("Rubble");
            rubble.OnInteract(Player(0).state);
            // The Lamb's routine keeps running: 0.5 s later the Lamb is still clearing and its
            // button slot, 0, is held.
            EngineLoop.RunFor(0.5f);
            Assert.Equal(StateMachine.State.ClearingRubble, Player(0).state.CURRENT_STATE);
            Assert.True(rubble.buttonDown[0]);
        }
    }
}
