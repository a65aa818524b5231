using System;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Plays the example's commands on a fresh scene, as the example does.</summary>
static class Scene
{
    public static Host Play(params string[] commands)
    {
        var host = new Host();
        foreach (var command in commands) host.Run(command);
        return host;
    }

    /// <summary>Runs frames until the condition holds; false if it does not within the time.</summary>
    public static bool RunUntil(Func<bool> condition, float seconds)
    {
        for (int i = 0; i < seconds / PlayerLoop.Step; i++)
        {
            if (condition()) return true;
            PlayerLoop.Frame();
        }
        return condition();
    }

    /// <summary>Hits the enemy down and waits out each fake death, one phase up per time.</summary>
    public static void Rise(Host host, int times)
    {
        for (int i = 0; i < times; i++)
        {
            host.Run($"hit 0 {Math.Max(1, host.Enemy.enemyHP)}");
            host.Run("wait 14.2");
        }
    }
}
