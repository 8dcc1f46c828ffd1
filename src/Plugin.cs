/*
 * Entry point that the mod loader finds by its BepInPlugin attribute: Awake keeps the instance and
 * installs the search-editing patches and the catalog menu under one Harmony id, and OnDestroy
 * undoes both.
 */
using BepInEx;
using HarmonyLib;

namespace RoundsCardsOverview.Plugin;

[BepInPlugin(Guid, "Rounds Cards Overview", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    private const string Guid = "roundscardsoverview.plugin";
    private Harmony _harmony;
    private CardCatalogMenu _menu;

    internal static Plugin Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
        _harmony = new Harmony(Guid);
        CardCatalogSearchEditing.Install(_harmony);
        _menu = new CardCatalogMenu();
        _menu.Install(_harmony);
    }

    /// <summary>
    /// Removes the entry and the page, and only this plugin's patches.
    /// </summary>
    private void OnDestroy()
    {
        _menu?.Dispose();
        _harmony?.UnpatchAll(_harmony.Id);
        // Cleared only while it still points at this instance.
        if (Instance == this)
            Instance = null;
    }

    internal void WriteTrace(string name, string detail) => Logger.LogInfo($"{name}: {detail}");
}
