// Combat, camera and stability: enemy scaling (M7), the group camera (M8), the prompt-art guard
// (M13), the damage flash (M26), curse-aim slow motion (M27), fervour routing (M28), the on-screen
// test (M29), the follower-attention guards (M30) and the Lamb's stability heartbeat (M32).
using System;
using System.Linq;
using HarmonyLib;
using MMTools;
using Rewired;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Xunit;

namespace COTLMP.Tests
{
    /// <summary>
    /// The tests set up a hub through StartHub, move the game on with Frames or EngineLoop.RunFor,
    /// then read game objects or the Log text, so the order of setup, frames and asserts in each
    /// test matters.
    /// </summary>
    public sealed class CombatCameraTests : GameTest
    {
        /// <summary>The co-op hub with that many players, moved into a dungeon; one frame runs.</summary>
        private static void StartDungeon(int players)
        {
            StartHub(players);
            // The location is set before the frame runs, so that frame already sees a dungeon; the
            // M7 tests rely on this, since a hub leaves enemy HP unscaled.
            PlayerFarming.Location = FollowerLocation.Dungeon1_1;
            Frames();
        }

        private static Health SpawnEnemy(string name, float hp)
        {
            // Team2 and the base total are set before InitHP is called once; the M7 tests then
            // compare totalHP and HP against that base value.
            GameObject enemy = new GameObject(name, typeof(UnitObject));
            Health health = enemy.AddComponent<Health>();
            health.team = Health.Team.Team2;
            health.totalHP = hp;
            health.InitHP();
            return health;
        }

        private static CameraFollowTarget.Target CameraTarget(PlayerFarming player)
        {
            // Null when the player's CameraBone is not among the camera's targets, which the
            // camera tests use to tell whether a player was kept out of view or added back.
            return CameraFollowTarget.Instance.targets.FirstOrDefault(t => t.gameObject == player.CameraBone);
        }

        // ---- M7 enemy scaling ----

        [Fact]
        public void M7_EnemyScalingForExtraPlayers()
        {
            StartDungeon(4);

            Health grunt = SpawnEnemy("Enemy Swordsman", 10f);
            // Both enemies start from the same 10 HP and differ only in name, so the larger total
            // asserted below comes from the name alone.
            Health boss = SpawnEnemy("Boss Leshy", 10f);

            // 2 extra players: +25 % each for an enemy, +65 % each for a boss.
            Assert.Equal(15f, grunt.totalHP, 3);
            Assert.Equal(15f, grunt.HP, 3);
            // The boss gets 10 × (1 + 2 × 0.65) = 23, against 10 × (1 + 2 × 0.25) = 15 for the
            // grunt, whose current HP must also equal its new total.
            Assert.Equal(23f, boss.totalHP, 3);
        }

        [Fact]
        public void M7_EnemyHpScaledOnceForTheSamePlayerCount()
        {
            StartDungeon(4);
            Health grunt = SpawnEnemy("Enemy Swordsman", 10f);

            // Two more InitHP calls at the same player count; scaling again each time would push
            // the total past 15, for example 10 → 15 → 22.5 → 33.75 at +50 % per call.
            grunt.InitHP();
            grunt.InitHP();

            Assert.Equal(15f, grunt.totalHP, 3);
            Assert.Equal(15f, grunt.HP, 3);
        }

        [Fact]
        public void M7_EnemyHpUnscaledOutsideDungeons()
        {
            StartHub(4);
            Frames();

            // Four players but still in the hub, so the enemy must keep its base 10 HP.
            Assert.Equal(10f, SpawnEnemy("Enemy in the base", 10f).totalHP, 3);
        }

        [Fact]
        public void M7_LongerRandomRoundsOnlyFromFourPlayers()
        {
            StartDungeon(3);
            var a = new AssetReferenceGameObject("A");
            var b = new AssetReferenceGameObject("B");
            var c = new AssetReferenceGameObject("C");
            EnemyRoundsRandom rounds = new GameObject("Rounds").AddComponent<EnemyRoundsRandom>();
            rounds.Rounds.Add(new EnemyRoundsRandom.EnemyRound { Enemies = { a, b, c } });
            // The spawn point sets are written through Traverse rather than a public member; their
            // sizes of 4, 5 and 9 positions decide how far a round may grow.
            Traverse.Create(rounds).Field("SpawnPointSets").SetValue(new[]
            {
                new EnemyRoundsRandom.SpawnPointSet { Positions = new Vector3[4] },
                new EnemyRoundsRandom.SpawnPointSet { Positions = new Vector3[5] },
                new EnemyRoundsRandom.SpawnPointSet { Positions = new Vector3[9] }
            });

            // With three players the round keeps its own three enemies.
            Assert.Equal(3, rounds.GetEnemyRound(0).Count);

            // Slot 3 makes the fourth player; round 0 is then read again, and of the sets of 4, 5
            // and 9 positions it fills 5 by cycling a, b, c from the start: a, b, c, a, b.
            CoopManager.Instance.SpawnCoopPlayer(3, false);
            // Grown to the largest spawn point set under the target, repeating the round's own enemies.
            Assert.Equal(new[] { a, b, c, a, b }, rounds.GetEnemyRound(0));
            Assert.Contains("Expanded random enemy round 3 -> 5 for 4 players", Log);
        }

