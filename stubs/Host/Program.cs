// Stand-in for starting the game with the plug-in: loads it as BepInEx does, loads the game data,
// raises vanilla-ready, places two chests and a barrel, runs a few frames and prints the log.
using Runeskald.Content;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Player player = GameData.Load();
        GameData.LoadPlugin();
        ContentModule.MarkVanillaReady();
        GameData.Place("piece_chest_wood", new Vector3(3f, 0f, 0f));
        GameData.Place("piece_chest_wood", new Vector3(-3f, 0f, 0f));
        GameData.Place("piece_checkmystuff_barrel", new Vector3(0f, 0f, 2f));
        for (int frame = 0; frame < 3; frame++) EngineLoop.RunFrame();
        System.Console.WriteLine("Host: ran 3 frames with " + ObjectDB.instance.m_items.Count + " items; player " + player.name + ".");
    }
}
