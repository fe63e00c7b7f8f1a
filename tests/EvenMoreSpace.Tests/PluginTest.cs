using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using EvenMoreSpace;
using UnityEngine;
using Xunit;

// The plug-in's state is static and Harmony patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvenMoreSpace.Tests
{
    /// <summary>
    /// Each test starts a new game with a fresh config folder, loads the plug-in as the
    /// chainloader does and captures its log; disposing unloads the scene and the plug-in.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "ems-" + Guid.NewGuid().ToString("N"));

        protected PluginTest()
        {
            Console.SetOut(_log);
            Paths.ConfigPath = ConfigFolder;
            BaseScene.NewGame();
            GameManager.SetMajorDlcOwnedForTest(false);
            foreach (Type type in new[] { typeof(EvenMoreSpaceState), typeof(RanchPerformanceState), typeof(BuildModePerformanceState) })
                ResetStatics(type);
        }

        protected EvenMoreSpacePlugin Plugin { get; private set; }
        protected string Log { get { return _log.ToString(); } }

        /// <summary>Writes config entries ("[Section]" and "Key = value" lines) before loading.</summary>
        protected void WriteConfig(params string[] lines)
        {
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllLines(Path.Combine(ConfigFolder, EvenMoreSpacePlugin.PluginGuid + ".cfg"), lines);
        }

        /// <summary>A save that has Woolhaven with every vanilla plot bought.</summary>
        protected static void GiveWoolhavenWithAllPlots()
        {
            DataManager.Instance.MAJOR_DLC = true;
            DataManager.Instance.YngyaOffering = 2;
            DataManager.Instance.OnboardedBaseExpansion = true;
            DataManager.Instance.LandPurchased = 3;
        }

        protected static Interaction_PurchaseLand PersistentMole
        {
            get { return GameObject.Find("EvenMoreSpace Persistent Mole").GetComponent<Interaction_PurchaseLand>(); }
        }

        internal static FreeExpansionInteraction Cairn
        {
            get
            {
                GameObject cairn = GameObject.Find("EvenMoreSpace Base Expansion Cairn");
                return cairn != null ? cairn.GetComponent<FreeExpansionInteraction>() : null;
            }
        }

        /// <summary>The player uses an interaction, and the game runs on for a few seconds.</summary>
        protected static void Use(Interaction interaction, float seconds = 2f)
        {
            interaction.OnInteract(BaseScene.Player);
            StandInEngine.Run(seconds);
        }

        /// <summary>Whether a world point lies inside the room outline (path 0).</summary>
        protected static bool InRoom(float x, float y)
        {
            Vector2[] path = RoomCollider.GetPath(0);
            bool inside = false;
            for (int i = 0, j = path.Length - 1; i < path.Length; j = i++)
            {
                if ((path[i].y > y) != (path[j].y > y) && x < (path[j].x - path[i].x) * (y - path[i].y) / (path[j].y - path[i].y) + path[i].x)
                    inside = !inside;
            }
            return inside;
        }

        protected static int Count(StructureBrain.TYPES type)
        {
            return StructureManager.GetAllStructuresOfType(type, true, true).Count;
        }

        protected void LoadPlugin()
        {
            Plugin = Chainloader.LoadPlugin<EvenMoreSpacePlugin>();
        }

        /// <summary>Loads the plug-in, then the base, and lets it settle.</summary>
        protected void StartBase()
        {
            LoadPlugin();
            BaseScene.Load();
            StandInEngine.Run(1f);
        }

        protected static PolygonCollider2D RoomCollider { get { return BiomeBaseManager.Instance.Room.Pieces[0].Collider; } }

        private static void ResetStatics(Type type)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (field.IsLiteral) continue;
                if (field.IsInitOnly)
                {
                    if (field.GetValue(null) is IList list) list.Clear();
                    else if (field.GetValue(null) is IDictionary dictionary) dictionary.Clear();
                    continue;
                }
                field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
            FieldInfo stepsOverride = type.GetField("_stepsOverride", BindingFlags.Static | BindingFlags.NonPublic);
            if (stepsOverride != null) stepsOverride.SetValue(null, -1);
        }

        public void Dispose()
        {
            StandInEngine.UnloadAll();
            Console.SetOut(_console);
            if (Directory.Exists(ConfigFolder)) Directory.Delete(ConfigFolder, true);
        }
    }
}
