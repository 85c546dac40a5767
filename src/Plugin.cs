/*
 * Starts the plugin and wires up its network objects. When the plugin loads, Awake sets the
 * logger, binds every config entry, applies all Harmony patches in this assembly, runs the netcode
 * RPC initializers, and loads three prefabs into static fields. Later, the
 * GameNetworkManager.Start postfix registers those prefabs with the NetworkManager. This only
 * works if Awake has already filled the fields. The hangar door postfix asks the interior network
 * controller to fill the scrap chests, but only when that controller's singleton exists. The
 * config entries are static properties that other classes read after binding.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Tartarus;
using System.IO;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using Unity.Collections;
using LethalLevelLoader;

namespace Tartarus
{
    /// <summary>
    /// Hard dependencies make BepInEx load these plugins before this one and refuse to load this
    /// plugin if any of them is missing.
    /// </summary>
    [BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(Id, ModGUID, "1.3.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// A static counter, so its value lasts for the whole game process rather than per level;
        /// nothing in this class changes it from 0.
        /// </summary>
        internal static int moonEntryPlayCount = 0;

        /// <summary>
        /// A static counter like the one above, also starting at 0 and never changed in this class.
        /// </summary>
        internal static int velvetRoomEntryPlayCount = 0;

        // Boring Code Stuff Look away
        public const string ModGUID = "Tartarus";

        /// <summary>
        /// Filled from the asset bundle in Awake and registered as a network prefab in
        /// StartUpPatch; it stays null until Awake runs.
        /// </summary>
        internal static GameObject physicsRegion1;

        internal static GameObject physicsRegion2;

        private static GameObject tartarusTeleporter;

        /// <summary>
        /// The Harmony id is the ModGUID string, not Id. The instance is created when the class
        /// initializes, before Awake calls PatchAll on it.
        /// </summary>
        internal static readonly Harmony Harmony = new Harmony(ModGUID);
        /// <summary>
        /// Null until Awake assigns it. Anything that logs through this property before Awake would
        /// throw.
        /// </summary>
        internal static ManualLogSource Log { get; private set; } = null;
        // Boring Code Stuff Look away

        public const string Id = "com.github.Bratavio.Tartarus";

        // Config Variables Holy fucking tits I hate this
        internal static ConfigEntry<bool> TartarusMoonEntryAnimation { get; private set; }
        /// <summary>
        /// Default 1 from BindConfigs. Like every entry below, this property is null until
        /// BindConfigs runs.
        /// </summary>
        internal static ConfigEntry<int> TartarusMoonEntryAnimationPlayCount { get; private set; }
        internal static ConfigEntry<bool> VelvetRoomEntryAnimation { get; private set; }
        internal static ConfigEntry<float> VelvetRoomScrapValueMultiplier { get; private set; }
        internal static ConfigEntry<float> VelvetRoomLightBrightness { get; private set; }
        internal static ConfigEntry<int> TarotSpawnChance { get; private set; }
        internal static ConfigEntry<int> WorldTarotSpawnChance { get; private set; }
        internal static ConfigEntry<int> ReaperGunDamage { get; private set; }
        internal static ConfigEntry<int> ReaperBashDamage { get; private set; }
        internal static ConfigEntry<float> ReaperShockedDamageMultiplier { get; private set; }
        internal static ConfigEntry<int> ReaperElectricitySkillDamage { get; private set; }
        internal static ConfigEntry<int> ReaperIceSkillDamage { get; private set; }
        internal static ConfigEntry<int> ReaperFireSkillDamage { get; private set; }
        internal static ConfigEntry<int> ReaperFireDotSkillDamage { get; private set; }
        internal static ConfigEntry<int> ReaperWindSkillDamage { get; private set; }
        internal static ConfigEntry<int> ReaperMaxBullets { get; private set; }
        internal static ConfigEntry<int> ReaperWanderSpeed { get; private set; }
        internal static ConfigEntry<int> ReaperStalkingSpeed { get; private set; }
        internal static ConfigEntry<int> ReaperRewardValue { get; private set; }
        internal static ConfigEntry<int> ShadowSlashDamage { get; private set; }
        internal static ConfigEntry<int> ShadowWanderSpeed { get; private set; }
        internal static ConfigEntry<int> ShadowChaseSpeed { get; private set; }
        internal static ConfigEntry<int> WealthHandWanderSpeed { get; private set; }
        internal static ConfigEntry<int> WealthHandFleeSpeed { get; private set; }
        internal static ConfigEntry<int> WealthHandRewardRarity { get; private set; }
        internal static ConfigEntry<float> MusicMaxVolume { get; private set; }
        internal static ConfigEntry<bool> MusicEnabled { get; private set; }
        internal static ConfigEntry<bool> EnemyEntranceTeleport { get; private set; }
        internal static ConfigEntry<int> EnemyEntranceTeleportUseChance { get; private set; }
        // Config Variables I wish I wasn't medically insane to make these

        [HarmonyPatch(typeof(HangarShipDoor))]
        internal class HangarShipDoorPatch : NetworkBehaviour
        {
            /// <summary>
            /// As a postfix, this runs after every call to SetDoorOpen, whatever argument was
            /// passed.
            /// </summary>
            [HarmonyPatch(typeof(HangarShipDoor), "SetDoorOpen")]
            [HarmonyPostfix]

            // Sets the scrap in the scrap chests after the ship has landed
            public static void OpenDoorPatch(HangarShipDoor __instance)
            {
                // Instance is null whenever no interior controller has been spawned. In that case
                // the door behaves as in the base game and no RPC is sent.
                if (TartarusInteriorNetworkController.Instance != null)
                {
                    TartarusInteriorNetworkController.Instance.SetScrapToChestsServerRpc();
                }
            }
        }

        /// <summary>
        /// A bare HarmonyPatch on the class lets PatchAll find the method-level attribute below.
        /// </summary>
        [HarmonyPatch]
        public class StartUpPatch
        {
            /// <summary>
            /// Network prefabs must be registered on every peer before objects from them can be
            /// spawned and resolved. Hooking Start does this once, as the network manager starts
            /// up.
            /// </summary>
            [HarmonyPatch(typeof(GameNetworkManager), "Start")]
            [HarmonyPostfix]

            // Adds Tartarus additional network prefabs to the network prefab list
            public static void InitializeAssets()
            {
                // Each of these three lines fetches the NetworkManager component again. If Awake
                // failed to load an asset, a null prefab is passed here.
                GameNetworkManager.Instance.GetComponent<NetworkManager>().AddNetworkPrefab(physicsRegion1);
                GameNetworkManager.Instance.GetComponent<NetworkManager>().AddNetworkPrefab(physicsRegion2);
                GameNetworkManager.Instance.GetComponent<NetworkManager>().AddNetworkPrefab(tartarusTeleporter);
            }
        }

        /// <summary>
        /// The order matters here. Log must be set first because NetcodePatch's catch block writes
        /// to it. Configs are bound before patching so patched code never sees unbound entries.
        /// </summary>
        private void Awake()
        {
            // Assigns the BepInEx Logger to an easy to access variable
            Log = Logger;

            // This is logged at Debug level, so it shows only if the BepInEx log settings include
            // debug messages.
            Log.LogDebug("Thank you for trying out Tartarus! I sincerely hope you enjoy the mod :) -Bratavio");

            // Binding creates the config file entries with their defaults if they are absent.
            // Otherwise it reads the saved values.
            BindConfigs();

            // Applies all Harmony patches
            Harmony.PatchAll();

            // Runs the Netcode Patch necessary for running the Netcode Functions
            NetcodePatch();

            // Loads the asset bundle
            AssetBundle tartarusAssets = AssetBundle.LoadFromFile(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "Assets/tartarus-additionalnetworkobjects"));

            // Loads the network assets and applies them to the Network Asset variables
            physicsRegion1 = tartarusAssets.LoadAsset<GameObject>("PhysicsRegion1");
            physicsRegion2 = tartarusAssets.LoadAsset<GameObject>("PhysicsRegion2");
            // LoadAsset returns null if a name doesn't match an asset in the bundle exactly.
            // Unload(false) afterwards keeps these loaded GameObjects alive.
            tartarusTeleporter = tartarusAssets.LoadAsset<GameObject>("TartarusTeleporter");

            // Unloads the asset bundle so it can be garbage collected
            tartarusAssets.Unload(false);
        }

        // Holy shit this is so many gross long ass lines
        private void BindConfigs()
        {
            // Animations Configs
            TartarusMoonEntryAnimation = Config.Bind<bool>("Animations", "Enable Tartarus Moon Entry Animation", true, "Toggles whether or not the animation for landing on Tartarus plays.");
            // An int count with no accepted range, unlike the percentage entries below.
            TartarusMoonEntryAnimationPlayCount = Config.Bind<int>("Animations", "Times Tartarus Moon Entry Animation plays per session", 1, "Configure how many times animation for landing on Tartarus can play consecutively per session. (Only works if animation is Enabled)");
            VelvetRoomEntryAnimation = Config.Bind<bool>("Animations", "Enable velvet room Entry Animation", true, "Toggles whether or not the animation for entering the Velvet Room plays.");

            // Velvet Room Configs
            VelvetRoomScrapValueMultiplier = Config.Bind<float>("Velvet Room", "Velvet room scrap value multiplier", 1.0f, "Configure how much to multiply the value of scrap traded in the Velvet Room (1.0 is default, 0.5 would be half value, and 2.0 would be double)");
            // The default brightness is 45.0, and no range limits this value.
            VelvetRoomLightBrightness = Config.Bind<float>("Velvet Room", "Velvet room light brightness", 45.0f, "Controls how bright the massive light in the Velvet Room is");

            // Tarot Configs
            TarotSpawnChance = Config.Bind<int>("Tarot Cards", "Tarot card spawn chance", 30, new ConfigDescription("Configure the spawn chance in % of a Tarot Card from breaking a Breakable Object. (0% - 100%", new AcceptableValueRange<int>(0, 100)));
            // This entry is clamped to 0–100 like the one above, with a default of 1.
            WorldTarotSpawnChance = Config.Bind<int>("Tarot Cards", "World tarot card spawn chance", 1, new ConfigDescription("Configure the spawn chance in % of a Tarot Card from the 6th block being the World tarot. (0% - 100%", new AcceptableValueRange<int>(0, 100)));

            // Reaper Configs
            ReaperGunDamage = Config.Bind<int>("The Reaper Options", "The Reaper gun damage", 3, "Configure the amount of damage dealt by each shot from The Reaper");
            ReaperBashDamage = Config.Bind<int>("The Reaper Options", "The Reapers bash damage", 25, "Configure the amount of damage dealt by the bash attack from The Reaper");
            // This is a float multiplier, while the damage entries around it are whole numbers.
            // With the default of 1.5, a value doubles at 2.0 and stays the same at 1.0.
            ReaperShockedDamageMultiplier = Config.Bind<float>("The Reaper Options", "The Reapers shocked damage multiplier", 1.5f, "Configure the damage multiplier of attacks hit on shocked players from The Reaper");
            ReaperElectricitySkillDamage = Config.Bind<int>("The Reaper Options", "The Reapers electricity skill damage", 10, "Configure the amount of damage dealt by the electricity skill attack from The Reaper");
            ReaperIceSkillDamage = Config.Bind<int>("The Reaper Options", "The Reapers ice skill damage", 8, "Configure the amount of damage dealt by the ice skill attack from The Reaper");
            ReaperFireSkillDamage = Config.Bind<int>("The Reaper Options", "The Reapers fire skill damage", 8, "Configure the amount of damage dealt by the fire skill attack from The Reaper");
            ReaperFireDotSkillDamage = Config.Bind<int>("The Reaper Options", "The Reapers fire skill damage over time", 3, "Configure the amount of damage dealt by the damage over time from the fire skill attack from The Reaper");
            ReaperWindSkillDamage = Config.Bind<int>("The Reaper Options", "The Reapers wind skill damage", 10, "Configure the amount of damage dealt by the wind skill attack from The Reaper");
            // The default is 6, and no range is enforced, so 0 or negative counts are accepted as
            // written.
            ReaperMaxBullets = Config.Bind<int>("The Reaper Options", "The reaper bullet count", 6, "Configure the amount of bullets The Reaper can have when fully reloaded (WARNING: Animation/sound effect is designed to work around having 6 bullets, experiment with caution)");
            ReaperWanderSpeed = Config.Bind<int>("The Reaper Options", "The Reaper wander speed", 3, "Configure how fast The Reaper moves while wandering.");
            ReaperStalkingSpeed = Config.Bind<int>("The Reaper Options", "The Reaper stalk speed", 5, "Configure how fast The Reaper moves while stalking players.");
            // A plain int with a default of 500 and no bounds.
            ReaperRewardValue = Config.Bind<int>("The Reaper Options", "Reaper reward value", 500, "Configure the value of the reward for killing The Reaper.");


            // Normal Shadow Configs
            ShadowSlashDamage = Config.Bind<int>("Normal Shadow Options", "Normal Shadow slash damage", 5, "Configure the amount of damage dealt by the slash attack from Normal Shadows");
            ShadowWanderSpeed = Config.Bind<int>("Normal Shadow Options", "Normal Shadow wander speed", 3, "Configure how fast Normal Shadows move when wandering.");
            // The defaults make chasing (7) faster than wandering (3).
            ShadowChaseSpeed = Config.Bind<int>("Normal Shadow Options", "Normal Shadow chase speed", 7, "Configure how fast Normal Shadows move when chasing players.");


            // Wealth Hand Configs
            WealthHandWanderSpeed = Config.Bind<int>("Wealth Hand Options", "Wealth Hand wander speed", 2, "Configure how fast Wealth Hands move when wandering.");
            WealthHandFleeSpeed = Config.Bind<int>("Wealth Hand Options", "Wealth Hand flee speed", 9, "Configure how fast Wealth Hands move when fleeing.");
            // The default is 10, with no range.
            WealthHandRewardRarity = Config.Bind<int>("Wealth Hand Options", "Wealth Hand reward rarity", 10, "Configure how expensive the tarots Wealth Hands drop are when exchanged.");


            // Music Configs
            MusicEnabled = Config.Bind<bool>("Music", "Enable music", true, "Configure whether music plays in the interior of Tartarus.");
            // A float clamped to 0–1, where 1 is full volume and the default 0.15 is about one
            // seventh of it.
            MusicMaxVolume = Config.Bind<float>("Music", "Max volume of songs", 0.15f, new ConfigDescription("Configure how loud each song will be when playing at max volume. Not recommended to set that high but if you want to lose your ears then go for it.", new AcceptableValueRange<float>(0, 1)));


            // Other Configs
            EnemyEntranceTeleport = Config.Bind<bool>("Other", "Enemies can use the initial entrance", true, "Configure whether enemies can use the initial entrance that brings you to the actual entrance hub.");
            // This setting is clamped to 0 to 100.
            EnemyEntranceTeleportUseChance = Config.Bind<int>("Other", "Chance for enemies to use the initial entrance", 20, new ConfigDescription("Configure the spawn chance in % of an enemy using the initial entrance that brings them " +
                                                                                                                                                            "to the entrance hub when close enough. (0% - 100%", new AcceptableValueRange<int>(0, 100)));
        }

        // Patches Shit Bro idk
        private void NetcodePatch()
        {
            // One try block covers the whole scan. The first exception stops every initializer not
            // yet run and is reduced to a single log line.
            try
            {
                // GetTypes throws ReflectionTypeLoadException if any type in the assembly can't be
                // loaded. That case also ends up in the catch block below.
                var  types = Assembly.GetExecutingAssembly().GetTypes();
                foreach (var type in types)
                {
                    // Only non-public methods are scanned, both static and instance. A public
                    // method with the attribute is never invoked here.
                    var methods = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                    foreach (var method in methods)
                    {
                        // Passing false for inherit means only attributes declared directly on the
                        // method count.
                        var attributes = method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false);
                        if (attributes.Length > 0)
                        {
                            // The method is invoked with a null target and no arguments, which
                            // suits static parameterless initializers. Running these registers the
                            // RPC handlers that calls such as SetScrapToChestsServerRpc rely on.
                            method.Invoke(null, null);
                        }
                    }
                }
            }
            catch
            {
                // The caught exception is not logged, so only this message shows which step
                // failed.
                Log.LogError("NetcodePatcher Failed! This Is Very Bad.");
            }
        }
        /// <summary>
        /// Name returns ModGUID, the same string that was passed as the plugin name, not the Id
        /// GUID.
        /// </summary>
        public static string Name => ModGUID;
        /// <summary>
        /// This version string is separate from the one in the BepInPlugin attribute, so the two
        /// must be kept matching by hand.
        /// </summary>
        public static string Version => "1.3.0";
    }
}
