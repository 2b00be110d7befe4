/*
 * Tests route queuing from tree clicks and from the catalogue, the shortest path search in
 * RoutePolicy, how masteries stop or pass a route, the message for each refusal, and a rollback
 * when PoV declines a node. Pending reads the window's private pendingAdd set, and State reaches
 * its other private fields.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree;
using PassiveTree.UI;
using Xunit;

namespace PoVTreePlanner.Tests
{
    public sealed class RoutingTests : Host
    {
        private Node N(string id) => Tree.Nodes[id];
        private Traverse State => Traverse.Create(Window);

        [Fact]
        public void ClickOnAFarNodeQueuesTheRouteAndApplyPointsCommitsIt()
        {
            SkillTree();
            Load();
            // With gate held, iron needs a1, a2 and iron: 3 points. Applying leaves 6 − 3 = 3.
            Window.NodeClicked(N("iron"), true, false);

            Assert.Equal(new[] { "a1", "a2", "iron" }, Pending);
            Assert.Contains("[Center] Queued a 3-point route. Confirm with Apply points.", Log);
            Window.ApplyPoints();
            Assert.Subset(Me.Allocated, new HashSet<string> { "a1", "a2", "iron" });
            Assert.Equal(3, Me.Points);
        }

        [Fact]
        public void CatalogueRouteQueuesTheSelectedNodeAndCentresTheTree()
        {
            SkillTree();
            Load();
            OpenCatalogue();
            SelectRow("+25 Armor");
            // Routing from the catalogue queues the same three nodes, closes the panel and centres
            // the window on iron.
            Press("route");

            Assert.Equal(new[] { "a1", "a2", "iron" }, Pending);
            Assert.False(CataloguePanel.Get(Window).Open);
            Assert.Equal(N("iron").Pos, Window.Centre);
            Assert.Contains("Queued a 3-point route", Log);
        }

        [Fact]
        public void ClicksPoVCanTakeAreLeftToPoV()
        {
            SkillTree();
            Load();
            // None of these clicks queue anything: one with the other flags, one in respec mode,
            // and one with auto-routing off.
            Window.NodeClicked(N("iron"), false, true);
            Window.RespecMode = true;
            Window.NodeClicked(N("iron"), true, false);
            Window.RespecMode = false;
            Plugin.AutoRouteOnClick.Value = false;
            Window.NodeClicked(N("iron"), true, false);
            Assert.Empty(Pending);
            Plugin.AutoRouteOnClick.Value = true;
            // a1 is a neighbour of the held gate, so it gets queued with no route message.
            Window.NodeClicked(N("a1"), true, false);
            Assert.Equal(new[] { "a1" }, Pending);
            Assert.DoesNotContain("Queued", Log);
        }

        [Fact]
        public void RoutePolicyFindsTheShortestEligiblePath()
        {
            var graph = new Dictionary<string, RouteVertex>();
            void Link(string a, string b)
            {
                foreach (string id in new[] { a, b })
                    if (!graph.ContainsKey(id)) graph[id] = new RouteVertex { Id = id };
                graph[a].Next.Add(b);
                graph[b].Next.Add(a);
            }
            // s reaches t through x or y in two steps, and t2 through x in two steps or through a
            // and b in three.
            Link("s", "y"); Link("s", "x"); Link("x", "t"); Link("y", "t"); Link("s", "a"); Link("a", "b"); Link("b", "t2"); Link("x", "t2");

            // The two paths to t are equally short, and Find returns the one through x; excluding
            // x gives the y path, and for t2 the three-step path.
            Assert.Equal(new[] { "s", "x", "t" }, RoutePolicy.Find(graph, new[] { "s" }, null, "t").Path);
            Assert.Equal(new[] { "s", "y", "t" }, RoutePolicy.FindEligible(graph, new[] { "s" }, null, "t", id => id != "x").Path);
            Assert.Equal(new[] { "s", "a", "b", "t2" }, RoutePolicy.FindEligible(graph, new[] { "s" }, null, "t2", id => id != "x").Path);
            var seeds = new HashSet<string> { "s" };
            // Listing s in the third argument stops routes passing through it, so t is not found,
            // but s alone is still a one-node path.
            Assert.False(RoutePolicy.Find(graph, new[] { "s" }, seeds, "t").Found);
            Assert.Equal(new[] { "s" }, RoutePolicy.Find(graph, new[] { "s" }, seeds, "s").Path);
        }

        [Fact]
        public void AMasteryToChooseStopsTheRouteAndTravelOrTwoStepNodesPassThrough()
        {
            SkillTree();
            Load();
            Window.NodeClicked(N("b2"), true, false);
            // The mastery has no chosen option, so the route stops at b1, and its tooltip is
            // pinned for a choice.
            Assert.Equal(new[] { "b1" }, Pending);
            Assert.Same(N("mastery"), Window.Tooltip);
            Assert.True(Window.TooltipPinned);
            Assert.Contains("[Center] Choose this node's effect in PoV, then request the route again.", Log);

            Window.Open();
            N("mastery").Size = NodeSize.Travel;
            // As a Travel node, the mastery is passed through with the option chosen beforehand
            // (1) kept pending.
            Window.ChooseOption(N("mastery"), 1);
            Window.NodeClicked(N("b2"), true, false);
            Assert.Equal(new[] { "b1", "mastery", "b2" }, Pending);
            Assert.Equal(1, Window.PendingChoiceOf("mastery"));

            Window.Open();
            N("mastery").Size = NodeSize.Mastery;
            // A two-step mastery is also passed through, but it carries no choice, so the result
            // is -1.
            N("mastery").TwoStep = true;
            Window.NodeClicked(N("b2"), true, false);
            Assert.Equal(new[] { "b1", "mastery", "b2" }, Pending);
            Assert.Equal(-1, Window.PendingChoiceOf("mastery"));
        }

        /// <summary>
        /// Each case applies a change, expects SelectRoute to refuse with a message starting as
        /// given, checks that a1 is still the only pending node, and then undoes the change.
        /// </summary>
        private void Refused(string message, Node target, Action change, Action undo)
        {
            change();
            Assert.False(Plugin.SelectRoute(Window, target, out string said, out _));
            Assert.StartsWith(message, said);
            Assert.Equal(new[] { "a1" }, Pending);
            undo();
        }

        [Fact]
        public void EveryRefusalSaysWhyAndKeepsTheSelection()
        {
            // Three points with a1 pending leave 2 free, which is exactly the a2 and iron route.
            SkillTree(points: 3);
            Load();
            Window.NodeClicked(N("a1"), true, false);

            Refused("No points remain", N("iron"), () => Me.Points = 1, () => Me.Points = 3);
            Refused("This node is already allocated or pending", N("a1"), () => { }, () => { });
            Refused("Choose your starting path", N("iron"), () => TreePaths.Chosen = null, () => TreePaths.Chosen = TreePaths.All[0]);
            Refused("No route satisfies", N("iron"), () => TreeAreas.Hidden.Add("a2"), () => TreeAreas.Hidden.Clear());
            Refused("No route is available from the current selection", N("iron"), () => N("iron").MasteryUnlocks = new List<string> { "mastery" }, () => N("iron").MasteryUnlocks = null);
            // With 2 points, a1 takes 1, so the route's 2 points find only 1 remaining.
            Refused("This route needs 2 points; 1 remain.", N("iron"), () => Me.Points = 2, () => Me.Points = 3);
            Refused("Apply or cancel pending refunds", N("iron"), () => State.Field("switchOpt").GetValue<Dictionary<string, int>>()["mastery"] = 0,
                () => State.Field("switchOpt").GetValue<Dictionary<string, int>>().Clear());
            Refused("Wait for the tree to finish loading", N("iron"), () => State.Field("applyingBatch").SetValue(true), () => State.Field("applyingBatch").SetValue(false));

            RoutePlan plan = RoutePlanner.Plan(Window, N("iron"));
            Assert.True(plan.Success);
            // Changing a choice after planning makes the plan stale, so Queue refuses it and the
            // pending set stays as it was.
            Me.Choices["mastery"] = 0;
            Assert.False(RoutePlanner.Queue(Window, plan, out string error));
            Assert.StartsWith("The tree or pending selection changed", error);
            Assert.Equal(new[] { "a1" }, Pending);
        }

        /// <summary>
        /// As a Harmony prefix, returning false skips TreeWindow.Queue for a2 alone and lets every
        /// other node through.
        /// </summary>
        private static bool Decline(Node node) => node.Id != "a2";

        [Fact]
        public void AFailedQueueRestoresThePreviousSelection()
        {
            SkillTree();
            Load();
            Window.NodeClicked(N("b1"), true, false);
            var harmony = new Harmony("tests.decline");
            harmony.Patch(AccessTools.Method(typeof(TreeWindow), "Queue"), new HarmonyMethod(typeof(RoutingTests), nameof(Decline)));
            try
            {
                // The mastery's choice is queued while the prefix is active, since only a2 is
                // declined.
                Window.ChooseOption(N("mastery"), 0);
                Assert.Equal(new[] { "b1", "mastery" }, Pending);
                Window.NodeClicked(N("iron"), true, false);
            }
            finally { harmony.UnpatchAll(harmony.Id); }

            // The route to iron fails at a2, so b1 and the mastery with choice 0 are restored and
            // the reason is shown.
            Assert.Equal(new[] { "b1", "mastery" }, Pending);
            Assert.Equal(0, Window.PendingChoiceOf("mastery"));
            Assert.Contains("The route was cancelled and your previous selection restored: PoV declined the pending node selection.", Log);
        }
    }
}