        // ---- M8 group camera ----

        [Fact]
        public void M8_EightPlayerGroupCamera()
        {
            StartHub(8);
            for (int slot = 0; slot < 8; slot++)
            {
                // Players sit at x = -10, -7, -4, -1, 2, 5, 8, 11 and y alternating 0 and 4, so
                // the averages are x 0.5 and y 2.
                Player(slot).transform.position = new Vector3(slot * 3f - 10f, slot % 2 * 4f, 0f);
            }
            // The game's camera follows the two players it knows, the Lamb weighted most.
            CameraFollowTarget camera = CameraFollowTarget.Instance;
            camera.targets.Clear();
            camera.AddTarget(Player(0).CameraBone, 1f);
            camera.AddTarget(Player(1).CameraBone, 0.1f);

            // Only P1 and P2 were given, with unequal weights, so this frame must add the other
            // six and set every weight to 1.
            Frames();

            Assert.Equal(8, camera.targets.Count);
            Assert.All(camera.targets, t => Assert.Equal(1f, t.Weight));
            // Centred on all eight, moved down 3 units in the base.
            Vector3 centre = new Vector3(PlayerFarming.players.Average(p => p.transform.position.x),
                PlayerFarming.players.Average(p => p.transform.position.y) - 3f, 0f);
            // With the positions above the expected centre is (0.5, 2 - 3 = -1, 0); the camera
            // must be within 0.01 of it.
            Assert.True((camera.transform.position - centre).magnitude < 0.01f, "camera at " + camera.transform.position);
        }

        [Fact]
        public void M8_VoteHiddenPlayerKeptOutOfCamera()
        {
            StartDungeon(3);
            Door door = new GameObject("Door", typeof(BoxCollider2D)).AddComponent<Door>();

            // P3 walks into the room door (the engine's trigger message): the party vote starts and
            // P3 waits out of sight; then the game adds P3's camera bone back.
            AccessTools.Method(typeof(Door), "OnTriggerEnter2D").Invoke(door, new object[] { Player(2).GetComponent<Collider2D>() });
            GameManager.GetInstance().AddToCamera(Player(2).CameraBone, 1f);
            Frames();

            Assert.Null(CameraTarget(Player(2)));
            Assert.NotNull(CameraTarget(Player(0)));
            Assert.NotNull(CameraTarget(Player(1)));
        }

        // ---- M13 prompt art ----

        [Fact]
        public void M13_PromptArtCrashGuard()
        {
            StartHub(2);
            MMControlPrompt prompt = new GameObject("Prompt", typeof(Image)).AddComponent<MMControlPrompt>();
            // Record.Exception gives null only when nothing is thrown, so the test passes only if
            // AssignPrompt completes with no PromptArt set.
            prompt.PromptImage = prompt.GetComponent<Image>();

            // No prompt art loaded for a vJoy pad.
            Assert.Null(Record.Exception(() => prompt.AssignPrompt()));
        }

        [Fact]
        public void M13_OtherPromptErrorsStillThrow()
        {
            StartHub(2);
            MMControlPrompt prompt = new GameObject("Prompt", typeof(Image)).AddComponent<MMControlPrompt>();
            prompt.PromptImage = prompt.GetComponent<Image>();
            // One art slot but ActionID 5 reads past the array; that IndexOutOfRangeException must
            // still reach the caller, so the guard only covers missing art.
            prompt.PromptArt = new Sprite[1];
            prompt.ActionID = 5;

            Assert.Throws<IndexOutOfRangeException>(() => prompt.AssignPrompt());
        }

        // ---- M26 damage flash ----

        [Fact]
        public void M26_DamageFlashOnlyOnHurtPlayersIcon()
        {
            StartHub(3);
            Frames();
            CoopIndicatorIcon hurt = Player(2).hudHearts.coopIndicatorIcon;
            Color tint = hurt.GoatImage.color;
            // The other two icons' colours are sampled before the flash so they can be checked as
            // unchanged afterwards.
            Color[] others = { Player(0).hudHearts.coopIndicatorIcon.GoatImage.color, Player(1).hudHearts.coopIndicatorIcon.GoatImage.color };

            // Only P3 is passed; P3's icon, whose tint was not white, must end white while the
            // other two icons keep their sampled colours.
            CoopIndicatorIcon.AnimateDamageOnIcons(Player(2));

            // The stand-in's tweens end at once: P3's icon flashed red and faded to white.
            Assert.NotEqual(Color.white, tint);
            Assert.Equal(Color.white, hurt.GoatImage.color);
            Assert.Equal(others[0], Player(0).hudHearts.coopIndicatorIcon.GoatImage.color);
            Assert.Equal(others[1], Player(1).hudHearts.coopIndicatorIcon.GoatImage.color);
        }

