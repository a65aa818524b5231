/*
 * Checks how the enemy deals with the world: crossing through paired entrances in state 4, bashing
 * doors, groan and fade effects by phase, and cleanup of the electric area on destroy. Each test
 * builds a fresh scene from commands, with entrances and doors placed before the spawn.
 */
using System.Linq;
using Lazarus;
using UnityEngine;
using Xunit;

public class WorldTests
{
    [Fact]
    public void PhaseFourComesOutAtThePairedEntranceWithTheDoorSoundNotAgainWithinThreeSeconds()
    {
        // Both entrances carry id 0, one at ground level and one at y -100, which makes them a
        // pair.
        var host = Scene.Play("player 0 100 0 0", "entrance 0 0 0 2", "entrance 0 0 -100 0", "spawn 0 0 0", "wait 0.1");
        // Two rises reach state 3 with 6 HP, so hit 0 6 downs it and it comes back as state 4.
        Scene.Rise(host, 2);
        host.Run("hit 0 6");
        var enemy = host.Enemy;
        Assert.True(Scene.RunUntil(() => !enemy.isOutside, 15));
        var inside = Object.FindObjectsOfType<EntranceTeleport>().Single(e => !e.isEntranceToBuilding);
        Assert.Equal(4, enemy.currentBehaviourStateIndex);
        // The enemy arrives at the inside entrance's z and plays that entrance's first door audio
        // exactly once.
        Assert.Equal(inside.entrancePoint.position.z, enemy.transform.position.z);
        Assert.Equal(inside.doorAudios[0], inside.entrancePointAudio.oneShots.Single());
        float arrived = Time.time;
        Assert.True(Scene.RunUntil(() => enemy.isOutside, 4));
        // It goes back out 3 s to 3.3 s after arriving, so no second crossing happens within 3 s.
        Assert.InRange(Time.time - arrived, 3f, 3.3f);
    }

    [Fact]
    public void AnUnpairedEntranceIsIgnored()
    {
        // A lone entrance with id 1 has no partner, so in state 4 the enemy stays outside.
        var host = Scene.Play("player 0 100 0 0", "entrance 1 0 0 2", "spawn 0 0 0", "wait 0.1");
        Scene.Rise(host, 3);
        host.Run("wait 2");
        Assert.Equal((4, true), (host.Enemy.currentBehaviourStateIndex, host.Enemy.isOutside));
    }

    [Fact]
    public void BashesAnUnlockedClosedDoorButNotALockedOne()
    {
        var host = Scene.Play("door 1 0 0", "player 0 10 0 0", "spawn 0 0 0", "wait 0.5");
        // The door at x 1 stands between the enemy and player 0 at x 10. Unlocked, it is bashed
        // with the enemy at speed 0. Locked, the enemy keeps speed 3.
        Assert.Equal((true, 0f), (host.Enemy.creatureAnimator.GetBool("isBashing"), host.Enemy.agent.speed));

        host = Scene.Play("door 1 0 0 locked", "player 0 10 0 0", "spawn 0 0 0", "wait 0.5");
        Assert.Equal((false, 3f), (host.Enemy.creatureAnimator.GetBool("isBashing"), host.Enemy.agent.speed));
    }

    [Fact]
    public void GroansAndFadesInPhaseOneButNoGroansInPhaseThree()
    {
        // A fixed seed makes the random groan and fade timings repeat from run to run.
        Random.InitState(1);
        var host = Scene.Play("player 0 100 0 0", "spawn 0 0 0");
        var enemy = host.Enemy;
        Assert.True(Scene.RunUntil(() => enemy.skinRenderer.material.GetFloat("_AlphaCutoff") > 0.1f, 55));
        Assert.True(Scene.RunUntil(() => enemy.creatureSFX.oneShots.Intersect(enemy.roamingNoises).Any(), 55));
        Scene.Rise(host, 2);
        // Clearing the one-shots makes only sounds played in state 3 count.
        enemy.creatureSFX.oneShots.Clear();
        host.Run("wait 55");
        Assert.Equal(3, enemy.currentBehaviourStateIndex);
        Assert.Empty(enemy.creatureSFX.oneShots.Intersect(enemy.roamingNoises));
    }

    [Fact]
    public void DestroyingTheEnemyRemovesALiveElectricArea()
    {
        var host = Scene.Play("player 0 100 0 0", "spawn 0 0 0", "wait 0.1");
        Scene.Rise(host, 1);
        // Player 1 placed nearby after one rise brings on the floor blast, whose area is checked
        // gone right after the destroy command.
        host.Run("player 1 2 0 0");
        Assert.True(Scene.RunUntil(() => Object.FindObjectsOfType<ElectricAreaDamage>().Length == 1, 6));
        host.Run("destroy");
        Assert.Empty(Object.FindObjectsOfType<ElectricAreaDamage>());
    }
}
