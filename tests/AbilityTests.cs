/*
 * Checks the enemy's later-phase abilities (floor blast, electric area, charge, grab and stun) by
 * running text commands on a fresh scene and stepping frames with Scene.RunUntil. InPhase builds
 * each scene the same way: player 0 is placed far off, the enemy is spawned at the origin, and
 * Scene.Rise lifts it the wanted number of phases. Extra player commands run only after that. Most
 * timings are checked with a wait just short of an expected change and another just past it, so
 * each pair of waits pins an ability's duration.
 */
using Lazarus;
using UnityEngine;
using Xunit;

public class AbilityTests
{
    /// <summary>
    /// One rising takes the enemy from state 0 to state 2, and three take it to state 4, as the
    /// phase tests in ChaseAndPhaseTests show.
    /// </summary>
    private static Host InPhase(int risings, params string[] commands)
    {
        var host = Scene.Play("player 0 100 0 0", "spawn 0 0 0", "wait 0.1");
        Scene.Rise(host, risings);
        foreach (var command in commands) host.Run(command);
        return host;
    }

    private static ElectricAreaDamage[] Areas() => Object.FindObjectsOfType<ElectricAreaDamage>();

    [Fact]
    public void FloorBlastHoldsStillAndSpawnsTheElectricAreaForItsTime()
    {
        var host = InPhase(1, "player 1 2 0 0", "player 0 3 0 2");
        // With health 30, three 10-point shocks kill player 0, so the electrocution death can be
        // checked while the area still exists.
        host.Players[0].health = 30;
        Assert.True(Scene.RunUntil(() => host.Enemy.creatureAnimator.triggers.Contains("smashFloor"), 6));
        // These waits bracket the area's spawn between 0.4 s and 0.6 s after the smashFloor
        // trigger, with the enemy standing at speed 0 meanwhile.
        host.Run("wait 0.4");
        Assert.Equal(0f, host.Enemy.agent.speed);
        Assert.Empty(Areas());
        host.Run("wait 0.2");
        Assert.Single(Areas());
        // The area is still present at 2.9 s and gone by 3.1 s, so it lasts between about 2.3 s
        // and 2.7 s.
        host.Run("wait 2.3");
        Assert.Equal((true, CauseOfDeath.Electrocution), (host.Players[0].isPlayerDead, host.Players[0].causeOfDeath));
        Assert.Single(Areas());
        host.Run("wait 0.2");
        Assert.Empty(Areas());
    }

    [Fact]
    public void ElectricAreaShocksOnlyTheLocalPlayerAtMostEveryQuarterSecond()
    {
        var host = InPhase(1, "player 1 2 0 0", "player 0 3 0 2");
        // RunUntil returns on the first frame the area exists, so shock counting starts with it.
        Assert.True(Scene.RunUntil(() => Areas().Length == 1, 6));
        float lastShock = -1f;
        int health = host.Players[0].health, shocks = 0;
        Scene.RunUntil(() =>
        {
            if (host.Players[0].health < health)
            {
                // Each health drop counts as one shock. Shocks must be more than 0.25 s apart and
                // cost exactly 10 each.
                Assert.True(lastShock < 0f || Time.time - lastShock > 0.25f);
                Assert.Equal(10, health - host.Players[0].health);
                (lastShock, health, shocks) = (Time.time, host.Players[0].health, shocks + 1);
            }
            return Areas().Length == 0;
        }, 3);
        // At one shock per more than a quarter second, the area's life allows 8 or 9 shocks.
        Assert.InRange(shocks, 8, 9);
        // Player 1 stands in the area too, but only the local player 0 is shocked.
        Assert.Equal(100, host.Players[1].health);
    }

    [Fact]
    public void ChargeRampsToTheMaximumForTheDashThenRecovers()
    {
        // Player 0 is 59 units away, far enough that the charge ends without touching it.
        var host = InPhase(3, "player 0 0 0 59");
        var enemy = host.Enemy;
        Assert.True(Scene.RunUntil(() => enemy.creatureAnimator.GetBool("isGrabbing"), 6));
        host.Run("wait 0.5");
        // Speed ramps from the grab start: about 10 after 0.5 s and the maximum of 15 by 1.1 s.
        Assert.Equal(10f, enemy.agent.speed, 0.3f);
        host.Run("wait 0.6");
        Assert.Equal(15f, enemy.agent.speed);
        Assert.True(Scene.RunUntil(() => !enemy.creatureAnimator.GetBool("isGrabbing"), 1.2f));
        host.Run("wait 0.1");
        // After the dash the speed drops to 3 and holds for at least 1.4 s, then returns to 5,
        // state 4's chase speed.
        Assert.Equal(3f, enemy.agent.speed);
        host.Run("wait 1.3");
        Assert.Equal(3f, enemy.agent.speed);
        host.Run("wait 0.2");
        Assert.Equal(5f, enemy.agent.speed);
    }

