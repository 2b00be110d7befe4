/*
 * Checks the distance sort: rows are ranked by how many nodes their nearest node needs, the
 * setting is saved, and DistanceRanking.DistanceTo agrees with RoutePlanner.Plan for every node. A
 * changed pending selection rebuilds the ranking, and a failed calculation falls back to the
 * default order with a status message.
 */
using System.IO;
using System.Linq;
using PassiveTree;
using UnityEngine;
using Xunit;

namespace PoVTreePlanner.Tests
{
    public sealed class DistanceTests : Host
    {
        [Fact]
        public void SortByDistanceRanksTheRowsByTheNodesTheyNeed()
        {
            SkillTree();
            Load();
            OpenCatalogue();
            Press("distanceSortButton");

            // a1 or b1 is 1 node past the held gate, a2 and the mastery are 2, and iron and b2 are
            // 3, b2 being reached through the mastery.
            Assert.Equal(new[] { "[1 nodes] +5 Life  ×2", "[2 nodes] +1 Heavy Hands (choice)", "[2 nodes] +1 Second Wind (choice)",
                "[2 nodes] +10 Armor", "[3 nodes] +25 Armor", "[3 nodes] +3 Damage" }, Rows);
            Assert.Contains("SortByDistance = true", File.ReadAllText(Loaded.Config.ConfigFilePath));
            SelectRow("+25 Armor");
            // The detail for iron repeats its distance, 3 nodes.
            Assert.Contains("Additional connections: 3 nodes", Text("detailBody"));
        }

        [Fact]
        public void DistancesAreTheRoutesPointsWithFreeNodesAsTerminalSeeds()
        {
            SkillTree(points: 20);
            Add("island", NodeSize.Small, "Island", Stat.Life, 1);
            Add("shore", NodeSize.Small, "Shore", Stat.Life, 1, "island");
            // island has no links, and shore hangs only off island; cross is a Cross node off
            // iron, with beyond behind it.
            Add("cross", NodeSize.Cross, "Crossing", Stat.Armor, 1, "iron");
            Add("beyond", NodeSize.Small, "Beyond", Stat.Armor, 1, "cross");
            // A free node works as a terminal seed: it costs 1 to reach, but routes do not
            // continue past it, so shore stays unreachable.
            TreeAreas.FreeNodes.Add("island");
            Load();
            var ranking = new DistanceRanking();
            var work = ranking.Build(Window);
            // Build hands back stepwise work; draining it here finishes the ranking without
            // running frames.
            while (work.MoveNext()) { }

            Assert.True(ranking.Success, ranking.Error);
            foreach (Node node in Tree.Nodes.Values)
            {
                RoutePlan plan = RoutePlanner.Plan(Window, node);
                // This is the rule the ranking must match: allocated nodes are 0, a successful
                // plan gives its points, and a failed plan gives int.MaxValue.
                int expected = Me.IsAllocated(node.Id) ? 0 : plan.Success ? plan.Points : int.MaxValue;
                Assert.True(expected == ranking.DistanceTo(node.Id), node.Id + ": " + expected + " != " + ranking.DistanceTo(node.Id));
            }
            Assert.Equal(1, ranking.DistanceTo("island"));
            Assert.Equal(int.MaxValue, ranking.DistanceTo("shore"));
            Assert.Equal(int.MaxValue, ranking.DistanceTo("beyond"));
        }

        [Fact]
        public void AChangedSelectionDropsTheRankingAndAFailedOneKeepsTheDefaultOrder()
        {
            SkillTree();
            Load();
            OpenCatalogue();
            Press("distanceSortButton");
            Window.NodeClicked(Tree.Nodes["a1"], true, false);
            Frames.Run(30);
            // With a1 pending, distances are counted from the selection, so a2's +10 Armor drops
            // to 1 node.
            Assert.Contains("[1 nodes] +10 Armor", Rows);

            // Without a chosen path the calculation fails; the status says so, and the rows return
            // to the default order.
            TreePaths.Chosen = null;
            Window.Refresh();
            Frames.Run(30);
            Assert.StartsWith("Distance calculation failed; using the default order.", Text("status"));
            Assert.Equal("+1 Heavy Hands (choice)", Rows[0]);
        }
    }
}
