// The host's part for Verity, as the game and BepInEx would do it: loads the plug-in, builds the ship
// level, runs the game's Start methods, starts the lobby as host and runs about 30 frames a second.
// Standard input: a plain line is what the microphone heard (both speech engines get it),
// "/button NAME" presses that LethalConfig button, "/outside" and "/inside" walk the player out of
// and back into the ship, "/quit" ends.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using BepInEx;
using GameNetcodeStuff;
using LethalConfig;
using LethalConfig.ConfigItems;
using Unity.Netcode;
using UnityEngine;
using Verity;
using Verity.Entity;

const float FrameSeconds = 1f / 30f;

// BepInEx loads the plug-in when the game starts, before any level.
new GameObject("BepInEx_Manager").AddComponent<VerityPlugin>();
Console.WriteLine("Config file: " + System.IO.Path.Combine(Paths.ConfigPath, "yourname.lethalcompany.verity.cfg"));

ShipLevel.Load("Player");
EngineLoop.RunFrame(FrameSeconds);
NetworkManager.Singleton.StartHost();

Texture? happyFace = null, shownFace = null;
ConcurrentQueue<string?> lines = new ConcurrentQueue<string?>();
new Thread(() => { string? line; do { line = Console.ReadLine(); lines.Enqueue(line); } while (line != null); }) { IsBackground = true }.Start();

while (true)
{
    while (lines.TryDequeue(out string? line))
    {
        if (line == null || line.Trim() == "/quit")
            return;
        Command(line.Trim());
    }
    EngineLoop.RunFrame(FrameSeconds);
    // What a player would see on her body: the face set when she spawned is the happy one.
    Texture? face = VerityEntity.Instance != null ? VerityEntity.Instance.GetComponent<MeshRenderer>().material.mainTexture : null;
    happyFace ??= face;
    if (face != shownFace && face != null)
        Console.WriteLine("[Screen] Verity shows her " + (face == happyFace ? "happy" : "mad") + " face.");
    shownFace = face;
    Thread.Sleep((int)(FrameSeconds * 1000));
}

static void Command(string line)
{
    PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
    if (line.StartsWith("/button "))
    {
        if (!LethalConfigManager.PressButton(line.Substring(8)))
            Console.WriteLine("No such button. Buttons: " + string.Join(" | ", LethalConfigManager.Items.OfType<GenericButtonConfigItem>().Select(b => b.Name)));
    }
    else if (line == "/outside" || line == "/inside")
    {
        bool inside = line == "/inside";
        player.isInHangarShipRoom = inside;
        player.isInsideFactory = !inside;
        player.transform.position = inside ? ShipLevel.InsideShip : new Vector3(0f, 0f, 80f);
        Console.WriteLine(inside ? "You walk back into the ship." : "You walk out of the ship.");
    }
    else if (line.Length > 0)
    {
        SpeechRecognitionAPI.Engine.Recognize(line);
        PySpeech.Engine.Recognize(line);
    }
}
