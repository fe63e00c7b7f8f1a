// The host's part, and no more: load the plug-in as the BepInEx chainloader does, open the
// stand-in base, run frames, and have the player use the Base Expansion Cairn.
// Usage: dotnet run --project example -- [uses] [logs]
using System;
using System.Globalization;
using BepInEx.Bootstrap;
using EvenMoreSpace;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        int uses = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 3;
        int logs = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 1000;

        BaseScene.NewGame();
        Chainloader.LoadPlugin<EvenMoreSpacePlugin>();
        BaseScene.Load();
        Inventory.ChangeItemQuantity(InventoryItem.ITEM_TYPE.LOG, logs, 0);
        StandInEngine.Run(1f);

        for (int use = 1; use <= uses; use++)
        {
            GameObject cairn = GameObject.Find("EvenMoreSpace Base Expansion Cairn");
            if (cairn == null)
            {
                Console.WriteLine("Use " + use + ": there is no cairn to use.");
                break;
            }
            Interaction interaction = cairn.GetComponent<Interaction>();
            Console.WriteLine("Use " + use + ": the player uses \"" + interaction.label + "\" with " + Inventory.GetItemQuantity(InventoryItem.ITEM_TYPE.LOG) + " logs.");
            interaction.OnInteract(BaseScene.Player);
            StandInEngine.Run(1f);
            PolygonCollider2D room = BiomeBaseManager.Instance.Room.Pieces[0].Collider;
            Console.WriteLine("Room outline: " + room.GetPath(0).Length + " points, bounds " + room.bounds + "; logs left " + Inventory.GetItemQuantity(InventoryItem.ITEM_TYPE.LOG) + ".");
        }
        return 0;
    }
}
