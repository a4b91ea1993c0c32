/*
 * Adds a lobby-like venue to the run manager's level list by cloning the first level that has
 * start rooms, then restyling the clone with no enemies or modules. The host moves into or out of
 * it by briefly pointing the manager's debugLevel field at the target and calling ChangeLevel.
 * Harmony patches register the clone on awake and when a joiner receives its name, and keep it out
 * of the list while SetRunLevel runs. When a start room starts while the venue is current, the
 * active plugin builds its event there.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace StarlightCabaret
{
    [HarmonyLib.HarmonyPatch]
    static class CabaretLevel
    {
        const string AssetName = "Level - Starlight Cabaret";
        /// <summary>
        /// Gives read and write access by reference to the private debugLevel field of a
        /// RunManager, so Switch can assign it.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<RunManager, Level> Override =
            HarmonyLib.AccessTools.FieldRefAccess<RunManager, Level>("debugLevel");
        static Level venue;

        public static bool Selected =>
            venue && RunManager.instance && RunManager.instance.levelCurrent == venue;
        public static bool Host => SemiFunc.IsMasterClientOrSingleplayer();

        internal static void Register(RunManager manager)
        {
            if (!manager || manager != RunManager.instance || manager.levels == null)
                return;
            // Once the clone is in the list, repeated calls return here, so it is never added
            // twice.
            if (venue && manager.levels.Contains(venue))
                return;

            // The template is the first non-null level with at least one start room; if none
            // exists, nothing is registered.
            Level vanilla = manager.levels.FirstOrDefault(l => l && l.StartRooms != null && l.StartRooms.Count > 0);
            if (!vanilla)
                return;

            venue = Object.Instantiate(vanilla);
            venue.name = AssetName;
            venue.NarrativeName = "Starlight Cabaret";
            venue.NarrativeNameLocalized = null;
            venue.HasEnemies = false;
            venue.ModuleAmount = 0;
            venue.ModulesSpecialAmount = 0;
            venue.ModulesNormal1 = new List<PrefabRef>();
            venue.status = Level.Status.Unlocked;
            venue.AmbientColor = new Color(0.080f, 0.095f, 0.140f);
            venue.AmbientColorAdaptation = new Color(0.120f, 0.140f, 0.200f);
            venue.FogColor = new Color(0.022f, 0.035f, 0.065f);
            venue.FogStartDistance = 350f;
            venue.FogEndDistance = 420f;
            venue.BloomIntensity = 0.45f;
            venue.BloomThreshold = 0.94f;
            venue.VignetteIntensity = 0.14f;
            venue.ColorFilter = Color.white;
            venue.ColorTemperature = 0f;
            venue.LensDistortionIntensity = 0f;
            manager.levels.Add(venue);
        }

        public static void Switch(bool enter)
        {
            RunManager manager = RunManager.instance;
            // Only the master client or a singleplayer game may switch levels.
            if (!Host || !manager)
                return;
            Register(manager);
            if (!venue)
                return;

            // The previous debugLevel is restored in finally, so the override lasts only for this
            // ChangeLevel call, even if it throws.
            Level saved = Override(manager);
            try
            {
                if (enter)
                    CabaretPlugin.Active?.BeginVisit();
                // Entering targets the venue; leaving targets the lobby level.
                Override(manager) = enter ? venue : manager.levelLobby;
                manager.ChangeLevel(false, false);
            }
            finally { Override(manager) = saved; }
        }

        [HarmonyLib.HarmonyPatch(typeof(RunManager), "Awake")]
        [HarmonyLib.HarmonyPostfix]
        static void AfterAwake(RunManager __instance) => Register(__instance);

        // New joiners receive only a level name; identical state before the venue is known.
        [HarmonyLib.HarmonyPatch(typeof(RunManager), "UpdateLevel")]
        [HarmonyLib.HarmonyPrefix]
        static void BeforeNetworkLevel(RunManager __instance, string _levelName)
        {
            if (_levelName == AssetName)
                Register(__instance);
        }

        [HarmonyLib.HarmonyPatch(typeof(RunManager), "SetRunLevel")]
        [HarmonyLib.HarmonyPrefix]
        static void BeforeRandom(RunManager __instance, out List<Level> __state)
        {
            __state = null;
            // With no registered venue, __state stays null and the finalizer leaves the list
            // untouched.
            if (!venue || !__instance.levels.Contains(venue))
                return;
            __state = __instance.levels;
            // Choose from an isolated shuffle list.
            __instance.levels = __state.Where(l => l != venue).ToList();
        }

        [HarmonyLib.HarmonyPatch(typeof(RunManager), "SetRunLevel")]
        [HarmonyLib.HarmonyFinalizer]
        static void RestoreList(RunManager __instance, List<Level> __state)
        {
            // A finalizer runs even when SetRunLevel throws, so the full list with the venue is
            // always put back.
            if (__state != null)
                __instance.levels = __state;
        }

        [HarmonyLib.HarmonyPatch(typeof(StartRoom), "Start")]
        [HarmonyLib.HarmonyPostfix]
        static void Populate(StartRoom __instance)
        {
            if (Selected)
                CabaretPlugin.Active?.BuildEvent(__instance);
        }
    }
}
