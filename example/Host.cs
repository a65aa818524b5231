// The host's part, as the game and BepInEx would play it: loads the plug-in, builds the scene from
// blank placeholder art, and runs one command a line.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Lazarus;
using UnityEngine;

public class Host
{
    public LazarusAI Enemy { get; private set; }
    public PlayerControllerB[] Players => StartOfRound.Instance.allPlayerScripts;

    /// <summary>A fresh scene: the plug-in loaded as BepInEx does, the round, and local player 0.</summary>
    public Host(int mapSeed = 0)
    {
        PlayerLoop.Reset();
        new GameObject("BepInEx").AddComponent<Plugin>();
        var round = new GameObject("Round");
        round.AddComponent<StartOfRound>().randomMapSeed = mapSeed;
        round.AddComponent<GameNetworkManager>();
        Run("player 0 0 0 0");
        GameNetworkManager.Instance.localPlayerController = Players[0];
    }

    /// <summary>Runs one command; an unknown command or a bad number is reported and skipped.</summary>
    public void Run(string line)
    {
        var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        float[] n;
        try { n = words.Skip(1).Where(w => w != "locked").Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray(); }
        catch (FormatException) { Console.WriteLine($"bad number in: {line}"); return; }
        float At(int i) => i < n.Length ? n[i] : throw new FormatException();
        Vector3 Point(int i) => new(At(i), At(i + 1), At(i + 2));
        try
        {
            switch (words[0])
            {
                case "player": PlacePlayer((int)At(0), Point(1)); break;
                case "spawn": Enemy = Spawn(Point(0)); break;
                case "door": PlaceDoor(Point(0), words.Contains("locked")); break;
                case "entrance": PlaceEntrance((int)At(0), Point(1)); break;
                case "hit" or "stun" or "destroy" when !Enemy: Console.WriteLine($"no enemy for: {line}"); break;
                case "hit": Enemy.HitEnemy((int)At(1), Players.ElementAtOrDefault((int)At(0)), true); break;
                case "stun": Enemy.SetEnemyStunned(true, At(0)); break;
                case "wait": PlayerLoop.Run(At(0)); break;
                case "destroy": UnityEngine.Object.Destroy(Enemy.gameObject); break;
                case "status": Console.WriteLine(Status()); break;
                default: Console.WriteLine($"unknown command: {words[0]}"); break;
            }
        }
        catch (FormatException) { Console.WriteLine($"missing number in: {line}"); }
    }

    public string Status()
    {
        var e = Enemy;
        var lines = Players.Where(p => p != null).Select(p =>
            $"player {p.playerClientId} at {p.transform.position} health {p.health} dead {p.isPlayerDead} cause {p.causeOfDeath}");
        if (!e) return string.Join("\n", lines.Prepend("no enemy"));
        return string.Join("\n", lines.Prepend($"enemy state {e.currentBehaviourStateIndex} hp {e.enemyHP} speed {e.agent.speed} at {e.transform.position} " +
            $"target {(e.targetPlayer ? e.targetPlayer.playerClientId.ToString() : "none")} owner {e.OwnerClientId} outside {e.isOutside} canDie {e.enemyType.canDie}"));
    }

    /// <summary>Places player N (inside the building when y &lt;= -80), making it if it is new.</summary>
    private void PlacePlayer(int id, Vector3 position)
    {
        var round = StartOfRound.Instance;
        if (id >= round.allPlayerScripts.Length) Array.Resize(ref round.allPlayerScripts, id + 1);
        var player = round.allPlayerScripts[id];
        if (player == null)
        {
            var go = new GameObject("Player " + id);
            go.AddComponent<BoxCollider>();
            player = go.AddComponent<PlayerControllerB>();
            player.playerClientId = player.actualClientId = (ulong)id;
            player.playerUsername = go.name;
            player.gameplayCamera = Child(go, "Camera", new Vector3(0f, 1.6f, 0f)).gameObject.AddComponent<Camera>();
            round.allPlayerScripts[id] = player;
        }
        player.transform.position = position;
        player.isInsideFactory = position.y <= -80f;
    }

