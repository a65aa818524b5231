/*
 * Checks targeting, ownership, melee, hits and the phase cycle of the enemy, each on a fresh scene
 * built from commands. The phase tests show the cycle. A fatal hit sends state 0 to state 1
 * (playing dead). It rises to state 2 between 13.8 s and 14.2 s later, and each further
 * down-and-rise moves one state up until state 4, which cannot die.
 */
using UnityEngine;
using Xunit;

public class ChaseAndPhaseTests
{
    [Fact]
    public void ChasesTheClosestPlayerAndHandsItOwnership()
    {
        // Player 1 at z 6 is nearer the origin than player 0 at x 8, so it becomes the target and
        // its client, 1, becomes the owner.
        var host = Scene.Play("player 0 8 0 0", "player 1 0 0 6", "spawn 0 0 0", "wait 1");
        Assert.Same(host.Players[1], host.Enemy.targetPlayer);
        Assert.Equal(1ul, host.Enemy.OwnerClientId);
        Assert.InRange(host.Enemy.transform.position.z, 2f, 6f);
    }

    [Fact]
    public void DropsATargetOutOfSightForThreeAndAHalfSecondsAndSearchesWhereItWasLastSeen()
    {
        // After being seen for 1 s the target moves far away. It is still held at 3.3 s and
        // dropped by 3.7 s.
        var host = Scene.Play("player 0 20 0 0", "spawn 0 0 0", "wait 1", "player 0 200 0 0", "wait 3.3");
        Assert.NotNull(host.Enemy.targetPlayer);
        host.Run("wait 0.4");
        Assert.Null(host.Enemy.targetPlayer);
        host.Run("wait 6");
        // With no target left, the enemy walks to where player 0 was last seen, x = 20.
        Assert.Equal(20f, host.Enemy.transform.position.x, 0.01f);
    }

    [Fact]
    public void DropsADeadOrOtherSideTargetAndDoesNotChaseAcrossTheWalls()
    {
        var host = Scene.Play("player 0 20 0 0", "spawn 0 0 0", "wait 1");
        host.Players[0].isPlayerDead = true;
        host.Run("wait 0.3");
        Assert.Null(host.Enemy.targetPlayer);

        // Player 0 moved down to y -100 is on the other side of the walls from the outside enemy.
        // It is dropped and not picked up again within 2 s.
        host = Scene.Play("player 0 20 0 0", "spawn 0 0 0", "wait 1", "player 0 20 -100 0", "wait 0.3");
        Assert.Null(host.Enemy.targetPlayer);
        host.Run("wait 2");
        Assert.Null(host.Enemy.targetPlayer);
    }

    [Fact]
    public void MeleeHitsTheLocalPlayerForThePhaseDamageAtMostEveryTwoSeconds()
    {
        // With no player command, player 0 is reached within 2.1 s. The first hit takes 20 health
        // and leaves causeOfDeath unset.
        var host = Scene.Play("spawn 0 0 0", "wait 2.1");
        Assert.Equal((80, CauseOfDeath.Unknown), (host.Players[0].health, host.Players[0].causeOfDeath));
        // No second hit lands by 3.9 s. One does by 4.2 s, and at health 10 it kills by
        // bludgeoning.
        host.Run("wait 1.8");
        Assert.Equal(80, host.Players[0].health);
        host.Players[0].health = 10;
        host.Run("wait 0.3");
        Assert.Equal(CauseOfDeath.Bludgeoning, host.Players[0].causeOfDeath);
    }

    [Fact]
    public void NoMeleeWhilePlayingDeadAndAColliderWithNoPlayerIsIgnored()
    {
        // Downed at 0.1 s, the enemy plays dead and deals no melee during the 9 s.
        var host = Scene.Play("spawn 0 0 0", "wait 0.1", "hit 0 3", "wait 9");
        Assert.Equal(100, host.Players[0].health);

        host = Scene.Play("player 0 100 0 0", "spawn 0 0 0", "wait 3");
        // A collider whose object has no player does no damage.
        host.Enemy.OnCollideWithPlayer(new GameObject("Crate").AddComponent<BoxCollider>());
        Assert.Equal(100, host.Players[0].health);
    }

    [Fact]
    public void HitsLowerHpWithFeedbackAndAreIgnoredWhilePlayingDead()
    {
        // A hit for 2 of the 3 HP leaves 1, plays the hit VFX and sets the hurt trigger.
        var host = Scene.Play("player 0 100 0 0", "spawn 0 0 0", "wait 0.1", "hit 0 2");
        Assert.Equal(1, host.Enemy.enemyHP);
        Assert.True(host.Enemy.hitVFX.isPlaying);
        Assert.Contains("hurt", host.Enemy.creatureAnimator.triggers);

        // The first 1-damage hit brings HP to 0 and the state to 1. The second is ignored, so HP
        // stays 0.
        host.Run("hit 0 1");
        host.Run("hit 0 1");
        Assert.Equal((1, 0), (host.Enemy.currentBehaviourStateIndex, host.Enemy.enemyHP));
    }

    [Fact]
    public void RisesThroughEveryPhaseWithItsNumbersAndPhaseFourCannotDie()
    {
        var host = Scene.Play("player 0 100 0 0", "spawn 0 0 0", "wait 0.1", "hit 0 3", "wait 13.8");
        Assert.Equal(1, host.Enemy.currentBehaviourStateIndex);
        host.Run("wait 0.4");
        // State 2 has 5 HP, speed 3.5 and the level 2 material.
        Assert.Equal((2, 5, 3.5f), (host.Enemy.currentBehaviourStateIndex, host.Enemy.enemyHP, host.Enemy.agent.speed));
        Assert.Equal(host.Enemy.lvl2mat.name, host.Enemy.skinRenderer.material.name);
        Scene.Rise(host, 1);
        // State 3 has 6 HP and speed 4. State 4 has speed 5 and canDie false, so another rise
        // leaves it at 4.
        Assert.Equal((3, 6, 4f), (host.Enemy.currentBehaviourStateIndex, host.Enemy.enemyHP, host.Enemy.agent.speed));
        Scene.Rise(host, 1);
        Assert.Equal((4, 5f, false), (host.Enemy.currentBehaviourStateIndex, host.Enemy.agent.speed, host.Enemy.enemyType.canDie));
        Scene.Rise(host, 1);
        Assert.Equal(4, host.Enemy.currentBehaviourStateIndex);
    }

    [Fact]
    public void PhaseOneDiesByItselfAfterItsNaturalDeathTime()
    {
        // Without damage, state 0 falls by itself between 59.9 s and 60.1 s, then rises 14 s
        // later, as after a hit.
        var host = Scene.Play("player 0 100 0 0", "spawn 0 0 0", "wait 59.9");
        Assert.Equal(0, host.Enemy.currentBehaviourStateIndex);
        host.Run("wait 0.2");
        Assert.Equal(1, host.Enemy.currentBehaviourStateIndex);
        host.Run("wait 14");
        Assert.Equal(2, host.Enemy.currentBehaviourStateIndex);
    }
}
