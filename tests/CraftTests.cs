/*
 * Runs the catalogue, routing and distance ranking on a crafting tree registered in CraftTree,
 * after the window is switched or opened in craft mode. The tree has an entry, a chain, a mastery
 * with three options, a hidden node and a node under a second profession key. Node names and
 * category labels come from L.Texts and TreeWords. Craft points and taken nodes live in Me.Craft,
 * and ApplyPoints spends from there.
 */
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using UnityEngine;
using Xunit;

namespace PoVTreePlanner.Tests
{
    public sealed class CraftTests : Host
    {
        /// <summary>
        /// Gives each node x = 100 and y = the id length. A node with no links is registered as an
        /// entry, and the links are made only after the node is added, so every linked id must
        /// already exist.
        /// </summary>
        private static Node Craft(string id, NodeSize size, string title, Stat stat, float value, string prof, params string[] links)
        {
            var node = new Node { Id = id, Size = size, Title = title, Pos = new Vector2(100, id.Length) };
            if (stat != Stat.None) node.Mods.Add(new Mod { Stat = stat, Value = value });
            CraftTree.Add(node, prof, entry: links.Length == 0);
            foreach (string link in links) CraftTree.Link(id, link);
            return node;
        }

        /// <summary>forge (entry) - c1 - c2; c1 - cm (Quick Hands | Lore | Dud) - c3; c2 - secret (unseen); forge - way (road3).</summary>
        private void CraftingTree()
        {
            SkillTree();
            // Five craft points, separate from the skill tree's points.
            Me.Craft.Points = 5;
            Craft("forge", NodeSize.Small, "Forge", Stat.None, 0, "smith");
            Craft("c1", NodeSize.Small, "Hammering", Stat.CraftSpeed, 5, "smith", "forge");
            Craft("c2", NodeSize.Notable, "Smith", Stat.ExtraYield, 1, "smith", "c1");
            // Quick Hands has only a flag, so it lists as "+1 Craft Speed (choice)". Lore lists
            // its +2 Extra Yield line. Dud has neither and gives no row.
            Craft("cm", NodeSize.Mastery, "Smith Mastery", Stat.None, 0, "smith", "c1").Options = new List<NodeOption>
            {
                new NodeOption { Title = "Quick Hands", Flag = Stat.CraftSpeed },
                new NodeOption { Title = "Lore", Lines = new[] { new Mod { Stat = Stat.ExtraYield, Value = 2 } } },
                new NodeOption { Title = "Dud" },
            };
            Craft("c3", NodeSize.Small, "Bargain", Stat.CheaperRecipes, 2, "smith", "cm");
            Craft("secret", NodeSize.Small, "Secret", Stat.Armor, 9, "smith", "c2");
            Craft("way", NodeSize.Small, "Waystone", Stat.Stamina, 1, "road3", "forge");
            // Hidden keeps secret's +9 Armor out of every list.
            CraftTree.Nodes["secret"].Hidden = true;
            // These texts rename c2 to Master Smith and label the smith category as Smithing in
            // the location line.
            L.Texts["craft.node.c2.name"] = "Master Smith";
            TreeWords.Texts["shelf.smith"] = "Smithing";
        }

        [Fact]
        public void CraftCatalogueListsTheCraftingTreeAfterAModeSwitch()
        {
            CraftingTree();
            Load();
            OpenCatalogue();
            // Changing mode closes an open panel. When it reopens, it lists the crafting tree:
            // forge has no mod, secret is hidden and Dud is empty, which leaves six rows,
            // including way's +1 Stamina.
            Window.SetCraftMode(true);
            Frames.Run();
            Assert.False(CataloguePanel.Get(Window).Open);
            OpenCatalogue();

            Assert.Equal(new[] { "+1 Craft Speed (choice)", "+1 Extra Yield", "+1 Stamina", "+2 Cheaper Recipes", "+2 Extra Yield (choice)", "+5 Craft Speed" }, Rows);
            SelectRow("+1 Extra Yield");
            Assert.Equal("Master Smith", Text("detailTitle"));
            Assert.Equal("Smithing · Master Smith\nc2", Text("detailLocation"));

            // With no craft progress, the list empties on refresh and nothing is logged as
            // unreadable.
            Me.Craft = null;
            Window.Refresh();
            Frames.Run(30);
            Assert.Empty(Rows);
            Assert.DoesNotContain("could not be read", Log);
        }

