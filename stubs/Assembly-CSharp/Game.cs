// Stand-in for the game Lethal Company, which can't be had here: only the types and members Verity
// uses, and ShipLevel.Load, which builds the ship level as the game does when a lobby opens.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public enum CauseOfDeath { Unknown = 0 }

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance = null!;
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public Collider shipInnerRoomBounds = null!;

    private void Awake() => Instance = this;

    // The game's round start-up is not rebuilt; mods patch this method.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Console.WriteLine("[Game] Round started.");
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance = null!;
    public PlayerControllerB localPlayerController = null!;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Console.WriteLine("[Game] Network manager started.");
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance = null!;

    private void Awake() => Instance = this;

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "") =>
        Console.WriteLine($"[Chat] {nameOfUserWhoTyped}: {chatMessage}");

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false) =>
        Console.WriteLine($"[Tip{(isWarning ? " (warning)" : "")}] {headerText}: {bodyText}");
}

public class Item
{
    public bool isScrap;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties = new Item();
    public int scrapValue;
    public bool isHeld;
    public bool isPocketed;
    public bool isInShipRoom;
}

public class InteractTrigger : MonoBehaviour
{
    /// <summary>The ship's light switch: flips the ship lights.</summary>
    public void Interact(Transform playerTransform)
    {
        ShipLights lights = FindObjectOfType<ShipLights>();
        if (lights != null) lights.SetShipLightsServerRpc(!lights.areLightsOn);
    }
}

public class ShipLights : NetworkBehaviour
{
    public bool areLightsOn = true;

    public void SetShipLightsServerRpc(bool setLightsOn)
    {
        areLightsOn = setLightsOn;
        foreach (Light light in GetComponentsInChildren<Light>(true))
            light.enabled = setLightsOn;
        Console.WriteLine($"[Game] Ship lights {(setLightsOn ? "on" : "off")}.");
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong actualClientId;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public bool isInsideFactory;

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            Console.WriteLine($"[Game] {playerUsername} died ({causeOfDeath}).");
        }

        /// <summary>Runs on the server: the player at this index of the round's players dies.</summary>
        public void KillPlayerServerRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, CauseOfDeath causeOfDeath, int deathAnimation) =>
            StartOfRound.Instance.allPlayerScripts[playerId].KillPlayer(bodyVelocity, spawnBody, causeOfDeath, deathAnimation);
    }
}

public static class ShipLevel
{
    /// <summary>Where the local player stands when the level is loaded: inside the ship.</summary>
    public static readonly Vector3 InsideShip = new Vector3(0f, 1f, -3f);

    /// <summary>
    /// Builds the ship level: the network and HUD managers, the hangar ship with its lights, light switch,
    /// room bounds and some scrap, and the local player inside; then announces the loaded scene.
    /// </summary>
    public static void Load(string localPlayerName)
    {
        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        new GameObject("Systems").AddComponent<HUDManager>();

        GameObject environment = new GameObject("Environment");
        GameObject ship = Child(environment, "HangarShip", new Vector3(0f, 0f, 0f));
        ShipLights lights = Child(ship, "ShipElectricLights", new Vector3(0f, 4f, 0f)).AddComponent<ShipLights>();
        for (int i = 1; i <= 3; i++)
            Child(lights.gameObject, $"Area Light ({i})", new Vector3(0f, 0f, -4f * i)).AddComponent<Light>();
        Child(ship, "ShipLightSwitch", new Vector3(-2f, 1.5f, -1f)).AddComponent<InteractTrigger>();
        BoxCollider room = Child(ship, "ShipInsideRoomBounds", new Vector3(0f, 2f, -6f)).AddComponent<BoxCollider>();
        room.size = new Vector3(10f, 5f, 14f);

        PlayerControllerB player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.gameObject.AddComponent<NetworkObject>().IsPlayerObject = true;
        player.playerUsername = localPlayerName;
        player.isInHangarShipRoom = true;
        player.transform.position = InsideShip;

        Scrap(ship, "Gold bar", 120, inShip: true);
        Scrap(ship, "Large axle", 45, inShip: true);
        Scrap(player.gameObject, "Airhorn", 60, inShip: true).isHeld = true;
        Scrap(environment, "Brass bell", 80, inShip: false).transform.position = new Vector3(0f, 0f, 60f);

        StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.allPlayerScripts = new[] { player };
        round.shipInnerRoomBounds = room;
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = player;

        SceneManager.LoadScene("SampleSceneRelay");
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    private static GrabbableObject Scrap(GameObject parent, string name, int value, bool inShip)
    {
        GrabbableObject item = Child(parent, name, new Vector3(1f, 0.5f, -5f)).AddComponent<GrabbableObject>();
        item.itemProperties = new Item { isScrap = true };
        item.scrapValue = value;
        item.isInShipRoom = inShip;
        return item;
    }
}
