/*
 * Computes, as a coroutine, a step count from the open skill or crafting tree's held and pending
 * nodes to each other node that can still be reached, reading the tree window's private state
 * through reflection. Build drives BuildCore. BuildCore first snapshots the window and character
 * in Capture, then builds a vertex graph of nodes that could still be taken, links neighbouring
 * vertices, and runs two DistanceWalk passes, the second after removing nodes RoutePlanner
 * rejects. Work pauses about every three milliseconds and calls EnsureIdentity after each pause,
 * which throws if the snapshot no longer matches. Callers use Matches later to confirm that the
 * stored Distances still describe the window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using PassiveTree;
using PassiveTree.UI;

namespace PoVTreePlanner
{
    // Exact current-tree distance without subscribing to or altering native change paths. Promotion
    // validates the same selected identities and the game's native dictionaries one final time.
    internal sealed class DistanceRanking
    {
        private static readonly Type WindowType = typeof(TreeWindow);
        /// <summary>
        /// Handles to private TreeWindow members. AccessTools returns null for a member it cannot
        /// find, so NativeContractsPresent checks each handle before any of them is read or
        /// invoked.
        /// </summary>
        private static readonly FieldInfo Bound = AccessTools.Field(WindowType, "bound");
        private static readonly FieldInfo PendingAdd = AccessTools.Field(WindowType, "pendingAdd");
        private static readonly FieldInfo PendingChoice = AccessTools.Field(WindowType, "pendingChoice");
        private static readonly FieldInfo RefundSel = AccessTools.Field(WindowType, "refundSel");
        private static readonly FieldInfo RefundOpt = AccessTools.Field(WindowType, "refundOpt");
        private static readonly FieldInfo SwitchOpt = AccessTools.Field(WindowType, "switchOpt");
        private static readonly FieldInfo PendingAreas = AccessTools.Field(WindowType, "pendingAreas");
        private static readonly FieldInfo Applying = AccessTools.Field(WindowType, "applyingBatch");
        private static readonly FieldInfo CraftBuilding = AccessTools.Field(WindowType, "craftBuilding");
        private static readonly FieldInfo CraftTaken = AccessTools.Field(WindowType, "craftTaken");
        private static readonly FieldInfo CraftAdj = AccessTools.Field(WindowType, "craftAdj");
        private static readonly MethodInfo NeighbourTaken = AccessTools.Method(WindowType, "NeighbourTaken", new Type[] { typeof(Node) });
        private static readonly MethodInfo CraftSeen = AccessTools.Method(WindowType, "CraftSeen", new Type[] { typeof(CraftTree.CNode) });
        private static readonly MethodInfo CraftHeldOrPending = AccessTools.Method(WindowType, "CraftHeldOrPending", new Type[] { typeof(string) });
        /// <summary>
        /// Tick budget for one coroutine step is three milliseconds: Frequency ticks per second
        /// times 3 / 1000. For example, a frequency of 10,000,000 gives 30,000 ticks. Max keeps the
        /// budget at one tick or more when the frequency is below 334.
        /// </summary>
        private static readonly long SliceTicks = Math.Max(1L, Stopwatch.Frequency * 3L / 1000L);

        internal static bool NativeContractsPresent
        {
            get
            {
                // Each reflected member must exist with exactly the type that the casts below
                // assume. pendingAdd only has to be enumerable as strings, because it is always
                // read through IEnumerable<string>.
                return RoutePlanner.ChoiceContractsPresent && Bound != null && Bound.FieldType == typeof(Progress)
                    && PendingAdd != null && typeof(IEnumerable<string>).IsAssignableFrom(PendingAdd.FieldType)
                    && PendingChoice != null && PendingChoice.FieldType == typeof(Dictionary<string, int>)
                    && RefundSel != null && RefundSel.FieldType == typeof(HashSet<string>)
                    && RefundOpt != null && RefundOpt.FieldType == typeof(HashSet<string>)
                    && SwitchOpt != null && SwitchOpt.FieldType == typeof(Dictionary<string, int>)
                    && PendingAreas != null && PendingAreas.FieldType == typeof(HashSet<string>)
                    && Applying != null && Applying.FieldType == typeof(bool)
                    && CraftBuilding != null && CraftBuilding.FieldType == typeof(bool)
                    && CraftTaken != null && CraftTaken.FieldType == typeof(HashSet<string>)
                    && CraftAdj != null && CraftAdj.FieldType == typeof(Dictionary<string, List<string>>)
                    && NeighbourTaken != null && NeighbourTaken.ReturnType == typeof(bool)
                    && CraftSeen != null && CraftSeen.ReturnType == typeof(bool)
                    && CraftHeldOrPending != null && CraftHeldOrPending.ReturnType == typeof(bool);
            }
        }

        /// <summary>
        /// Results of the last Build. Error holds a localized message on failure. Processed over
        /// Total gives progress while Build runs.
        /// </summary>
        internal bool Success;
        internal string Error;
        internal int Processed;
        internal int Total;
        internal Dictionary<string, int> Distances = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Snapshot filled by Capture. EnsureIdentity and StateMatches compare it with live state
        /// to decide whether Distances still apply.
        /// </summary>
        private TreeWindow ownerWindow;
        private Progress owner;
        private CraftProgress craftOwner;
        private bool craftMode, freeGates, freeAllocation;
        private int sourceCount, craftGeneration, nativeCraftCount, gatesTaken, gatesAfterPending, gateLimit;
        private object chosenPath;
        private string selectedGate;
        private IDictionary<string, Node> source;
        private Dictionary<string, List<string>> craftAdjacency;
        private HashSet<string> held, already, pending, freeByAffix, jewelGates, nativeCraftTaken;
        private string[] pendingOrder;
        private Dictionary<string, int> pendingChoices, mainChoices;
        private Dictionary<string, string> craftChoices;
        /// <summary>
        /// Caches the reflected CraftHeldOrPending answer per neighbour id. Build clears it so
        /// answers from an earlier build are not reused.
        /// </summary>
        private readonly Dictionary<string, bool> craftHeldCache = new Dictionary<string, bool>(StringComparer.Ordinal);

        internal int DistanceTo(string id)
        {
            int value;
            // Returns int.MaxValue for a null or unreached id, and for every id after a failed
            // build, so those nodes sort after all reached ones.
            return Success && id != null && Distances.TryGetValue(id, out value) ? value : int.MaxValue;
        }

        internal IEnumerator Build(TreeWindow window)
        {
            // Clearing first means DistanceTo reports nothing reached while a build is running or
            // after it fails.
            Success = false;
            Error = null;
            Total = Processed = 0;
            Distances.Clear();
            craftHeldCache.Clear();
            IEnumerator core = BuildCore(window);
            try
            {
                // C# forbids yield return inside a try that has a catch. Only MoveNext is wrapped,
                // and Current is yielded outside that block.
                for (;;)
                {
                    bool moved;
                    try { moved = core.MoveNext(); }
                    catch (Exception error)
                    {
                        while (error is TargetInvocationException && error.InnerException != null) error = error.InnerException;
                        // The loop above unwraps TargetInvocationException, which wraps exceptions
                        // thrown by the reflected Invoke calls, so the message shows the real
                        // cause.
                        Error = Words.Get("distance.could_not_calculate_node_distances") + error.Message;
                        Success = false;
                        Distances.Clear();
                        yield break;
                    }
                    if (!moved || Error != null) yield break;
                    yield return core.Current;
                }
            }
            finally
            {
                (core as IDisposable)?.Dispose();
            }
        }

        private IEnumerator BuildCore(TreeWindow window)
        {
            Capture(window);
            var graph = new Dictionary<string, RouteVertex>(StringComparer.Ordinal);
            var frontier = new List<string>();
            var terminals = new HashSet<string>(StringComparer.Ordinal);
            // zero starts as the held and pending nodes. Allocated nodes, crafting entries and
            // crafting roots are added below, and all of them get distance 0 at the end.
            var zero = new HashSet<string>(already, StringComparer.Ordinal);
            // Progress estimate is six units per source node, plus the crafting links, plus
            // already.Count. For example, 1,000 main-tree nodes with 40 taken gives 6,040. The
            // real count can exceed this estimate, so the end raises Total.
            Total = Math.Max(1, sourceCount * 6 + (craftMode ? CraftTree.Links.Count : 0) + already.Count);
            var slice = Stopwatch.StartNew();
            foreach (KeyValuePair<string, Node> item in source)
            {
                Node n = item.Value;
                if (n != null && !n.Broken && n.Size != NodeSize.Root)
                {
                    // A node starts as free only if it is neither held nor pending. Each filter
                    // below can then clear it.
                    bool free = !already.Contains(item.Key);
                    if (craftMode)
                    {
                        CraftTree.CNode m;
                        // Crafting rules: nodes missing from CraftTree.Nodes are skipped. Entries
                        // and roots get distance 0. A free node is dropped if it is a road3 node
                        // that is neither Travel nor Mastery size, if the window has not seen it,
                        // or if MasteredAccess is true for it.
                        if (!CraftTree.Nodes.TryGetValue(item.Key, out m)) free = false;
                        else if (m.Entry || m.Size == NodeSize.Root) { zero.Add(item.Key); free = false; }
                        else if (free && ((m.Prof == "road3" && m.Size != NodeSize.Travel && m.Size != NodeSize.Mastery)
                            || !(bool)CraftSeen.Invoke(window, new object[] { m })
                            || craftOwner.MasteredAccess(item.Key))) free = false;
                    }
                    else if (owner.IsAllocated(item.Key)) { zero.Add(item.Key); free = false; }
                    else if (free)
                    {
                        // Main tree rules: nodes in hidden areas are dropped. A gate stays only
                        // when gates are not free, fewer than gateLimit gates are taken, and it is
                        // the chosen path's gate. A node behind a mastery needs one of its unlocks
                        // held or pending, unless it is Cross size.
                        if (!TreeAreas.Visible(n, owner)) { free = false; }
                        else if (Tree.IsGate(item.Key) && (freeGates || gatesTaken >= gateLimit || item.Key != selectedGate)) free = false;
                        else if (n.MasteryUnlocks != null && n.Size != NodeSize.Cross && !n.MasteryUnlocks.Any(already.Contains)) free = false;
                    }
                    if (free)
                    {
                        graph.Add(item.Key, new RouteVertex { Id = item.Key, Expand = n.Size != NodeSize.Cross });
                        bool rooted = true;
                        // Frontier nodes are where the walks start. On the main tree, a frontier
                        // node with no taken neighbour is also recorded as a terminal.
                        bool eligible = craftMode ? CraftFrontier(item.Key) : MainFrontier(n, out rooted);
                        if (eligible)
                        {
                            frontier.Add(item.Key);
                            if (!craftMode && !rooted) terminals.Add(item.Key);
                        }
                    }
                }
                ++Processed;
                // State may have changed during the pause, so identity is checked again before
                // work resumes. The Changed exception becomes Error in Build.
                if (slice.ElapsedTicks >= SliceTicks) { yield return null; slice.Restart(); EnsureIdentity(window); }
            }
            if (craftMode)
            {
                foreach (KeyValuePair<string, string> e in CraftTree.Links)
                {
                    RouteVertex a, b;
                    // Each crafting link adds an edge in both directions, and only when both ends
                    // are vertices.
                    if (graph.TryGetValue(e.Key, out a) && graph.ContainsKey(e.Value)) a.Next.Add(e.Value);
                    if (graph.TryGetValue(e.Value, out b) && graph.ContainsKey(e.Key)) b.Next.Add(e.Key);
                    ++Processed;
                    if (slice.ElapsedTicks >= SliceTicks) { yield return null; slice.Restart(); EnsureIdentity(window); }
                }
            }
            else
            {
                foreach (RouteVertex v in graph.Values)
                {
                    // Main-tree edges come from Tree.Around of each vertex's node. An edge is kept
                    // only when the neighbour is also a vertex.
                    foreach (string n in Tree.Around(source[v.Id])) { if (graph.ContainsKey(n)) v.Next.Add(n); if (slice.ElapsedTicks >= SliceTicks) { yield return null; slice.Restart(); EnsureIdentity(window); } }
                    ++Processed;
                }
            }
            // The first walk only finds the reached vertices. Those that
            // RoutePlanner.DistanceNodeUsable rejects are removed from graph, and the second walk
            // runs over the reduced graph.
            var reachable = new DistanceWalk(graph, frontier, terminals);
            while (reachable.Step()) { ++Processed; if (slice.ElapsedTicks >= SliceTicks) { yield return null; slice.Restart(); EnsureIdentity(window); } }
            foreach (string id in reachable.Distances.Keys)
            {
                if (!RoutePlanner.DistanceNodeUsable(window, source[id])) graph.Remove(id);
                ++Processed;
                if (slice.ElapsedTicks >= SliceTicks) { yield return null; slice.Restart(); EnsureIdentity(window); }
            }
            var walk = new DistanceWalk(graph, frontier, terminals);
            while (walk.Step()) { ++Processed; if (slice.ElapsedTicks >= SliceTicks) { yield return null; slice.Restart(); EnsureIdentity(window); } }
            // Held, pending, allocated and crafting entry or root nodes are forced to 0,
            // overwriting any walk value, but only for ids present in source.
            foreach (string id in zero) { if (source.ContainsKey(id)) walk.Distances[id] = 0; ++Processed; if (slice.ElapsedTicks >= SliceTicks) { yield return null; slice.Restart(); EnsureIdentity(window); } }
            // A final full comparison of the selection stops a result from being published when
            // the pending list, holdings or choices changed during the last slice.
            if (!StateMatches(window)) throw Changed();
            Distances = walk.Distances;
            // Total was only an estimate. Raising it to Processed and then copying it back makes
            // progress read exactly complete.
            Total = Math.Max(Total, Processed);
            Processed = Total;
            Success = true;
        }

        private void Capture(TreeWindow window)
        {
            // Each failure throws a localized message, which Build reports as Error.
            if (!Plugin.DistanceAvailable || !NativeContractsPresent)
                throw new InvalidOperationException(Words.Get("distance.distance_sorting_is_not_verified_for_this_pov_build"));
            if (window == null || !TreeWindow.IsOpen || Progress.Current == null || Bound.GetValue(window) != Progress.Current)
                throw new InvalidOperationException(Words.Get("distance.open_the_current_character_s_skill_or_crafting_tree"));
            EnsureReady(window);
            ownerWindow = window;
            owner = Progress.Current;
            craftMode = window.CraftMode;
            craftOwner = craftMode ? owner.Craft : null;
            if (craftMode && craftOwner == null) throw Changed();
            // Crafting mode ranks CraftTree.SearchNodes and the main tree ranks Tree.Nodes.
            // EnsureIdentity later requires the same instance and count.
            source = craftMode ? CraftTree.SearchNodes : Tree.Nodes;
            sourceCount = source.Count;
            craftGeneration = CraftTree.Generation;
            chosenPath = craftMode ? null : TreePaths.Chosen;
            if (!craftMode && chosenPath == null) throw new InvalidOperationException(Words.Get("distance.choose_your_starting_path_in_pov_first"));
            selectedGate = craftMode ? null : TreePaths.GateOf(TreePaths.Chosen);
            // Pending ids are kept in order because StateMatches compares them as a sequence, not
            // as a set.
            pendingOrder = ((IEnumerable<string>)PendingAdd.GetValue(window)).ToArray();
            pending = new HashSet<string>(pendingOrder, StringComparer.Ordinal);
            held = new HashSet<string>(craftMode ? craftOwner.Taken : owner.Allocated, StringComparer.Ordinal);
            // already is held plus pending. It decides which nodes count as free in BuildCore.
            already = new HashSet<string>(held, StringComparer.Ordinal);
            already.UnionWith(pending);
            // Copying the window's dictionary keeps later native edits out of the snapshot, so
            // StateMatches can detect them.
            pendingChoices = new Dictionary<string, int>((Dictionary<string, int>)PendingChoice.GetValue(window), StringComparer.Ordinal);
            mainChoices = craftMode ? null : new Dictionary<string, int>(owner.Choices, StringComparer.Ordinal);
            craftChoices = craftMode ? new Dictionary<string, string>(craftOwner.Choice, StringComparer.Ordinal) : null;
            freeByAffix = new HashSet<string>(owner.FreeByAffix, StringComparer.Ordinal);
            jewelGates = new HashSet<string>(owner.JewelGates, StringComparer.Ordinal);
            freeGates = Tree.FreeGates;
            freeAllocation = Progress.FreeAllocation;
            gateLimit = owner.GateLimit;
            // Gate counts only matter on the main tree, so crafting mode stores zero.
            gatesTaken = craftMode ? 0 : owner.GatesTaken;
            gatesAfterPending = craftMode ? 0 : window.GatesAfterPending();
            if (craftMode)
            {
                nativeCraftTaken = new HashSet<string>((HashSet<string>)CraftTaken.GetValue(window), StringComparer.Ordinal);
                nativeCraftCount = CraftTree.Nodes.Count;
                craftAdjacency = (Dictionary<string, List<string>>)CraftAdj.GetValue(window);
            }
        }

        /// <summary>
        /// Decides whether a free main-tree node can be taken next. rooted reports the window's
        /// NeighbourTaken answer.
        /// </summary>
        private bool MainFrontier(Node n, out bool rooted)
        {
            rooted = false;
            if (owner.IsAllocated(n.Id) || pending.Contains(n.Id) || (freeGates && Tree.IsGate(n.Id)) || chosenPath == null) return false;
            // While no gate is taken and gates are free, a node linked to an unselected gate that
            // is not a jewel gate is excluded. It stays if it touches a pending neighbour, a held
            // neighbour other than root, or the selected gate.
            if (gatesTaken == 0 && freeGates)
            {
                bool otherGate = false, blocked = false;
                foreach (string link in n.Links)
                {
                    if (Tree.IsGate(link) && link != selectedGate && !jewelGates.Contains(link)) otherGate = true;
                    if (pending.Contains(link) || (held.Contains(link) && link != "root")) blocked = true;
                }
                if (otherGate && !blocked && !n.Links.Contains(selectedGate)) return false;
            }
            // Keystones ignore mastery unlocks; any other node behind a mastery needs one of its
            // unlocks taken or pending.
            if (n.Size != NodeSize.Cross && n.MasteryUnlocks != null && !n.MasteryUnlocks.Any(id => pending.Contains(id) || owner.IsAllocated(id))) return false;
            // gatesAfterPending counts pending gates too. For example, with a limit of 2, one gate
            // taken and one pending, no further gate qualifies.
            if (!freeAllocation && !freeGates && Tree.IsGate(n.Id) && gatesAfterPending >= gateLimit) return false;
            rooted = (bool)NeighbourTaken.Invoke(ownerWindow, new object[] { n });
            // A node qualifies under free allocation, with a taken neighbour, or when
            // TreeAreas.FreeAllocatable allows it. Unrooted nodes become terminals in BuildCore.
            return freeAllocation || rooted || TreeAreas.FreeAllocatable(owner, n);
        }

        /// <summary>
        /// A crafting node is frontier if it is not natively taken or pending, has an entry in the
        /// window's adjacency, and has a non-Cross neighbour, known to CraftTree.Nodes, that the
        /// window reports as held or pending.
        /// </summary>
        private bool CraftFrontier(string id)
        {
            List<string> links;
            if (nativeCraftTaken.Contains(id) || pending.Contains(id) || !craftAdjacency.TryGetValue(id, out links)) return false;
            foreach (string neighbour in links)
            {
                CraftTree.CNode n;
                if (!CraftTree.Nodes.TryGetValue(neighbour, out n) || n.Size == NodeSize.Cross) continue;
                bool held;
                if (!craftHeldCache.TryGetValue(neighbour, out held))
                {
                    held = (bool)CraftHeldOrPending.Invoke(ownerWindow, new object[] { neighbour });
                    craftHeldCache.Add(neighbour, held);
                }
                if (held) return true;
            }
            return false;
        }

        internal bool Matches(TreeWindow window)
        {
            if (!Success) return false;
            // Any exception, including Changed from EnsureIdentity, counts as not matching.
            try { return StateMatches(window); } catch { return false; }
        }

        /// <summary>
        /// Identity differences throw. Content differences return false: pending order, pending
        /// choices, held set, affix-freed ids, jewel gates and the current mode's choices must all
        /// equal the snapshot.
        /// </summary>
        private bool StateMatches(TreeWindow window)
        {
            EnsureIdentity(window);
            if (!pendingOrder.SequenceEqual((IEnumerable<string>)PendingAdd.GetValue(window)) || !SameMap(pendingChoices, (Dictionary<string, int>)PendingChoice.GetValue(window))
                || !held.SetEquals(craftMode ? craftOwner.Taken : owner.Allocated) || !freeByAffix.SetEquals(owner.FreeByAffix) || !jewelGates.SetEquals(owner.JewelGates)) return false;
            if (craftMode) return nativeCraftTaken.SetEquals((HashSet<string>)CraftTaken.GetValue(window)) && SameMap(craftChoices, craftOwner.Choice);
            return SameMap(mainChoices, owner.Choices);
        }

        private void EnsureIdentity(TreeWindow window)
        {
            // Throws Changed if any of these differ from the snapshot: the window, the character,
            // the mode, the node source instance or its count, the crafting generation, the chosen
            // path, the gate or allocation settings, the gate limit, or the crafting owner, node
            // count or adjacency. It then checks readiness again.
            if (!Plugin.DistanceAvailable || ownerWindow != window || owner != Progress.Current || Bound.GetValue(window) != owner || window.CraftMode != craftMode
                || !ReferenceEquals(source, craftMode ? CraftTree.SearchNodes : Tree.Nodes) || source.Count != sourceCount || CraftTree.Generation != craftGeneration
                || chosenPath != (craftMode ? null : TreePaths.Chosen) || Tree.FreeGates != freeGates || Progress.FreeAllocation != freeAllocation
                || owner.GateLimit != gateLimit || (craftMode && (!ReferenceEquals(craftOwner, owner.Craft) || nativeCraftCount != CraftTree.Nodes.Count || !ReferenceEquals(craftAdjacency, CraftAdj.GetValue(window))))) throw Changed();
            EnsureReady(window);
        }

        private static void EnsureReady(TreeWindow window)
        {
            // Rejects a window that is applying a batch, building the crafting tree, in respec
            // mode, or holding unfinished refund, switch or area selections.
            if ((bool)Applying.GetValue(window) || (bool)CraftBuilding.GetValue(window) || window.RespecMode
                || ((HashSet<string>)RefundSel.GetValue(window)).Count != 0 || ((HashSet<string>)RefundOpt.GetValue(window)).Count != 0
                || ((Dictionary<string, int>)SwitchOpt.GetValue(window)).Count != 0 || ((HashSet<string>)PendingAreas.GetValue(window)).Count != 0)
                throw new InvalidOperationException(Words.Get("distance.finish_loading_applying_changes_or_cancelling_refunds_before_sorting"));
        }

        private static bool SameMap<T>(IDictionary<string, T> before, IDictionary<string, T> now)
        {
            // A null map never matches, even when both are null. With equal counts and every key
            // of before found in now with an equal value, both maps hold the same keys.
            if (before == null || now == null || before.Count != now.Count) return false;
            foreach (KeyValuePair<string, T> pair in before) { T value; if (!now.TryGetValue(pair.Key, out value) || !EqualityComparer<T>.Default.Equals(pair.Value, value)) return false; }
            return true;
        }

        private static InvalidOperationException Changed() { return new InvalidOperationException(Words.Get("distance.the_tree_or_selection_changed_sort_by_distance_again")); }
    }
}
