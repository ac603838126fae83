/*
 * BepInEx entry point. Awake stores the static instance and logger, loads the configuration, then
 * applies the Harmony patch sets one after another. Finally it creates a hidden GameObject that
 * survives scene loads and carries the controller and UI components.
 */
using BepInEx;
using HarmonyLib;

namespace LethalDirector
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public partial class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "Lordevia.LethalDirector_1v1";
        public const string PluginName = "Lethaldirector(1v1)";
        public const string PluginVersion = "1.0.0";

        private Harmony _harmony;

        public static Plugin Instance { get; private set; }
        public static BepInEx.Logging.ManualLogSource Log { get; private set; }

        void Awake()
        {
            Instance = this;
            Log = Logger;

            ConfigManager.Init(Config);

            // The plugin GUID is also the Harmony id. If the main patch set fails, the error is
            // only logged and the remaining patch sets are still applied.
            _harmony = new Harmony(PluginGuid);
            // Patches principaux (classe Patches)
            try { _harmony.CreateClassProcessor(typeof(Patches)).Patch(); }
            catch (System.Exception e) { Log.LogError("Erreur pendant l'application des patches principaux : " + e); }

            // Patches de ciblage des ennemis
            EnemyTargetingPatches.Apply(_harmony);
            // Patches des matchs
            MatchPatches.Apply(_harmony);
            // Patches du shop / des upgrades
            UpgradeManager.ApplyPatches(_harmony);

            // Objet persistant portant les composants du mod
            var hostObj = new UnityEngine.GameObject("LethalDirector_Host");
            // DontDestroyOnLoad keeps the object across scene changes. HideAndDontSave hides it
            // from the hierarchy and keeps it out of saved scenes.
            UnityEngine.Object.DontDestroyOnLoad(hostObj);
            hostObj.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            // These components are also ensured again by the StartOfRound.Start hook.
            hostObj.AddComponent<DirectorController>();
            hostObj.AddComponent<DirectorUI>();

            Log.LogInfo(PluginName + " v" + PluginVersion + " par Lordevia chargé !");
        }
    }
}
