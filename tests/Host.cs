/*
 * Shared base for the plug-in tests. It resets every static registry of the stubbed game, gives
 * each test its own config folder, captures console output as the log, and builds a small Warrior
 * skill tree. Load then opens PoV's window and adds the Plugin component, and the helpers read the
 * catalogue panel's private fields through Harmony's Traverse to press buttons and collect rows.
 * Tests share this static state, so they must not run in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree;
using PassiveTree.UI;
using PoVTreePlanner;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PoVTreePlanner.Tests
{
    /// <summary>Each test starts from empty hosts, builds a small tree and loads the plug-in as BepInEx does.</summary>
    public abstract class Host : IDisposable
    {
        /// <summary>
        /// Player.Message in the Valheim stub writes "[type] msg" to the console, so Log holds the
        /// centre messages that the tests assert.
        /// </summary>
        protected readonly StringWriter Output = new StringWriter();
        private readonly TextWriter console = Console.Out;
        protected TreeWindow Window;
        protected Progress Me;
        protected BaseUnityPlugin Loaded;

        protected Host()
        {
            Reset();
            // Each test gets a fresh, uniquely named config folder, so settings saved by one test
            // never reach another.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "PoVTreeHelperTests", Guid.NewGuid().ToString("N"));
            Console.SetOut(Output);
        }

        public void Dispose()
        {
            Reset();
            Console.SetOut(console);
        }

        /// <summary>
        /// Runs both before and after each test, because trees, paths, progress, texts and the
        /// language are all static.
        /// </summary>
        private static void Reset()
        {
            Frames.Reset();
            Localization.instance.SetLanguage("English");
            Tree.Nodes.Clear();
            Tree.FreeGates = false;
            TreePaths.All.Clear();
            TreePaths.Chosen = null;
            TreeAreas.Hidden.Clear();
            TreeAreas.FreeNodes.Clear();
            Progress.Current = null;
            Progress.FreeAllocation = false;
            CraftTree.Clear();
            CraftMasterySwitches.Switched.Clear();
            TreeWords.Texts.Clear();
            L.Texts.Clear();
            L.Language = "English";
        }

        protected static Node Add(string id, NodeSize size, string title, Stat stat, float value, params string[] links)
        {
            // The position comes from the id and title lengths, for example a1 Toughness at (2,
            // 9); the bold category shows as "Warrior" in location lines.
            var node = Tree.Add(new Node { Id = id, Size = size, Title = title, DisplayCategory = "<b>Warrior</b>", Pos = new Vector2(id.Length, title.Length) });
            if (stat != Stat.None) node.Mods.Add(new Mod { Stat = stat, Value = value });
            foreach (string link in links) Tree.Link(id, link);
            return node;
        }

        /// <summary>
        /// Each option's text is "+1 " plus its title, which is where rows such as "+1 Heavy Hands
        /// (choice)" come from.
        /// </summary>
        protected static List<NodeOption> Options(params string[] titles) =>
            titles.Select(t => new NodeOption { Title = t, Text = "+1 " + t }).ToList();

        /// <summary>root - gate (held) - a1 - a2 - iron; gate - b1 - mastery (Second Wind | Heavy Hands) - b2.</summary>
        protected void SkillTree(int points = 6)
        {
            // The Warrior path starts at gate, and gate is the one node allocated, with 6 points
            // by default.
            TreePaths.Chosen = new TreePaths.Def { Name = "Warrior", Gate = "gate" };
            TreePaths.All.Add(TreePaths.Chosen);
            Tree.Add(new Node { Id = "root", Size = NodeSize.Root, Title = "Start" });
            Add("gate", NodeSize.Small, "Warrior's gate", Stat.Stamina, 5, "root");
            Add("a1", NodeSize.Small, "Toughness", Stat.Life, 5, "gate");
            Add("a2", NodeSize.Small, "Plating", Stat.Armor, 10, "a1");
            Add("iron", NodeSize.Notable, "Iron Skin", Stat.Armor, 25, "a2");
            Add("b1", NodeSize.Small, "Toughness", Stat.Life, 5, "gate");
            Add("mastery", NodeSize.Mastery, "Vigour Mastery", Stat.None, 0, "b1").Options = Options("Second Wind", "Heavy Hands");
            Add("b2", NodeSize.Small, "Grip", Stat.Damage, 3, "mastery");
            Me = new Progress { Points = points };
            Me.Allocated.Add("gate");
            Progress.Current = Me;
        }

        /// <summary>PoV's window opened, the player present, then the plug-in loaded as BepInEx loads it.</summary>
        protected void Load(bool craft = false)
        {
            // The player and the open window exist before the plug-in is added; two frames let its
            // start-up finish.
            new GameObject("Player").AddComponent<Player>();
            Window = new GameObject("PoV").AddComponent<TreeWindow>();
            Window.Open(craft);
            Loaded = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Frames.Run(2);
        }

        protected string Log => Output.ToString();
        /// <summary>
        /// The fields are read by name through reflection, so renaming a private field of the panel
        /// or window breaks these helpers.
        /// </summary>
        protected Traverse Panel => Traverse.Create(CataloguePanel.Get(Window));
        protected T Ui<T>(string field) => Panel.Field(field).GetValue<T>();
        protected string Text(string field) => Ui<TextMeshProUGUI>(field).text;
        protected string Label(Button button) => button.GetComponentInChildren<TextMeshProUGUI>().text;
        protected string[] Pending => Traverse.Create(Window).Field("pendingAdd").GetValue<PendingSet>().ToArray();

        protected void Press(string field) => Press(Ui<Button>(field));

        protected static void Press(Button button)
        {
            // Fails rather than clicking a hidden or disabled button; 20 frames let deferred
            // rebuilds complete.
            Assert.True(button.interactable && button.gameObject.activeInHierarchy, "the button can't be pressed");
            button.onClick.Invoke();
            Frames.Run(20);
        }

        /// <summary>The panel opened from the tree window's button, its list built.</summary>
        protected void OpenCatalogue() => Press("toggle");

        /// <summary>
        /// Only active labels count, so rows off the current page are not included.
        /// </summary>
        protected string[] Rows => Ui<List<TextMeshProUGUI>>("rowLabels").Where(r => r.gameObject.activeInHierarchy).Select(r => r.text).ToArray();

        protected void SelectRow(string text)
        {
            // Matches the first row containing the text anywhere, so a shorter text can pick an
            // earlier row.
            int row = Array.FindIndex(Rows, r => r.Contains(text));
            Assert.True(row >= 0, text + " is not listed: " + string.Join(" | ", Rows));
            Press(Ui<List<Button>>("rows")[row]);
        }
    }
}