        [Fact]
        public void CraftRouteQueuesAlongCraftLinksAndApplyPointsTakesIt()
        {
            CraftingTree();
            Load(craft: true);
            // Clicking c2 queues c1 and c2 along the craft links. Applying moves both into Taken
            // and spends 2 of the 5 points, leaving 3.
            Window.NodeClicked(CraftTree.SearchNodes["c2"], true, false);

            Assert.Equal(new[] { "c1", "c2" }, Pending);
            Assert.Contains("Queued a 2-point route", Log);
            Window.ApplyPoints();
            Assert.Subset(Me.Craft.Taken, new HashSet<string> { "c1", "c2" });
            Assert.Equal(3, Me.Craft.Points);
        }

        [Fact]
        public void CraftDistancesRankTheRowsAndFollowTheTreesGeneration()
        {
            CraftingTree();
            Load(craft: true);
            OpenCatalogue();
            Press("distanceSortButton");

            // Distances from the entry: c1 is 1, c2 and the mastery's choices are 2, and c3 is 3
            // because it hangs off cm; way under road3 is ranked as having no route.
            Assert.Equal(new[] { "[1 nodes] +5 Craft Speed", "[2 nodes] +1 Craft Speed (choice)", "[2 nodes] +1 Extra Yield",
                "[2 nodes] +2 Extra Yield (choice)", "[3 nodes] +2 Cheaper Recipes", "[no route] +1 Stamina" }, Rows);
            // A node added after load is ranked once the ranking is rebuilt: c4 sits after c3, so
            // it is 4 nodes away.
            Craft("c4", NodeSize.Small, "Tongs", Stat.Armor, 4, "smith", "c3");
            Frames.Run(60);
            Assert.Contains("[4 nodes] +4 Armor", Rows);
        }

        [Fact]
        public void CraftRulesForRoad3UsedAndSwitchedOffOptions()
        {
            CraftingTree();
            // cm2 sits next to forge, shares cm's option list, and is taken with Quick Hands.
            Craft("cm2", NodeSize.Mastery, "Smith Mastery", Stat.None, 0, "smith", "forge").Options = CraftTree.SearchNodes["cm"].Options;
            Me.Craft.Taken.Add("cm2");
            Me.Craft.Choice["cm2"] = "Quick Hands";
            Load(craft: true);

            // A Small node under road3 is refused; once it is a Travel node, the same plan costs 1
            // point.
            Assert.StartsWith("No route satisfies", RoutePlanner.Plan(Window, CraftTree.SearchNodes["way"]).Error);
            CraftTree.Nodes["way"].Size = NodeSize.Travel;
            Assert.Equal(1, RoutePlanner.Plan(Window, CraftTree.SearchNodes["way"]).Points);

            OpenCatalogue();
            // Quick Hands is used on cm2, so the unallocated view drops it, while the allocated
            // view lists it until CraftMasterySwitches marks it switched off.
            Assert.DoesNotContain(Rows, r => r.Contains("Craft Speed (choice)"));
            Press("allocatedButton");
            Assert.Equal(new[] { "+1 Craft Speed (choice)" }, Rows);
            CraftMasterySwitches.Switched.Add(CraftTree.SearchNodes["cm"].Options[0]);
            Window.Refresh();
            Frames.Run(30);
            Assert.Empty(Rows);

            // cm3 is not a node of the crafting tree; only its recorded choice of Lore is added.
            // With both Quick Hands and Lore recorded as chosen, the route to c3 through cm is
            // refused.
            Me.Craft.Taken.Add("cm3");
            Me.Craft.Choice["cm3"] = "Lore";
            Assert.StartsWith("No route satisfies", RoutePlanner.Plan(Window, CraftTree.SearchNodes["c3"]).Error);
        }
    }
}
