// Stand-in for Path of Valheiman's passive and crafting trees (PassiveTree): nodes, links, the character's
// progress and PoV's texts, as state that a host program or a test sets. Not PoV: written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public enum NodeSize { Root = 0, Small = 1, Notable = 2, Mastery = 4, Travel = 5, Cross = 6 }

    public enum Stat { None, Life, Stamina, Armor, Damage, CraftSpeed, ExtraYield, CheaperRecipes }

    public sealed class Mod
    {
        public Stat Stat;
        public float Value;
    }

    public sealed class NodeOption
    {
        public List<Mod> Mods = new List<Mod>();
        public bool Broken;
        public Stat Flag;
        public Mod[] Lines;
        public string Title { get; set; }
        public string Text { get; set; }
        public string Told { get; set; }
        public bool Closed { get; set; }
    }

    public sealed class Node
    {
        public string Id;
        public bool Broken;
        public NodeSize Size = NodeSize.Small;
        public Vector2 Pos;
        public List<Mod> Mods = new List<Mod>();
        public string Extra;
        public List<NodeOption> Options;
        public List<string> MasteryUnlocks;
        public List<string> Links = new List<string>();
        public bool TwoStep;
        public string Title { get; set; }
        public string DisplayCategory { get; set; }
        public string Description => string.Join("\n", new[] { StatText.DescribeAll(Mods), Extra }.Where(s => !string.IsNullOrWhiteSpace(s)));
        public bool IsMastery => Size == NodeSize.Mastery || Size == NodeSize.Travel;
        public bool IsSmall => Size == NodeSize.Small;
    }

    public static class GemEffects
    {
        public sealed class AreaFx
        {
            public HashSet<string> Muted = new HashSet<string>();
            public HashSet<string> Granted = new HashSet<string>();
        }
    }

    public static class Tree
    {
        public static Dictionary<string, Node> Nodes = new Dictionary<string, Node>(StringComparer.Ordinal);
        public static bool FreeGates;
        public static IEnumerable<string> Gates => TreePaths.All.Select(TreePaths.GateOf).Where(g => g != null);
        public static bool IsGate(string id) => Gates.Contains(id);
        public static IEnumerable<string> Around(Node node) => node.Links;

        public static Node Add(Node node) => Nodes[node.Id] = node;

        public static void Link(string a, string b)
        {
            Nodes[a].Links.Add(b);
            Nodes[b].Links.Add(a);
        }

        internal static NodeOption OptionAt(IDictionary<string, Node> nodes, string id, int index) =>
            nodes.TryGetValue(id, out Node node) && node.Options != null && index >= 0 && index < node.Options.Count ? node.Options[index] : null;
    }

    public static class TreePaths
    {
        public sealed class Def
        {
            public string Name;
            public string Gate;
        }

        public static readonly List<Def> All = new List<Def>();
        public static Def Chosen { get; set; }
        public static string GateOf(Def path) => path?.Gate;
    }

    public static class TreeAreas
    {
        public static readonly HashSet<string> Hidden = new HashSet<string>();
        public static readonly HashSet<string> FreeNodes = new HashSet<string>();
        public static bool Visible(Node node, Progress progress) => !Hidden.Contains(node.Id);
        public static bool FreeAllocatable(Progress progress, Node node) => FreeNodes.Contains(node.Id);
    }

    public sealed class Progress
    {
        public static Progress Current { get; set; }
        public static bool FreeAllocation;
        public int Points;
        public CraftProgress Craft = new CraftProgress();
        public HashSet<string> Allocated = new HashSet<string>(StringComparer.Ordinal) { "root" };
        public HashSet<string> FreeByAffix = new HashSet<string>(StringComparer.Ordinal);
        public Dictionary<string, int> Choices = new Dictionary<string, int>(StringComparer.Ordinal);
        public GemEffects.AreaFx AreaFx = new GemEffects.AreaFx();
        public HashSet<string> JewelGates { get; } = new HashSet<string>(StringComparer.Ordinal);
        public int GateLimit { get; set; } = 1;
        public int GatesTaken => Allocated.Count(Tree.IsGate);

        // A node an affix grants counts as held.
        public bool IsAllocated(string id) => Allocated.Contains(id) || FreeByAffix.Contains(id);
        public int ChoiceOf(string id) => Choices.TryGetValue(id, out int index) ? index : -1;
        public static bool TwoStep(Node node) => node.TwoStep;

        /// <summary>True when the same option is already chosen on another node.</summary>
        public bool MasteryOptionSelected(string id, int index)
        {
            NodeOption option = Tree.OptionAt(Tree.Nodes, id, index);
            return option != null && Choices.Any(c => c.Key != id && Tree.OptionAt(Tree.Nodes, c.Key, c.Value) == option);
        }
    }

    public sealed class CraftProgress
    {
        public int Points;
        public HashSet<string> Taken = new HashSet<string>(StringComparer.Ordinal);
        public Dictionary<string, string> Choice = new Dictionary<string, string>(StringComparer.Ordinal);
        public HashSet<string> MasteredAway = new HashSet<string>(StringComparer.Ordinal);

        public bool MasteredAccess(string id) => MasteredAway.Contains(id);

        public int ChoiceOf(string id) =>
            Choice.TryGetValue(id, out string title) && CraftTree.SearchNodes.TryGetValue(id, out Node node) && node.Options != null
                ? node.Options.FindIndex(o => o != null && o.Title == title) : -1;

        public bool UsedElsewhere(Node node, int index, string id)
        {
            string title = node.Options[index]?.Title;
            return Choice.Any(c => c.Key != id && c.Value == title);
        }

        public int FirstFree(Node node, string id)
        {
            for (int i = 0; node.Options != null && i < node.Options.Count; i++)
                if (node.Options[i] != null && CraftMasteries.Works(node.Options[i]) && !UsedElsewhere(node, i, id)) return i;
            return -1;
        }
    }

    public static class CraftTree
    {
        public sealed class CNode
        {
            public string Id;
            public bool Entry;
            public string Name;
            public Vector2 Pos;
            public NodeSize Size;
            public string Prof;
            public bool Hidden;
        }

        public static Dictionary<string, CNode> Nodes = new Dictionary<string, CNode>(StringComparer.Ordinal);
        public static Dictionary<string, Node> SearchNodes { get; } = new Dictionary<string, Node>(StringComparer.Ordinal);
        public static List<KeyValuePair<string, string>> Links = new List<KeyValuePair<string, string>>();
        public static bool Loaded => Nodes.Count > 0;
        public static int Generation { get; private set; }

        /// <summary>Adds a crafting node: its raw form in Nodes, the node the window searches in SearchNodes.</summary>
        public static CNode Add(Node node, string prof, bool entry = false)
        {
            SearchNodes[node.Id] = node;
            Generation++;
            return Nodes[node.Id] = new CNode { Id = node.Id, Entry = entry, Name = node.Title, Pos = node.Pos, Size = node.Size, Prof = prof };
        }

        public static void Link(string a, string b)
        {
            Links.Add(new KeyValuePair<string, string>(a, b));
            Generation++;
        }

        public static void Clear()
        {
            Nodes.Clear();
            SearchNodes.Clear();
            Links.Clear();
            Generation++;
        }
    }

    public static class CraftMasteries
    {
        public static bool Works(NodeOption option) => !option.Broken && (option.Flag != Stat.None || option.Mods.Count > 0 || option.Lines?.Length > 0);

        public static bool TryFlag(NodeOption option, ref Stat flag)
        {
            if (option.Flag == Stat.None) return false;
            flag = option.Flag;
            return true;
        }

        public static bool TryLines(NodeOption option, out Mod[] lines)
        {
            lines = option.Lines;
            return lines != null;
        }
    }

    public static class CraftMasterySwitches
    {
        public static readonly HashSet<NodeOption> Switched = new HashSet<NodeOption>();
        public static bool Off(NodeOption option) => Switched.Contains(option);
    }

    public static class StatText
    {
        public static string Describe(Stat stat, float value)
        {
            string name = string.Concat(stat.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
            return (value >= 0 ? "+" : "") + value.ToString(CultureInfo.InvariantCulture) + " " + name;
        }

        public static string DescribeAll(IEnumerable<Mod> mods) => string.Join("\n", (mods ?? Enumerable.Empty<Mod>()).Select(m => Describe(m.Stat, m.Value)));
    }

    /// <summary>PoV's own words (categories, shelves) in the player's language.</summary>
    public static class TreeWords
    {
        public static readonly Dictionary<string, string> Texts = new Dictionary<string, string>(StringComparer.Ordinal);
        public static string Say(string key) => key != null && Texts.TryGetValue(key, out string text) ? text : key;
    }

    public static class L
    {
        public static readonly Dictionary<string, string> Texts = new Dictionary<string, string>(StringComparer.Ordinal);
        public static string Id(string key, string fallback) => Texts.TryGetValue(key, out string text) ? text : fallback;
        /// <summary>PoV's own language setting.</summary>
        public static string Language { get; set; } = "English";
        public static string CurrentLanguage() => Language;
    }
}
