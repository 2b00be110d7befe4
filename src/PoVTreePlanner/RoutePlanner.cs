/*
 * Plans and queues a route of pending nodes toward a chosen target in PoV's tree window, reading
 * and changing the window's private state through Harmony reflection handles. Plan checks that the
 * window is ready, builds a graph of eligible nodes for the main or craft tree, and asks
 * RoutePolicy.FindEligible for a path. It then records a stamp of the window's state. Queue must
 * run in the same frame as Plan. It rechecks readiness and the stamp, then queues each planned
 * node inside a PresentationBatch, stopping at the first mastery that needs the player's own
 * choice. If queueing throws, the pending selection and choices captured before the batch are put
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree;
using PassiveTree.UI;
using UnityEngine;

namespace PoVTreePlanner
{
    // Builds a route only after checking that the active tree and its pending selection still match.
    // The stamp is a one-frame snapshot of the current tree, its pending selection, held nodes and
    // saved choices. Any change to these makes Queue refuse before PoV receives anything.
    public static class RoutePlanner
    {
        private static readonly Type WindowType = typeof(TreeWindow);
        /// <summary>
        /// Reflected handles to private TreeWindow members. Any handle is null when the member is
        /// not found, and ContractsPresent checks that before the handles are used.
        /// </summary>
        private static readonly FieldInfo Bound = AccessTools.Field(WindowType, "bound");
        private static readonly FieldInfo PendingAdd = AccessTools.Field(WindowType, "pendingAdd");
        /// <summary>
        /// Static initializers run in textual order, so PendingAdd is already set when
        /// PendingMethod reads it here.
        /// </summary>
        private static readonly MethodInfo PendingContains = PendingMethod("Contains", typeof(string));
        private static readonly MethodInfo PendingInsert = PendingMethod("Add", typeof(string));
        private static readonly MethodInfo PendingRemove = PendingMethod("Remove", typeof(string));
        private static readonly MethodInfo PendingClear = PendingMethod("Clear");
        private static readonly FieldInfo PendingChoice = AccessTools.Field(WindowType, "pendingChoice");
        private static readonly FieldInfo RefundSel = AccessTools.Field(WindowType, "refundSel");
        private static readonly FieldInfo RefundOpt = AccessTools.Field(WindowType, "refundOpt");
        private static readonly FieldInfo SwitchOpt = AccessTools.Field(WindowType, "switchOpt");
        private static readonly FieldInfo PendingAreas = AccessTools.Field(WindowType, "pendingAreas");
        private static readonly FieldInfo Applying = AccessTools.Field(WindowType, "applyingBatch");
        private static readonly FieldInfo CraftBuilding = AccessTools.Field(WindowType, "craftBuilding");
        private static readonly FieldInfo RootedFrame = AccessTools.Field(WindowType, "rootedPFrame");
        private static readonly FieldInfo GatesFrame = AccessTools.Field(WindowType, "gatesFrame");
        private static readonly PropertyInfo PointsLeft = AccessTools.Property(WindowType, "PendingPointsLeft");
        private static readonly MethodInfo NeighbourTaken = AccessTools.Method(
            WindowType, "NeighbourTaken", new[] { typeof(Node) });
        private static readonly MethodInfo MainOptionTaken = AccessTools.Method(
            WindowType, "MainOptionTaken", new[] { typeof(Node), typeof(int), typeof(string) });
        private static readonly MethodInfo CraftOptionTaken = AccessTools.Method(
            WindowType, "CraftOptionTaken", new[] { typeof(Node), typeof(int), typeof(string) });
        /// <summary>
        /// The second parameter is a ref int. Invoke writes its output back into the argument
        /// array, which is how ExistingTravelChoice reads the chosen index.
        /// </summary>
        private static readonly MethodInfo SessionTravelChoice = AccessTools.Method(
            WindowType, "SessionTravelChoice", new[] { typeof(Node), typeof(int).MakeByRefType() });
        private static readonly MethodInfo NothingToChoose = AccessTools.Method(
            WindowType, "NothingToChoose", new[] { typeof(Node) });
        private static readonly MethodInfo CraftSeen = AccessTools.Method(
            WindowType, "CraftSeen", new[] { typeof(CraftTree.CNode) });
        private static readonly MethodInfo CraftQueued = AccessTools.Method(
            WindowType, "CraftQueued", new[] { typeof(CraftTree.CNode), typeof(bool) });
        private static readonly MethodInfo CraftClosePending = AccessTools.Method(WindowType, "CraftClosePending");
        private static readonly MethodInfo RefreshCraft = AccessTools.Method(WindowType, "RefreshCraftState");
        private static readonly MethodInfo RefreshConfirm = AccessTools.Method(WindowType, "RefreshConfirmBar");
        private static readonly MethodInfo RefreshCraftHeader = AccessTools.Method(WindowType, "CraftHeader");

        /// <summary>
        /// Looks the method up on the declared type of the pendingAdd field, so Contains, Add,
        /// Remove and Clear bind to that collection type. Returns null when the field itself is
        /// missing.
        /// </summary>
        private static MethodInfo PendingMethod(string name, params Type[] parameters)
        {
            return (PendingAdd == null) ? null : AccessTools.Method(PendingAdd.FieldType, name, parameters);
        }

        /// <summary>
        /// Requires each of the four choice helpers to exist as an instance method returning bool,
        /// because callers cast their Invoke results to bool.
        /// </summary>
        internal static bool ChoiceContractsPresent
        {
            get
            {
                return MainOptionTaken != null && !MainOptionTaken.IsStatic &&
                       MainOptionTaken.ReturnType == typeof(bool) &&
                       CraftOptionTaken != null && !CraftOptionTaken.IsStatic &&
                       CraftOptionTaken.ReturnType == typeof(bool) &&
                       SessionTravelChoice != null && !SessionTravelChoice.IsStatic &&
                       SessionTravelChoice.ReturnType == typeof(bool) &&
                       NothingToChoose != null && !NothingToChoose.IsStatic &&
                       NothingToChoose.ReturnType == typeof(bool);
            }
        }

        /// <summary>
        /// True only when every reflected member exists with the exact type the casts in this class
        /// expect. Each field-type check matches a later cast, for example RefundSel against the
        /// HashSet&lt;string&gt; cast in NotReady. NotReady tests this first, so no other check
        /// runs against missing members.
        /// </summary>
        public static bool ContractsPresent
        {
            get
            {
                return ChoiceContractsPresent &&
                       Bound != null && Bound.FieldType == typeof(Progress) &&
                       PendingAdd != null && typeof(IEnumerable<string>).IsAssignableFrom(PendingAdd.FieldType) &&
                       PendingContains != null && PendingContains.ReturnType == typeof(bool) &&
                       PendingInsert != null && PendingInsert.ReturnType == typeof(bool) &&
                       PendingRemove != null && PendingRemove.ReturnType == typeof(bool) &&
                       PendingClear != null && PendingClear.ReturnType == typeof(void) &&
                       PendingChoice != null && PendingChoice.FieldType == typeof(Dictionary<string, int>) &&
                       RefundSel != null && RefundOpt != null && SwitchOpt != null &&
                       PendingAreas != null && Applying != null && CraftBuilding != null &&
                       RootedFrame != null && GatesFrame != null && PointsLeft != null &&
                       NeighbourTaken != null &&
                       MainOptionTaken != null && CraftOptionTaken != null &&
                       SessionTravelChoice != null && SessionTravelChoice.ReturnType == typeof(bool) &&
                       CraftSeen != null && CraftQueued != null && CraftClosePending != null &&
                       RefreshCraft != null && RefreshConfirm != null && RefreshCraftHeader != null &&
                       RefundSel.FieldType == typeof(HashSet<string>) &&
                       RefundOpt.FieldType == typeof(HashSet<string>) &&
                       SwitchOpt.FieldType == typeof(Dictionary<string, int>) &&
                       PendingAreas.FieldType == typeof(HashSet<string>) &&
                       Applying.FieldType == typeof(bool) && CraftBuilding.FieldType == typeof(bool) &&
                       RootedFrame.FieldType == typeof(int) && GatesFrame.FieldType == typeof(int) &&
                       PointsLeft.PropertyType == typeof(int);
            }
        }

        /// <summary>
        /// Returns the same plan object, so the caller still sees whatever Target, Owner and
        /// CraftMode were filled in before the failure.
        /// </summary>
        private static RoutePlan Failed(RoutePlan result, string error)
        {
            result.Error = error;
            result.Success = false;
            return result;
        }

        // Queueing changes the same pending collections the game uses for refunds and option
        // changes. Finish or cancel those before asking for a route, and require an open,
        // current tree that is not loading or applying.
        private static string NotReady(TreeWindow window)
        {
            // Checked before any other reflected access, because every later check reads through
            // these handles.
            if (!ContractsPresent)
                return Words.Get("route.this_pov_build_does_not_match_the_route_selection");
            // GetValue returns object, so != compares references: the window must be bound to the
            // very Progress instance that is current, not to an earlier one.
            if (window == null || !TreeWindow.IsOpen || Progress.Current == null ||
                Bound.GetValue(window) != Progress.Current)
                return Words.Get("distance.open_the_current_character_s_skill_or_crafting_tree");
            // applyingBatch and craftBuilding are bool fields read while the window is busy;
            // queueing during either is refused.
            if ((bool)Applying.GetValue(window) || (bool)CraftBuilding.GetValue(window))
                return Words.Get("route.wait_for_the_tree_to_finish_loading_or_applying");
            // Any non-empty refund set, option switch map or pending area set blocks planning. A
            // RespecMode window is blocked as well.
            if (window.RespecMode ||
                ((HashSet<string>)RefundSel.GetValue(window)).Count != 0 ||
                ((HashSet<string>)RefundOpt.GetValue(window)).Count != 0 ||
                ((Dictionary<string, int>)SwitchOpt.GetValue(window)).Count != 0 ||
                ((HashSet<string>)PendingAreas.GetValue(window)).Count != 0)
                return Words.Get("route.apply_or_cancel_pending_refunds_and_option_changes_first");
            return null;
        }

        /// <summary>
        /// Reads the window's state, rejects unusable targets, builds the vertex graph, runs the
        /// search and checks the point cost. It returns a RoutePlan that carries either an Error or
        /// a stamped node list for Queue. Any exception is turned into a failed plan rather than
        /// thrown.
        /// </summary>
        public static RoutePlan Plan(TreeWindow window, Node target)
        {
            RoutePlan result = new RoutePlan { Target = target };
            try
            {
                string guard = NotReady(window);
                if (guard != null) return Failed(result, guard);

                result.Owner = Progress.Current;
                result.CraftMode = window.CraftMode;
                Progress progress = result.Owner;
                // An ordinal copy, so later changes to the window's pending collection do not
                // alter this planning pass.
                HashSet<string> pending = new HashSet<string>(
                    (IEnumerable<string>)PendingAdd.GetValue(window), StringComparer.Ordinal);
                int points = (int)PointsLeft.GetValue(window, null);

                if (target == null || target.Id == null)
                    return Failed(result, Words.Get("route.the_destination_node_is_unavailable"));
                Dictionary<string, Node> nodes = window.CraftMode ? CraftTree.SearchNodes : Tree.Nodes;
                Node sourceTarget;
                // The target must be the same object as the current dictionary's entry. A Node
                // kept from before a reload fails here even if its Id still exists.
                if (!nodes.TryGetValue(target.Id, out sourceTarget) || !ReferenceEquals(sourceTarget, target))
                    return Failed(result, Words.Get(
                        "route.the_tree_changed_refresh_the_list_and_select_the"));
                // In craft mode "taken" means the craft progress set. Otherwise it means main-tree
                // allocation. Both modes also treat a pending target as already taken.
                if ((window.CraftMode ? progress.Craft.Taken.Contains(target.Id)
                                      : progress.IsAllocated(target.Id)) ||
                    pending.Contains(target.Id))
                    return Failed(result, Words.Get(
                        "route.this_node_is_already_allocated_or_pending"));
                // With no points left, not even a one-node route could be queued.
                if (points <= 0)
                    return Failed(result, Words.Get(
                        "route.no_points_remain_after_your_current_selection"));
                if (!window.CraftMode && TreePaths.Chosen == null)
                    return Failed(result, Words.Get("distance.choose_your_starting_path_in_pov_first"));

                Dictionary<string, RouteVertex> vertices = new Dictionary<string, RouteVertex>(
                    StringComparer.Ordinal);
                List<string> queueable = new List<string>();
                HashSet<string> firstStep = new HashSet<string>(StringComparer.Ordinal);
                // Taken plus pending. Pending nodes are then skipped as vertices and still count
                // as satisfying mastery unlocks below.
                HashSet<string> effectiveTaken = new HashSet<string>(
                    window.CraftMode ? progress.Craft.Taken : progress.Allocated,
                    StringComparer.Ordinal);
                effectiveTaken.UnionWith(pending);
                // Only the gate of the chosen starting path can enter the graph. In craft mode
                // there are no gates.
                string openGate = window.CraftMode ? null : TreePaths.GateOf(TreePaths.Chosen);
                int gates = window.CraftMode ? 0 : progress.GatesTaken;
                // Empty in craft mode, so the gate test below never skips a craft node.
                HashSet<string> fixedGates = new HashSet<string>(
                    window.CraftMode ? Enumerable.Empty<string>() : Tree.Gates, StringComparer.Ordinal);

                // One inventory for both modes: source definition, visible now, already
                // taken/pending, then native connection check.
                foreach (KeyValuePair<string, Node> entry in nodes)
                {
                    Node node = entry.Value;
                    // Root nodes, broken nodes and anything taken or pending never become
                    // vertices.
                    if (node == null || node.Broken || effectiveTaken.Contains(entry.Key) || node.Size == NodeSize.Root) continue;
                    if (window.CraftMode)
                    {
                        CraftTree.CNode craftNode;
                        // A craft node is kept only if it has a CraftTree entry, is not an entry
                        // or root node, and is seen by the window. Nodes with Prof "road3" are
                        // kept only as Travel or Mastery sizes.
                        if (!CraftTree.Nodes.TryGetValue(entry.Key, out craftNode) || craftNode.Entry || craftNode.Size == NodeSize.Root ||
                            craftNode.Prof == "road3" && craftNode.Size != NodeSize.Travel && craftNode.Size != NodeSize.Mastery ||
                            !(bool)CraftSeen.Invoke(window, new object[] { craftNode }))
                            continue;
                        // A node for which MasteredAccess is true is left out.
                        if (progress.Craft.MasteredAccess(entry.Key)) continue;
                    }
                    else
                    {
                        if (progress.IsAllocated(entry.Key) || !TreeAreas.Visible(node, progress)) continue;
                        // A fixed gate is kept only when gates are not free, fewer than GateLimit
                        // gates are taken, and it is openGate. For example, with GatesTaken 1 and
                        // GateLimit 1 every gate is skipped.
                        if (fixedGates.Contains(entry.Key) &&
                            (Tree.FreeGates || gates >= progress.GateLimit || entry.Key != openGate))
                            continue;
                        // A node locked behind mastery unlocks that are neither taken nor pending
                        // is left out, and the failure message then points at the selection.
                        if (node.Size != NodeSize.Cross && node.MasteryUnlocks != null &&
                            !node.MasteryUnlocks.Any(effectiveTaken.Contains))
                        {
                            // Remembered so a failed search reports that the current selection,
                            // not the tree, is blocking the route.
                            result.RestrictedPrerequisites = true;
                            continue;
                        }
                    }

                    // Cross nodes get Expand false. Every other kept node gets Expand true.
                    vertices.Add(entry.Key, new RouteVertex
                    {
                        Id = entry.Key, Expand = node.Size != NodeSize.Cross
                    });
                    // CanQueue is the window's own test. Vertices that fail it stay in the graph
                    // but are not listed as queueable.
                    if (window.CanQueue(node))
                    {
                        queueable.Add(entry.Key);
                        // Queueable nodes without a taken neighbour are handed to the route
                        // search separately.
                        if (!window.CraftMode && !(bool)NeighbourTaken.Invoke(window, new object[] { node }))
                            firstStep.Add(entry.Key);
                    }
                }

                // Craft links are stored one way. Each link is added in both directions, and only
                // when both ends are vertices, so the search never steps onto a filtered node.
                if (window.CraftMode)
                {
                    foreach (KeyValuePair<string, string> edge in CraftTree.Links)
                    {
                        RouteVertex a, b;
                        if (vertices.TryGetValue(edge.Key, out a) && vertices.ContainsKey(edge.Value))
                            a.Next.Add(edge.Value);
                        if (vertices.TryGetValue(edge.Value, out b) && vertices.ContainsKey(edge.Key))
                            b.Next.Add(edge.Key);
                    }
                }
                else
                    foreach (RouteVertex vertex in vertices.Values)
                        vertex.Next.AddRange(Tree.Around(nodes[vertex.Id]).Where(vertices.ContainsKey));

                // The search gets the graph, the queueable ids, the first-step ids, the target and
                // a usability test. The test is the same one the distance lookup uses.
                RouteSearchResult search = RoutePolicy.FindEligible(vertices, queueable, firstStep,
                    target.Id, id => DistanceNodeUsable(window, nodes[id]));
                if (!search.Found)
                {
                    string reason = result.RestrictedPrerequisites
                        ? Words.Get("route.no_route_is_available_from_the_current_selection_select")
                        : Words.Get("route.no_route_satisfies_the_current_connections_and_unlock_conditions");
                    return Failed(result, reason);
                }

                // Ids are mapped back to the current dictionary's Node objects, and each node on
                // the path costs one point. For example, a 4-node path with 3 points left fails
                // with the numbers 4 and 3.
                result.Nodes.AddRange(search.Path.Select(id => nodes[id]));
                result.Points = result.Nodes.Count;
                if (result.Points > points)
                    return Failed(result, string.Format(
                        Words.Get("route.this_route_needs_0_points_1_remain"), result.Points, points));

                // Only the first node that needs a choice is reported, because Queue stops there.
                result.ChoiceNode = result.Nodes.FirstOrDefault(n => NeedsNativeChoice(window, n));
                result.NeedsChoice = result.ChoiceNode != null;
                // An independent copy, so StampMatches can detect any later edit to the Nodes
                // list.
                result.PlannedNodes = result.Nodes.ToArray();
                result.Stamp = CaptureStamp(window, nodes, points);
                result.Success = true;
                return result;
            }
            catch (Exception e)
            {
                // Cause unwraps reflection wrappers, so the message names the real failure.
                return Failed(result, Words.Get("route.could_not_read_the_route") + Cause(e));
            }
        }

        /// <summary>
        /// Snapshots everything Queue must find unchanged. It keeps the node dictionary and path by
        /// reference plus their count. It copies the pending ids in enumeration order, the pending
        /// choices, the held set, and the saved choices of the current mode only; the other mode's
        /// map is left null.
        /// </summary>
        private static RouteStamp CaptureStamp(
            TreeWindow window, IDictionary<string, Node> nodes, int points)
        {
            Progress p = Progress.Current;
            return new RouteStamp
            {
                Frame = Time.frameCount,
                Points = points,
                Source = nodes,
                SourceCount = nodes.Count,
                Path = window.CraftMode ? null : TreePaths.Chosen,
                Pending = ((IEnumerable<string>)PendingAdd.GetValue(window)).ToArray(),
                PendingChoices = new Dictionary<string, int>(
                    (Dictionary<string, int>)PendingChoice.GetValue(window), StringComparer.Ordinal),
                Held = new HashSet<string>(
                    window.CraftMode ? p.Craft.Taken : p.Allocated,
                    StringComparer.Ordinal),
                MainChoices = window.CraftMode ? null : new Dictionary<string, int>(
                    p.Choices, StringComparer.Ordinal),
                CraftChoices = window.CraftMode ? new Dictionary<string, string>(
                    p.Craft.Choice, StringComparer.Ordinal) : null
            };
        }

        /// <summary>
        /// False when either map is null or the counts differ. Otherwise every key must be present
        /// with an equal value. Example: {a:1} against {a:2} fails on the value, and {a:1} against
        /// {b:1} fails on the key.
        /// </summary>
        private static bool SameMap<T>(
            IDictionary<string, T> before, IDictionary<string, T> current)
        {
            if (before == null || current == null || before.Count != current.Count) return false;
            foreach (KeyValuePair<string, T> expected in before)
            {
                T actual;
                if (!current.TryGetValue(expected.Key, out actual) ||
                    !EqualityComparer<T>.Default.Equals(expected.Value, actual)) return false;
            }
            return true;
        }

        /// <summary>
        /// Every condition must hold. The frame must be the planning frame, points must be
        /// unchanged and sufficient, and the dictionary and path must be the same objects. The
        /// plan's node list must still equal its frozen copy and end at Target. Pending ids must
        /// match in the same order. Pending choices, held nodes and the current mode's saved
        /// choices must be equal.
        /// </summary>
        private static bool StampMatches(TreeWindow window, RoutePlan plan)
        {
            RouteStamp s = plan.Stamp;
            Progress p = Progress.Current;
            Dictionary<string, Node> nodes = window.CraftMode ? CraftTree.SearchNodes : Tree.Nodes;
            if (s == null || s.Frame != Time.frameCount ||
                s.Points != (int)PointsLeft.GetValue(window, null) ||
                plan.Points > s.Points || !ReferenceEquals(s.Source, nodes) ||
                s.SourceCount != nodes.Count ||
                !ReferenceEquals(s.Path, window.CraftMode ? null : TreePaths.Chosen) ||
                plan.PlannedNodes == null || plan.Points != plan.PlannedNodes.Length ||
                !plan.Nodes.SequenceEqual(plan.PlannedNodes) ||
                plan.Nodes.Count == 0 || !ReferenceEquals(plan.Nodes[plan.Nodes.Count - 1], plan.Target) ||
                !s.Pending.SequenceEqual((IEnumerable<string>)PendingAdd.GetValue(window)) ||
                !SameMap(s.PendingChoices,
                         (Dictionary<string, int>)PendingChoice.GetValue(window)) ||
                !s.Held.SetEquals(window.CraftMode ? p.Craft.Taken : p.Allocated) ||
                (window.CraftMode ? !SameMap(s.CraftChoices, p.Craft.Choice) :
                                    !SameMap(s.MainChoices, p.Choices)))
                return false;
            // Each planned node must still be the object stored under its Id, which catches a
            // dictionary whose entries were replaced.
            foreach (Node node in plan.PlannedNodes)
            {
                Node source;
                if (!nodes.TryGetValue(node.Id, out source) || !ReferenceEquals(node, source))
                    return false;
            }
            return true;
        }

        // A mastery with something to choose and no option already picked this visit needs the
        // player's own choice in PoV's chooser.
        private static bool NeedsNativeChoice(TreeWindow window, Node node)
        {
            // Two-step masteries and masteries with nothing to choose are excluded. A travel node
            // with a usable choice from this visit is also excluded, because Queue passes that
            // index to QueueWithChoice.
            return node.IsMastery && !Progress.TwoStep(node) && !window.NothingToChoose(node) &&
                   ExistingTravelChoice(window, node) < 0;
        }

        // Distance lookup uses the same node filter as the route search.
        internal static bool DistanceNodeUsable(TreeWindow window, Node node)
        {
            // In craft mode a mastery also needs to be two-step or have a FirstFree slot of zero
            // or more. A node that needs the player's choice is usable only if at least one option
            // can still be picked.
            return (!window.CraftMode || !node.IsMastery || Progress.TwoStep(node) ||
                    Progress.Current.Craft.FirstFree(node, node.Id) >= 0) &&
                   (!NeedsNativeChoice(window, node) || HasAvailableNativeChoice(window, node));
        }

        // A travel option already chosen this visit resolves in Queue through PoV's ordinary
        // queue-with-choice method. A saved permanent choice cannot repeat on the same mastery.
        private static int ExistingTravelChoice(TreeWindow window, Node node)
        {
            // Returns -1 in craft mode, for non-travel nodes and when there are no options.
            if (window.CraftMode || node.Size != NodeSize.Travel || node.Options == null) return -1;
            // The -1 seeds the ref argument. After Invoke, args[1] holds the index written by
            // SessionTravelChoice.
            object[] args = { node, -1 };
            if (!(bool)SessionTravelChoice.Invoke(window, args)) return -1;
            int index = (int)args[1];
            // The returned index must fall inside Options, point at an open option, and not
            // already be taken for this node. Otherwise -1 is returned.
            if (index < 0 || index >= node.Options.Count || node.Options[index] == null ||
                node.Options[index].Closed ||
                (bool)MainOptionTaken.Invoke(window, new object[] { node, index, node.Id })) return -1;
            return index;
        }

        // True when at least one option is open (in craft mode: not broken and working) and
        // not already taken.
        private static bool HasAvailableNativeChoice(TreeWindow window, Node node)
        {
            // The taken-check is chosen by mode. Both are invoked with the node, the option index
            // and the node's Id.
            MethodInfo taken = window.CraftMode ? CraftOptionTaken : MainOptionTaken;
            for (int index = 0; index < node.Options.Count; index++)
            {
                NodeOption option = node.Options[index];
                if (option == null) continue;
                if (window.CraftMode ? (option.Broken || !CraftMasteries.Works(option)) : option.Closed) continue;
                if (!(bool)taken.Invoke(window, new object[] { node, index, node.Id })) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true both when the whole route became pending and when it stopped at a node
        /// needing a choice; plan.NeedsChoice and Notice tell which. It returns false with an error
        /// when it refused or rolled back.
        /// </summary>
        public static bool Queue(TreeWindow window, RoutePlan plan, out string error)
        {
            error = null;
            // These stay null until the snapshot is taken, so failures before that point skip
            // RestorePending because nothing was changed.
            string[] pendingBefore = null;
            Dictionary<string, int> choiceBefore = null;
            try
            {
                string guard = NotReady(window);
                if (guard != null) { error = guard; return false; }
                // A plan made for another Progress or for the other mode is refused outright,
                // before the stamp is compared.
                if (plan == null || !plan.Success || !ReferenceEquals(plan.Owner, Progress.Current) ||
                    plan.CraftMode != window.CraftMode)
                { error = Words.Get("route.select_the_route_again_in_the_current_tree"); return false; }
                // Any change to the selection, tree, points, path or saved choices since planning
                // invalidates the route.
                if (!StampMatches(window, plan))
                { error = Words.Get("route.the_tree_or_pending_selection_changed_review_the_route"); return false; }

                object pending = PendingAdd.GetValue(window);
                Dictionary<string, int> pendingChoices =
                    (Dictionary<string, int>)PendingChoice.GetValue(window);
                // Snapshot taken just before the first change, used by RestorePending if anything
                // throws.
                pendingBefore = ((IEnumerable<string>)pending).ToArray();
                choiceBefore = new Dictionary<string, int>(pendingChoices, StringComparer.Ordinal);
                // Output fields are reset so a retried plan does not report counts or notices from
                // an earlier attempt.
                plan.QueuedCount = 0;
                plan.NeedsChoice = false;
                plan.ChoiceNode = null;
                plan.Notice = null;

                // The constructor throws if another batch is active. That happens inside the try,
                // so the restore path still runs.
                using (PresentationBatch batch = new PresentationBatch(window))
                {
                    // Re-run the game's own queue guard immediately before each node. A node with
                    // an option already picked this visit is queued with it; a node needing the
                    // player's choice stops the route there.
                    foreach (Node node in plan.PlannedNodes)
                    {
                        // A node that can no longer be queued aborts the whole batch by throwing,
                        // which leads to the rollback below.
                        if (!window.CanQueue(node) || node.Broken)
                            throw new InvalidOperationException(Words.Get(
                                "route.a_node_s_conditions_changed_while_preparing_the_route"));
                        if (NeedsNativeChoice(window, node))
                        {
                            plan.NeedsChoice = true;
                            plan.ChoiceNode = node;
                            break;
                        }
                        // A travel choice already made this visit goes through QueueWithChoice.
                        // Other nodes use the plain Queue.
                        int existingChoice = ExistingTravelChoice(window, node);
                        if (existingChoice >= 0) window.QueueWithChoice(node, existingChoice);
                        else window.Queue(node);
                        // Queue returns void; check that the node actually became pending.
                        if (!(bool)PendingContains.Invoke(pending, new object[] { node.Id }))
                            throw new InvalidOperationException(Words.Get("route.pov_declined_the_pending_node_selection"));
                        plan.QueuedCount++;
                    }
                    // Marked complete before Dispose runs, so only a finished loop triggers the
                    // batch refresh. After a throw, Dispose skips the refresh and RestorePending
                    // refreshes instead.
                    batch.Complete();
                }

                if (plan.NeedsChoice)
                {
                    // Nodes before ChoiceNode are already pending at this point; the tooltip is
                    // pinned on the node that is waiting for the choice.
                    window.PinTooltip(plan.ChoiceNode);
                    plan.Notice = Words.Get("route.choose_this_node_s_effect_in_pov_then_request");
                    return true;
                }

                // This is pending selection only. PoV's normal apply path commits it.
                plan.Notice = Words.Get("route.the_route_is_pending_use_pov_s_apply_points");
                return true;
            }
            catch (Exception e)
            {
                try
                {
                    // Restore runs only if the snapshot exists. Its own failure is reported
                    // separately below.
                    if (pendingBefore != null) RestorePending(window, pendingBefore, choiceBefore);
                }
                catch (Exception restoreError)
                {
                    // The restore itself failed, so the window's pending state may be partial. The
                    // message asks for the tree to be reopened.
                    error = Words.Get("route.route_selection_stopped_close_and_reopen_the_tree_to") + Cause(restoreError);
                    if (plan != null) plan.QueuedCount = 0;
                    return false;
                }
                // QueuedCount is zeroed because the rollback removed every node this call queued.
                if (plan != null) plan.QueuedCount = 0;
                error = Words.Get("route.the_route_was_cancelled_and_your_previous_selection_restored") + Cause(e);
                return false;
            }
        }

        // A failed batch closes any pending craft edit, restores the pending selection and
        // choices, then refreshes the tree.
        private static void RestorePending(
            TreeWindow window, string[] addBefore, Dictionary<string, int> choiceBefore)
        {
            // Works on the live collections so the window sees the restored values.
            object pending = PendingAdd.GetValue(window);
            Dictionary<string, int> choices = (Dictionary<string, int>)PendingChoice.GetValue(window);
            Exception closeError = null;
            // A failure closing the craft edit is held back, so the selection is still restored
            // and refreshed before it is rethrown.
            if (window.CraftMode)
            {
                try { CraftClosePending.Invoke(window, null); }
                catch (Exception e) { closeError = e; }
            }
            PendingClear.Invoke(pending, null);
            // Ids are re-added in their original enumeration order, which StampMatches compares
            // with SequenceEqual on later attempts.
            foreach (string id in addBefore)
                PendingInsert.Invoke(pending, new object[] { id });
            choices.Clear();
            foreach (KeyValuePair<string, int> choice in choiceBefore)
                choices.Add(choice.Key, choice.Value);
            // Reset the per-frame guards so the restored selection cannot keep the stale
            // rooted/gate preview.
            RootedFrame.SetValue(window, -1);
            // Setting both frames to -1 means neither guard matches the current frame.
            GatesFrame.SetValue(window, -1);
            if (window.CraftMode)
            {
                // Restored craft ids are marked queued again through CraftQueued with true. Ids
                // missing from CraftTree.Nodes are skipped.
                foreach (string id in addBefore)
                {
                    CraftTree.CNode node;
                    if (CraftTree.Nodes.TryGetValue(id, out node))
                        CraftQueued.Invoke(window, new object[] { node, true });
                }
                RefreshCraft.Invoke(window, null);
                RefreshConfirm.Invoke(window, null);
            }
            else window.Refresh();
            // Rethrown last, so Queue's restore handler reports it after the window is already
            // refreshed.
            if (closeError != null) throw closeError;
        }

        /// <summary>
        /// Reflection wraps a callee's exception in TargetInvocationException, possibly nested. The
        /// loop unwraps to the innermost one so its message is shown.
        /// </summary>
        private static string Cause(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            return e.Message;
        }

        // Marks the window as owned by a route batch while nodes are queued, and refreshes it
        // once when the batch completes.
        private sealed class PresentationBatch : IDisposable
        {
            /// <summary>
            /// Set by the constructor and cleared on the first Dispose, which makes further Dispose
            /// calls do nothing.
            /// </summary>
            private TreeWindow window;
            private bool completed;
            /// <summary>
            /// The owner is static, so at most one batch exists at a time across all windows.
            /// </summary>
            internal PresentationBatch(TreeWindow value)
            {
                if (presentationOwner != null)
                    throw new InvalidOperationException("A route selection is already being prepared.");
                window = value;
                presentationOwner = value;
            }
            internal void Complete() { completed = true; }
            /// <summary>
            /// The owner is released before the refresh, so PresentationDeferred is false for the
            /// window while it refreshes.
            /// </summary>
            public void Dispose()
            {
                TreeWindow host = window;
                if (host == null) return;
                window = null;
                presentationOwner = null;
                if (!completed) return;
                // Craft mode refreshes craft state, the confirm bar and the craft header. The main
                // tree uses a single Refresh.
                if (host.CraftMode) { RefreshCraft.Invoke(host, null); RefreshConfirm.Invoke(host, null); RefreshCraftHeader.Invoke(host, null); }
                else host.Refresh();
            }
        }
        /// <summary>
        /// Non-null only while a PresentationBatch is open.
        /// </summary>
        private static TreeWindow presentationOwner;
        /// <summary>
        /// Compares by reference with the window that owns the open batch; it is false for every
        /// window when no batch is open.
        /// </summary>
        internal static bool PresentationDeferred(TreeWindow window) { return ReferenceEquals(presentationOwner, window); }
    }
}