        [Fact]
        public void M26_UnresolvedIconFlashesNoSharedIcon()
        {
            StartHub(3);
            PlayerFarming goat = Player(2);
            // With P3's hudHearts cleared its own icon cannot be found, and the flash must not
            // land on another player's icon: none of the others may turn red.
            goat.hudHearts = null;

            CoopIndicatorIcon.AnimateDamageOnIcons(goat);

            Assert.All(PlayerFarming.players.Where(p => p != goat),
                p => Assert.NotEqual(Color.red, p.hudHearts.coopIndicatorIcon.GoatImage.color));
        }

        // ---- M27 curse-aim slow motion ----

        [Fact]
        public void M27_NoCurseAimSlowMotionInCoop()
        {
            StartHub(2);

            // With two players the curse-aim slow motion speed is 1, so aiming slows nothing.
            Assert.Equal(1f, Player(1).playerSpells.SlowMotionSpeed);
        }

        [Fact]
        public void M27_AimingPlayerRestoresTimeButPauseIsKept()
        {
            StartHub(2);
            Player(1).state.CURRENT_STATE = StateMachine.State.Aiming;

            // While P2 aims, a time scale below 1 is put back to 1 after a frame, but 0, a pause,
            // must stay 0.
            Time.timeScale = 0.3f;
            Frames();
            Assert.Equal(1f, Time.timeScale);

            Time.timeScale = 0f;
            Frames();
            Assert.Equal(0f, Time.timeScale);
        }

        // ---- M28 fervour ----

        [Fact]
        public void M28_FervourReachesTheRightPlayersBar()
        {
            StartHub(3);
            FaithAmmo p3Bar = Player(2).hudHearts.faithAmmo;
            FaithAmmo lambBar = Player(0).hudHearts.faithAmmo;
            p3Bar.Ammo = 0f;
            lambBar.Ammo = 0f;

            // One black soul for P3 must raise P3's bar from 0 to 2, leave the Lamb's bar at 0 and
            // log the routing.
            Player(2).GetBlackSoul(1);

            Assert.Equal(2f, p3Bar.Ammo);
            Assert.Equal(0f, lambBar.Ammo);
            Assert.Contains("Routed red orb directly to P3 fervour bar", Log);
        }

        // ---- M29 on-screen test ----

        [Fact]
        public void M29_WiderOnScreenTest()
        {
            StartHub(2);
            // The camera reference's transform serves as the view centre; the offsets below are
            // measured from it along x.
            Transform eye = CameraManager.instance.CameraRef.transform;
            // Just past the right edge (8.9 units from the centre at this zoom).
            Player(1).transform.position = eye.position + new Vector3(9.3f, 0f, 0f);

            // At 9.3 units P2 is past the 8.9-unit edge, yet the wider test still counts P2 on
            // screen while screenPos.x lies beyond Screen.width.
            Assert.True(Player(1).IsPlayerWithinScreenView(out Vector3 screenPos));
            Assert.True(screenPos.x > Screen.width);
        }

        [Fact]
        public void M29_PlayerWhoLeftTheViewCountsOnlyBriefly()
        {
            StartHub(2);
            Transform eye = CameraManager.instance.CameraRef.transform;
            Player(1).transform.position = eye.position;
            Assert.True(Player(1).IsPlayerWithinScreenView(out _));

            Player(1).transform.position = eye.position + new Vector3(30f, 0f, 0f);
            // Right after being on screen, P2 still counts at 30 units out; after 0.5 seconds of
            // frames the same test fails.
            Assert.True(Player(1).IsPlayerWithinScreenView(out _));
            EngineLoop.RunFor(0.5f);
            // The camera position is read again after the frames, since it may have moved, so P2
            // stays 30 units to its right.
            Player(1).transform.position = CameraManager.instance.CameraRef.transform.position + new Vector3(30f, 0f, 0f);
            Assert.False(Player(1).IsPlayerWithinScreenView(out _));
        }

        // ---- M30 follower attention ----

        [Fact]
        public void M30_FollowerAttentionCrashGuards()
        {
            StartHub(2);
            // A follower being unloaded: its animator no longer has its Moving animation.
            Follower follower = new GameObject("Follower", typeof(SimpleSpineAnimator)).AddComponent<Follower>();
            follower.SimpleAnimator = follower.GetComponent<SimpleSpineAnimator>();

            // Cleanup must return without throwing on a follower whose animator has none of its
            // animations set up.
            Assert.Null(Record.Exception(() => new FollowerTask_Attention().Cleanup(follower)));
        }