    /// <summary>The enemy as its prefab holds it: placeholder art in every art field, a trigger
    /// collider that passes contacts on, child points for the eye and the grab, and the blast prefab.</summary>
    private LazarusAI Spawn(Vector3 position)
    {
        var go = new GameObject("Lazarus");
        go.transform.position = position;
        Trigger(go, new Vector3(1.5f, 2f, 1.5f));
        var ai = go.AddComponent<LazarusAI>();
        go.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        foreach (var field in typeof(LazarusAI).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            var type = field.FieldType;
            if (type == typeof(AudioClip) || type == typeof(Material)) field.SetValue(ai, Placeholder(type, field.Name));
            else if (type == typeof(AudioClip[]) || type == typeof(Material[]))
            {
                var art = Array.CreateInstance(type.GetElementType(), 3);
                for (int i = 0; i < 3; i++) art.SetValue(Placeholder(type.GetElementType(), field.Name + i), i);
                field.SetValue(ai, art);
            }
            else if (typeof(Component).IsAssignableFrom(type) && !typeof(MonoBehaviour).IsAssignableFrom(type) && type != typeof(Transform)) field.SetValue(ai, go.AddComponent(type));
        }
        ai.skinRenderer.sharedMaterial = ai.lvl1mat;
        ai.eye = Child(go, "Eye", new Vector3(0f, 1.7f, 0.2f));
        ai.grabPos = Child(go, "GrabPos", new Vector3(0f, 1.2f, 0.8f));
        ai.enemyType = new EnemyType();
        ai.zombSearch = new AISearchRoutine();
        ai.electricityPrefab = Blast();
        return ai;
    }

    private static object Placeholder(Type type, string name)
    {
        var art = (UnityEngine.Object)Activator.CreateInstance(type);
        art.name = name;
        return art;
    }

    /// <summary>The blast prefab: the electric area, its trigger and its sound.</summary>
    private static GameObject Blast()
    {
        var go = GameObject.Prefab("Electricity");
        var area = go.AddComponent<ElectricAreaDamage>();
        area.damageDetectCollider = Trigger(go, new Vector3(6f, 2f, 6f));
        area.electricAudio = go.AddComponent<AudioSource>();
        area.electricAudio.clip = new AudioClip { name = "electricity" };
        return go;
    }

    private static void PlaceDoor(Vector3 position, bool locked)
    {
        var go = new GameObject("Door");
        go.transform.position = position;
        Trigger(go, new Vector3(3f, 2f, 3f));
        go.AddComponent<DoorLock>().isLocked = locked;
        go.AddComponent<AnimatedObjectTrigger>();
    }

    /// <summary>An entrance; above y -80 it is the outside door that leads in.</summary>
    private static void PlaceEntrance(int id, Vector3 position)
    {
        var go = new GameObject("Entrance " + id);
        go.transform.position = position;
        var entrance = go.AddComponent<EntranceTeleport>();
        entrance.entranceId = id;
        entrance.isEntranceToBuilding = position.y > -80f;
        entrance.entrancePoint = Child(go, "EntrancePoint", new Vector3(0f, 0f, 1f));
        entrance.doorAudios = new[] { new AudioClip { name = "door" } };
        entrance.entrancePointAudio = go.AddComponent<AudioSource>();
    }

    /// <summary>A trigger box standing on the object's feet.</summary>
    private static BoxCollider Trigger(GameObject go, Vector3 size)
    {
        var box = go.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0f, 1f, 0f);
        box.size = size;
        return box;
    }

    private static Transform Child(GameObject parent, string name, Vector3 offset)
    {
        var child = new GameObject(name).transform;
        child.parent = parent.transform;
        child.localPosition = offset;
        return child;
    }
}
