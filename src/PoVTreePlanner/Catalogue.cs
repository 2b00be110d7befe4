/*
 * Gathers the effects of passive tree nodes into searchable groups, reading either the main tree
 * or, when the window is in craft mode, the craft tree. Source and AllocatedSource choose which
 * nodes to scan, in ordinal id order. Append adds effects the player could still take, and
 * AppendAllocated adds those the current progress holds or gets free. Both go through AddTarget,
 * which merges entries with the same kind, plain title, body and category into one EffectGroup in
 * the caller's dictionary. Finish runs last and builds each group's Search text from the targets
 * gathered by then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PassiveTree.UI;
using UnityEngine.UI;

namespace PoVTreePlanner
{
    /// <summary>
    /// One place an effect comes from: the node, plus an index into its Options, or -1 for the
    /// node's own effect.
    /// </summary>
    internal sealed class EffectTarget
    {
        public PassiveTree.Node Node;
        public int Option = -1;
        public bool Held;
        /// <summary>
        /// Set to true only by AppendAllocated, for a node that is free by affix rather than
        /// allocated.
        /// </summary>
        public bool Granted;
        public string Location;
    }

    /// <summary>
    /// All targets whose effect shares one key in AddTarget, so each group holds either only base
    /// effects or only option effects.
    /// </summary>
    internal sealed class EffectGroup
    {
        public string Title;
        public string Description;
        public string Category;
        /// <summary>
        /// Stays null until Finish runs.
        /// </summary>
        public string Search;
        /// <summary>
        /// Becomes true as soon as any target is the base effect of a node that is not small, and
        /// never goes back to false.
        /// </summary>
        public bool Major;
        public bool Choice;
        public readonly List<EffectTarget> Targets = new List<EffectTarget>();
    }

    internal static class Catalogue
    {
        /// <summary>
        /// Private TreeWindow methods, looked up once by name through Harmony and invoked on the
        /// window instance.
        /// </summary>
        private static readonly MethodInfo CraftSource = AccessTools.Method(typeof(TreeWindow), "CraftSearchSource");
        private static readonly MethodInfo CraftShelf = AccessTools.Method(typeof(TreeWindow), "CraftShelf");

        public static PassiveTree.Node[] Source(TreeWindow window)
        {
            // Ordinal sorting keeps the order stable whatever order the dictionary holds its nodes
            // in.
            if (!window.CraftMode) return PassiveTree.Tree.Nodes.Values.OrderBy(n => n.Id, StringComparer.Ordinal).ToArray();
            if (!PassiveTree.CraftTree.Loaded) return Array.Empty<PassiveTree.Node>();
            // If the call returns null or something that is not a node sequence, the result is
            // empty. Nodes missing from the craft tree are dropped.
            return (CraftSource.Invoke(window, null) as IEnumerable<PassiveTree.Node>)?
                .Where(n => PassiveTree.CraftTree.Nodes.ContainsKey(n.Id))
                .OrderBy(n => n.Id, StringComparer.Ordinal)
                .ToArray() ?? Array.Empty<PassiveTree.Node>();
        }

        /// <summary>
        /// Dedupes ids, skips null ids and drops ids with no entry or a null entry. For example,
        /// Allocated {"b","a"} and FreeByAffix {"a"} yield the nodes for "a" and "b", in that
        /// order.
        /// </summary>
        public static PassiveTree.Node[] AllocatedSource(TreeWindow window)
        {
            PassiveTree.Progress p = PassiveTree.Progress.Current;
            if (window == null || p == null) return Array.Empty<PassiveTree.Node>();
            if (window.CraftMode && (!PassiveTree.CraftTree.Loaded || p.Craft == null)) return Array.Empty<PassiveTree.Node>();
            IEnumerable<string> ids = window.CraftMode ? p.Craft.Taken : p.Allocated.Concat(p.FreeByAffix);
            // Craft mode looks nodes up in SearchNodes, the same table AppendAllocated checks
            // against.
            Dictionary<string, PassiveTree.Node> nodes = window.CraftMode ? PassiveTree.CraftTree.SearchNodes : PassiveTree.Tree.Nodes;
            List<PassiveTree.Node> result = new List<PassiveTree.Node>();
            foreach (string id in ids.Where(id => id != null).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal))
                if (nodes.TryGetValue(id, out PassiveTree.Node node) && node != null) result.Add(node);
            return result.ToArray();
        }

        /// <summary>
        /// Returns false when there is no current progress.
        /// </summary>
        public static bool Held(TreeWindow window, PassiveTree.Node node)
        {
            PassiveTree.Progress p = PassiveTree.Progress.Current;
            return p != null && (window.CraftMode ? p.Craft != null && p.Craft.Taken.Contains(node.Id) : p.IsAllocated(node.Id));
        }

        public static void Append(TreeWindow window, PassiveTree.Node node, Dictionary<string, EffectGroup> groups)
        {
            // Skips null or broken nodes and the node whose id is "root".
            if (node == null || node.Broken || node.Id == "root") return;
            if (window.CraftMode)
            {
                // In craft mode, only nodes in the craft tree that are not flagged Entry qualify.
                if (!PassiveTree.CraftTree.Nodes.TryGetValue(node.Id, out PassiveTree.CraftTree.CNode c) || c.Entry) return;
            }
            PassiveTree.Progress p = PassiveTree.Progress.Current;
            if (p == null || window.CraftMode && p.Craft == null) return;
            bool held = Held(window, node);
            bool pending = window.IsPending(node.Id);
            string category = window.CraftMode
                ? (string)CraftShelf.Invoke(window, new object[] { node.Id })
                : PassiveTree.TreeWords.Say(node.DisplayCategory);
            string title = NodeTitle(window, node);
            // For example, category "Fire" and title "Burn" give "Fire · Burn"; a blank category
            // gives just "Burn".
            string location = string.IsNullOrWhiteSpace(category) ? title : category + " · " + title;

            // The base effect is offered only while the node is neither held nor pending. A
            // mastery needs mods here, because its Extra text alone does not count.
            if (!held && !pending && ((node.Mods != null && node.Mods.Count > 0) || (!node.IsMastery && !string.IsNullOrWhiteSpace(node.Extra))))
                Add(groups, title, node.Description, category, node, -1, false, location);

            if (node.Options == null) return;
            // Stays -1 for nodes that are not held, so no option is skipped because of a current
            // choice.
            int current = held ? (window.CraftMode ? p.Craft.ChoiceOf(node.Id) : p.ChoiceOf(node.Id)) : -1;
            int chosen = window.PendingChoiceOf(node.Id);
            for (int i = 0; i < node.Options.Count; i++)
            {
                PassiveTree.NodeOption option = node.Options[i];
                // Leaves out closed options and those already chosen or pending, since they are
                // not open to take.
                if (option == null || option.Closed || i == current || i == chosen) continue;
                // In craft mode, options that do not work or are used elsewhere are hidden. In the
                // main tree, options already selected are hidden.
                bool occupied = window.CraftMode
                    ? !PassiveTree.CraftMasteries.Works(option) || p.Craft.UsedElsewhere(node, i, node.Id)
                    : p.MasteryOptionSelected(node.Id, i);
                if (occupied) continue;
                Add(groups, option.Title, OptionDescription(option, window.CraftMode), category, node, i, held, location);
            }
        }

        /// <summary>
        /// Adds only effects that are actually in force: allocated or taken nodes and, in the main
        /// tree, nodes granted free by affix.
        /// </summary>
        public static void AppendAllocated(TreeWindow window, PassiveTree.Node node, Dictionary<string, EffectGroup> groups)
        {
            if (window == null || node == null || node.Broken || node.Id == null) return;
            PassiveTree.Progress p = PassiveTree.Progress.Current;
            if (p == null || (window.CraftMode && (p.Craft == null || !PassiveTree.CraftTree.Loaded))) return;
            // The node must be the very instance stored under its id, so a different object with
            // the same id adds nothing.
            if (!(window.CraftMode ? PassiveTree.CraftTree.SearchNodes : PassiveTree.Tree.Nodes).TryGetValue(node.Id, out PassiveTree.Node current) || current != node) return;
            bool held = window.CraftMode ? p.Craft.Taken.Contains(node.Id) : p.Allocated.Contains(node.Id);
            // A node counts as free only in the main tree and only when it is not also allocated.
            bool free = !window.CraftMode && !held && p.FreeByAffix.Contains(node.Id);
            if (!held && !free) return;
            bool accountMute = !window.CraftMode && p.AreaFx != null && p.AreaFx.Muted.Contains(node.Id);
            // A node muted in AreaFx is suppressed unless AreaFx also grants it. Suppression hides
            // both its base effect and its option.
            bool suppressed = accountMute && !(p.AreaFx != null && p.AreaFx.Granted.Contains(node.Id));
            string category = window.CraftMode
                ? (string)CraftShelf.Invoke(window, new object[] { node.Id })
                : PassiveTree.TreeWords.Say(node.DisplayCategory);
            string title = NodeTitle(window, node);
            string location = string.IsNullOrWhiteSpace(category) ? title : category + " · " + title;
            if (!suppressed && ((node.Mods != null && node.Mods.Count > 0) || (!node.IsMastery && !string.IsNullOrWhiteSpace(node.Extra))))
                AddTarget(groups, title, node.Description, category, node, -1, true, location).Granted = free;
            if (suppressed || !node.IsMastery || node.Options == null) return;
            // Only the chosen option of a mastery is added. A choice of -1 or one past the end of
            // Options falls out at the range check.
            int chosen = window.CraftMode ? p.Craft.ChoiceOf(node.Id) : p.ChoiceOf(node.Id);
            if (chosen < 0 || chosen >= node.Options.Count) return;
            PassiveTree.NodeOption option = node.Options[chosen];
            if (option == null || option.Broken || window.CraftMode && PassiveTree.CraftMasterySwitches.Off(option)) return;
            AddTarget(groups, option.Title,
                OptionDescription(option, window.CraftMode), category, node, chosen, true, location).Granted = free;
        }

        /// <summary>
        /// Wrapper for callers that do not need the new target.
        /// </summary>
        private static void Add(Dictionary<string, EffectGroup> groups, string title, string body, string category, PassiveTree.Node node, int option, bool held, string location)
            => AddTarget(groups, title, body, category, node, option, held, location);

        private static EffectTarget AddTarget(Dictionary<string, EffectGroup> groups, string title, string body, string category, PassiveTree.Node node,
            int option, bool held, string location)
        {
            // Text is cleaned before the key is built, so entries that differ only in markup end
            // up in the same group.
            title = Words.Plain(title);
            body = Words.Plain(body).Trim();
            category = Words.Plain(category);
            // For example, title "A", body "B" and category "C" give the key "option\nA\nB\nC" for
            // an option and "base\nA\nB\nC" for a base effect, which are separate groups.
            string key = (option >= 0 ? "option\n" : "base\n") + title + "\n" + body + "\n" + category;
            if (!groups.TryGetValue(key, out EffectGroup group))
            {
                // The first target fixes Title, Description, Category and Choice; later targets
                // only add to Major and Targets.
                group = new EffectGroup { Title = title, Description = body, Category = category, Choice = option >= 0, Major = !node.IsSmall && option < 0 };
                groups.Add(key, group);
            }
            group.Major |= !node.IsSmall && option < 0;
            EffectTarget target = new EffectTarget { Node = node, Option = option, Held = held, Location = Words.Plain(location) };
            group.Targets.Add(target);
            return target;
        }

        /// <summary>
        /// In craft mode, a node present in the craft tree gets its title from a lookup keyed by
        /// its id, with the craft name passed along. Otherwise the node's own Title is used.
        /// </summary>
        public static string NodeTitle(TreeWindow window, PassiveTree.Node node) =>
            window.CraftMode && PassiveTree.CraftTree.Nodes.TryGetValue(node.Id, out PassiveTree.CraftTree.CNode craft)
                ? PassiveTree.L.Id("craft.node." + node.Id + ".name", craft.Name) : node.Title;

        private static string OptionDescription(PassiveTree.NodeOption option, bool craft)
        {
            List<string> lines = new List<string>();
            // For the main tree, the mods text is used only when Text and Told are both blank.
            if (!craft)
            {
                if (!string.IsNullOrWhiteSpace(option.Text)) lines.Add(option.Text);
                if (!string.IsNullOrWhiteSpace(option.Told)) lines.Add(option.Told);
                if (lines.Count == 0 && option.Mods != null && option.Mods.Count > 0)
                    lines.Add(PassiveTree.StatText.DescribeAll(option.Mods));
                return string.Join("\n", lines.Distinct(StringComparer.Ordinal));
            }
            PassiveTree.Stat flag = default;
            // In craft mode, Told wins; failing that, the flag stat is described at a value of 1.
            // Mods and lore lines are then appended after it.
            if (!string.IsNullOrWhiteSpace(option.Told)) lines.Add(option.Told);
            else if (PassiveTree.CraftMasteries.TryFlag(option, ref flag))
                lines.Add(PassiveTree.StatText.Describe(flag, 1f));
            if (option.Mods != null && option.Mods.Count > 0)
                lines.Add(PassiveTree.StatText.DescribeAll(option.Mods));
            if (PassiveTree.CraftMasteries.TryLines(option, out PassiveTree.Mod[] lore) && lore != null && lore.Length != 0)
                lines.Add(PassiveTree.StatText.DescribeAll(lore));
            // Repeated lines are dropped while keeping the first occurrence in order. No lines
            // gives an empty string.
            return string.Join("\n", lines.Distinct(StringComparer.Ordinal));
        }

        /// <summary>
        /// Run this after every append, since it overwrites Search from the targets present at that
        /// moment. Each target adds one line made of its node id and location.
        /// </summary>
        public static void Finish(IEnumerable<EffectGroup> groups)
        {
            foreach (EffectGroup group in groups)
                group.Search = group.Title + "\n" + group.Description + "\n" + group.Category
                    + "\n" + string.Join("\n", group.Targets.Select(t => t.Node.Id + " " + t.Location));
        }
    }
}