        // ---- M32 stability heartbeat ----

        [Fact]
        public void M32_StabilityHeartbeat()
        {
            StartHub(2);
            // P2 is alive but still shows the death animation, locked in a dead state.
            PlayerFarming p2 = Player(1);
            p2.Spine.AnimationState.SetAnimation(0, "dead", false);
            p2.state.CURRENT_STATE = StateMachine.State.Dead;
            p2.state.LockStateChanges = true;

            // Half a second of frames is enough for P2 to be set back to Idle, have state changes
            // unlocked and have the animation name logged.
            EngineLoop.RunFor(0.5f);

            Assert.Equal(StateMachine.State.Idle, p2.state.CURRENT_STATE);
            Assert.False(p2.state.LockStateChanges);
            Assert.Contains("Cleared stale death animation for P2: dead", Log);
        }

        [Fact]
        public void M32_KnockedOutPlayerKeepsItsDeathAnimation()
        {
            StartHub(2);
            PlayerFarming p2 = Player(1);
            p2.Spine.AnimationState.SetAnimation(0, "knockdown", true);
            p2.IsKnockedOut = true;
            p2.state.CURRENT_STATE = StateMachine.State.CoopDowned;

            // The same dead-looking animation, but knocked out and in CoopDowned; after the same
            // 0.5 seconds nothing may be reset or logged.
            EngineLoop.RunFor(0.5f);

            Assert.Equal(StateMachine.State.CoopDowned, p2.state.CURRENT_STATE);
            Assert.DoesNotContain("Cleared stale death animation", Log);
        }

        [Fact]
        public void M32_StuckScriptedMovementReleasedAfterTenSeconds()
        {
            StartHub(2);
            PlayerFarming p2 = Player(1);
            p2.GoToAndStopping = true;
            p2.state.CURRENT_STATE = StateMachine.State.CustomAnimation;

            // At 8 seconds P2 is still held in the custom animation; 3 more, 11 in all, passes the
            // 10-second limit and P2 is freed.
            EngineLoop.RunFor(8f);
            Assert.Equal(StateMachine.State.CustomAnimation, p2.state.CURRENT_STATE);

            EngineLoop.RunFor(3f);
            Assert.Equal(StateMachine.State.Idle, p2.state.CURRENT_STATE);
            Assert.False(p2.GoToAndStopping);
            Assert.Contains("Released stale scripted movement for P2 after 10 seconds", Log);
        }

        [Fact]
        public void M32_KeyboardAndMouseKeptOnP1()
        {
            StartHub(3);
            Rewired.Player lamb = ReInput.players.GetPlayer(0);
            Rewired.Player third = ReInput.players.GetPlayer(2);
            // The true argument asks Rewired to take each device from other players, so P1 loses
            // them here; after 0.6 seconds they must be back on P1 and gone from P3.
            third.controllers.AddController(ReInput.controllers.Keyboard, true);
            third.controllers.AddController(ReInput.controllers.Mouse, true);

            EngineLoop.RunFor(0.6f);

            Assert.False(third.controllers.hasKeyboard);
            Assert.False(third.controllers.hasMouse);
            Assert.True(lamb.controllers.hasKeyboard);
            Assert.True(lamb.controllers.hasMouse);
        }

        [Fact]
        public void M32_ExtraPlayerKeptInCamera()
        {
            StartHub(3);
            Frames();
            // The game focuses a single target, so the group camera leaves its targets alone.
            CameraFollowTarget camera = CameraFollowTarget.Instance;
            camera.TargetCamera = new GameObject("Focus");
            // P3's bone is removed while TargetCamera is set, and must be back after one frame
            // even though the other targets are left as they are.
            camera.targets.RemoveAll(t => t.gameObject == Player(2).CameraBone);

            Frames();

            Assert.NotNull(CameraTarget(Player(2)));
        }

        [Fact]
        public void M32_ExtraHealthHudRefreshed()
        {
            StartHub(3);
            Frames();
            PlayerFarming p3 = Player(2);
            // At two HP per heart, 3 HP gives one full heart, one half and one empty; hearts are
            // read after 0.6 seconds, inactive ones included.
            p3.health.HP = 3f;

            EngineLoop.RunFor(0.6f);

            HUD_Heart[] hearts = p3.hudHearts.GetComponentsInChildren<HUD_Heart>(true);
            Assert.Equal(new[] { HUD_Heart.HeartState.Full, HUD_Heart.HeartState.Half, HUD_Heart.HeartState.Empty },
                hearts.Select(h => h.State));
        }
    }
}
