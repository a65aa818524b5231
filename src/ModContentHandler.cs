using System.IO;
using DawnLib;
using Dusk;

namespace Lazarus;

/// <summary>
/// Holds the mod's content; lazarusEnemyAssets answers the enemy's settings from Lazarus.cfg,
/// which ships next to the mod's dll.
/// </summary>
public class ModContentHandler : ContentHandler<ModContentHandler>
{
    public class LazarusEnemyAssets(string settingsPath) : AssetLoader(settingsPath);

    public LazarusEnemyAssets lazarusEnemyAssets =
        new(Path.Combine(Path.GetDirectoryName(typeof(ModContentHandler).Assembly.Location), "Lazarus.cfg"));
}
