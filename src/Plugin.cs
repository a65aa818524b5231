using BepInEx;
using BepInEx.Logging;

namespace Lazarus;

/// <summary>
/// The BepInEx entry point: sets the shared logger and loads the mod's content and settings.
/// </summary>
[BepInPlugin("Lazarus", "Lazarus", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    public static new ManualLogSource Logger { get; private set; }

    private void Awake()
    {
        Logger = base.Logger;
        new ModContentHandler();
        Logger.LogInfo("Lazarus is loaded.");
    }
}
