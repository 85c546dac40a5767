// Stand-in for the host game's own classes that the plug-in uses (a plain stand-in, not the game):
// the round, the network manager, the ship door, items, hazards and the HUD. Each keeps what it
// was given, so a run can be read.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown, Bludgeoning, Mauling, Gunshots, Electrocution, Burning }

public enum ScreenShakeType { Big, Small }

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class SelectableLevel
{
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;

    // Patched by the plug-in's StartUpPatch.
    void Start() { }
}

public class HangarShipDoor : NetworkBehaviour
{
    public bool doorsOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDoorOpen() => doorsOpen = true;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public int randomMapSeed;
    public bool allPlayersDead;
    public int connectedPlayersAmount;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];

    void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public SelectableLevel currentLevel = new SelectableLevel();
    public float totalScrapValueInLevel;

    void Awake() => Instance = this;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public readonly List<ScreenShakeType> shakes = new List<ScreenShakeType>();

    void Awake() => Instance = this;

    public void ShakeCamera(ScreenShakeType shakeType) => shakes.Add(shakeType);
}

public class StormyWeather : MonoBehaviour
{
    public readonly List<NetworkObject> staticElectricityWarnings = new List<NetworkObject>();

    public void SetStaticElectricityWarning(NetworkObject warningObject, float particleTime) => staticElectricityWarnings.Add(warningObject);
}

public class GrabbableObject : NetworkBehaviour
{
    public bool hasBeenHeld;
    public int scrapValue;

    public virtual void Start() { }
    public virtual void Update() { }

    /// <summary>
    /// Only the field is set; the game also writes the value into the item's scan node text.
    /// </summary>
    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
}

public class Hazard : NetworkBehaviour, IHittable
{
    public readonly List<int> hits = new List<int>();

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        hits.Add(force);
        return true;
    }
}

/// <summary>
/// Turret and Landmine share this Hazard base only in this stub; in the game each is its own
/// NetworkBehaviour implementing IHittable.
/// </summary>
public class Turret : Hazard { }
public class Landmine : Hazard { }
