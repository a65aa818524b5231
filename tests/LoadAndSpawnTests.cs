/*
 * Checks that the enemy takes its phase-one HP and speed from Lazarus.cfg beside the test
 * assembly, and that spawning sets state, overalls material, breathing audio and the outside flag.
 */
using System;
using System.IO;
using Dusk;
using Lazarus;
using Xunit;

public class LoadAndSpawnTests
{
    [Fact]
    public void PluginLoadsSettingsAndEnemyTakesItsNumbersFromThem()
    {
        var settings = Path.Combine(AppContext.BaseDirectory, "Lazarus.cfg");
        var original = File.ReadAllText(settings);
        try
        {
            var host = Scene.Play("player 0 100 0 0", "spawn 0 0 0", "wait 0.1");
            Assert.NotNull(ContentHandler<ModContentHandler>.Instance);
            Assert.Equal((3, 3f), (host.Enemy.enemyHP, host.Enemy.agent.speed));

            // Replace only changes text that matches "Level 1 HP = 3" and "Level 1 speed = 3"
            // exactly. If the file differs, nothing changes and the next check fails.
            File.WriteAllText(settings, original.Replace("Level 1 HP = 3", "Level 1 HP = 7").Replace("Level 1 speed = 3", "Level 1 speed = 2.5"));
            host = Scene.Play("player 0 100 0 0", "spawn 0 0 0", "wait 0.1");
            Assert.Equal((7, 2.5f), (host.Enemy.enemyHP, host.Enemy.agent.speed));
        }
        finally
        {
            // The original text is written back even when an assertion fails, so later tests see
            // the original settings.
            File.WriteAllText(settings, original);
        }
    }

    [Fact]
    public void SpawnTakesPhaseOneNumbersOverallsFromTheSeedAndTheSideOfTheWalls()
    {
        var host = new Host(mapSeed: 42);
        host.Run("spawn 0 0 0");
        host.Run("wait 0.1");
        var enemy = host.Enemy;
        Assert.Equal((0, 3, 3f, 1f), (enemy.currentBehaviourStateIndex, enemy.enemyHP, enemy.agent.speed, enemy.openDoorSpeedMultiplier));
        // The overalls index comes from Random(42 + thisEnemyIndex).Next(0, 3), so it is one of
        // the first three materials, fixed by seed and enemy index.
        Assert.Same(enemy.overallsArray[new Random(42 + enemy.thisEnemyIndex).Next(0, 3)], enemy.overallsRenderer.sharedMaterial);
        Assert.True(enemy.isOutside);
        Assert.True(enemy.breathingAudio.isPlaying);
        Assert.Same(enemy.zombiebreathing, enemy.breathingAudio.clip);
        Assert.True(enemy.zombieRot.isPlaying);

        // Spawning at y -80 puts the enemy inside the walls.
        host.Run("spawn 0 -80 0");
        host.Run("wait 0.1");
        Assert.False(host.Enemy.isOutside);
    }
}