    [Fact]
    public void StunCancelsACharge()
    {
        var host = InPhase(3, "player 0 0 0 59");
        Assert.True(Scene.RunUntil(() => host.Enemy.creatureAnimator.GetBool("isGrabbing"), 6));
        host.Run("stun 1");
        host.Run("wait 0.1");
        Assert.False(host.Enemy.creatureAnimator.GetBool("isGrabbing"));
        // The stun zeroes agent speed, while the animator keeps playing at speed 1.
        Assert.Equal((0f, 1f), (host.Enemy.agent.speed, host.Enemy.creatureAnimator.speed));
    }

    [Fact]
    public void ChargeThatTouchesTheLocalPlayerGrabsPinsAndStrangles()
    {
        // At 30 units the charge reaches player 0, which makes the grab happen.
        var host = InPhase(3, "player 0 0 0 30");
        var player = host.Players[0];
        Assert.True(Scene.RunUntil(() => player.inAnimationWithEnemy == host.Enemy, 8));
        host.Run("wait 0.1");
        Assert.True(player.disableLookInput);
        // The grabbed player is held at grabPos, to three decimal places.
        Assert.Equal(0f, Vector3.Distance(host.Enemy.grabPos.position, player.transform.position), 3);
        Assert.True(Scene.RunUntil(() => player.isPlayerDead, 1.5f));
        Assert.Equal(CauseOfDeath.Strangulation, player.causeOfDeath);
        // Look input is released again once the strangling kills the player.
        Assert.False(player.disableLookInput);
    }

    [Fact]
    public void AHitDuringTheGrabFreesThePlayerAndTargetsTheHitterAndAStunFreesItToo()
    {
        // Each breaker runs on its own fresh scene. The hit is sent by player 1 for 1 damage, so
        // only that case checks the target switch.
        foreach (var breaker in new[] { "hit 1 1", "stun 2" })
        {
            var host = InPhase(3, "player 1 0 0 -50", "player 0 0 0 30");
            var player = host.Players[0];
            Assert.True(Scene.RunUntil(() => player.inAnimationWithEnemy == host.Enemy, 8));
            host.Run(breaker);
            host.Run("wait 0.1");
            Assert.Null(player.inAnimationWithEnemy);
            Assert.False(player.disableLookInput);
            // The player is still alive 1.5 s after release, so the strangling did not go on.
            host.Run("wait 1.5");
            Assert.False(player.isPlayerDead);
            if (breaker.StartsWith("hit")) Assert.Same(host.Players[1], host.Enemy.targetPlayer);
        }
    }

    [Fact]
    public void StunStopsTheChaseAndMutesFootstepsUntilItEnds()
    {
        // Player 0 at x 10 keeps the state-0 enemy chasing along x before the 2 s stun.
        var host = Scene.Play("player 0 10 0 0", "spawn 0 0 0", "wait 1", "stun 2", "wait 0.1");
        var enemy = host.Enemy;
        var held = enemy.transform.position;
        Assert.Equal((0f, true), (enemy.agent.speed, enemy.footsteps.mute));
        host.Run("wait 1.5");
        // Position x has not changed 1.6 s into the stun. At 2.6 s the stun is over, speed is 3
        // again and the enemy has moved on.
        Assert.Equal(held.x, enemy.transform.position.x);
        host.Run("wait 1");
        Assert.Equal((3f, false), (enemy.agent.speed, enemy.footsteps.mute));
        Assert.True(enemy.transform.position.x > held.x);
    }

    [Fact]
    public void NoStunWhileRising()
    {
        // hit 0 3 takes all 3 HP, so one second later the enemy is down. The stun then leaves
        // footsteps unmuted and stunNormalizedTimer below zero.
        var host = Scene.Play("player 0 100 0 0", "spawn 0 0 0", "wait 0.1", "hit 0 3", "wait 1", "stun 2", "wait 0.1");
        Assert.False(host.Enemy.footsteps.mute);
        Assert.True(host.Enemy.stunNormalizedTimer < 0f);
    }
}
