/*
 * Drives the effects catalogue panel through the Host helpers. Each test builds the small Warrior
 * tree, loads the plug-in, presses the tree window's toggle and reads the active row labels and
 * the panel's private text fields. Covered here: the unallocated and allocated views, the filters,
 * search and paging, the name view and its config setting, mastery options that are taken or
 * pending, muted and granted nodes, and the events that close only the panel.
 */
using System.IO;
using System.Linq;
using PassiveTree;
using UnityEngine;
using Xunit;

namespace PoVTreePlanner.Tests
{
    public sealed class CatalogueTests : Host
    {
        [Fact]
        public void UnallocatedViewGroupsEffectsAndShowsTheirNodes()
        {
            SkillTree();
            Load();
            OpenCatalogue();

            // Six effects: a1 and b1 both give +5 Life, so they merge into one row marked ×2. The
            // gate's +5 Stamina is held, so it is left out. The two mastery options appear as "+1
            // title (choice)" rows.
            Assert.Equal(new[] { "+1 Heavy Hands (choice)", "+1 Second Wind (choice)", "+10 Armor", "+25 Armor", "+3 Damage", "+5 Life  ×2" }, Rows);
            Assert.StartsWith("6 effects, 6 shown", Text("status"));
            SelectRow("+5 Life");
            Assert.Equal("Toughness", Text("detailTitle"));
            // The category's bold tags are stripped, the node title follows, and the node id goes
            // on the second line; nextTarget then steps from a1 to b1, the other node with the
            // same effect.
            Assert.Equal("Warrior · Toughness\na1", Text("detailLocation"));
            Press("nextTarget");
            Assert.Equal("Warrior · Toughness\nb1", Text("detailLocation"));
            // Showing a node closes the panel, centres the window on that node's position and
            // leaves its tooltip unpinned.
            Press("showNodeButton");
            Assert.False(CataloguePanel.Get(Window).Open);
            Assert.Equal(Tree.Nodes["b1"].Pos, Window.Centre);
            Assert.Same(Tree.Nodes["b1"], Window.Tooltip);
            Assert.False(Window.TooltipPinned);
        }

        [Fact]
        public void AllocatedViewListsHeldEffectsAndPinsTheirTooltip()
        {
            SkillTree();
            Me.Allocated.Add("a1");
            // The gate plus a1 are held, and iron counts through FreeByAffix, which gives the
            // three allocated rows asserted below.
            Me.FreeByAffix.Add("iron");
            Load();
            OpenCatalogue();
            Press("allocatedButton");

            Assert.Equal(new[] { "+25 Armor", "+5 Life", "+5 Stamina" }, Rows);
            SelectRow("+25 Armor");
            // Iron is held without being allocated, so its detail says another effect grants it,
            // and the route button turns into Details, which pins the tooltip instead of queuing.
            Assert.Contains("granted by another effect", Text("detailBody"));
            Assert.Equal("Details", Label(Ui<UnityEngine.UI.Button>("route")));
            Press("route");
            Assert.False(CataloguePanel.Get(Window).Open);
            Assert.Same(Tree.Nodes["iron"], Window.Tooltip);
            Assert.True(Window.TooltipPinned);
        }

        [Fact]
        public void FiltersSearchViewsAndPages()
        {
            SkillTree();
            // Four more Stamina nodes with values 10 to 13 make ten effect rows; the first page
            // shows seven of them, hence "1 / 2".
            for (int i = 0; i < 4; i++) Add("extra" + i, NodeSize.Small, "Extra " + i, Stat.Stamina, 10 + i, "a1");
            Load();
            OpenCatalogue();

            Assert.Equal(7, Rows.Length);
            Assert.Equal("1 / 2", Text("pageText"));
            var filters = Ui<System.Collections.Generic.List<UnityEngine.UI.Button>>("filterButtons");
            // The second filter leaves only the notable iron's row, and the third leaves only the
            // two mastery options.
            Press(filters[1]);
            Assert.Equal(new[] { "+25 Armor" }, Rows);
            Press(filters[2]);
            Assert.Equal(2, Rows.Length);
            Assert.All(Rows, r => Assert.EndsWith("(choice)", r));
            Press(filters[0]);
            // The search matches node ids as well as text: "b2" finds Grip's +3 Damage once a
            // frame has run.
            Ui<TMPro.TMP_InputField>("search").text = "b2";
            Frames.Run();
            Assert.Equal(new[] { "+3 Damage" }, Rows);
            Ui<TMPro.TMP_InputField>("search").text = "";

            // The name view lists node titles alphabetically. Its first page holds seven of the
            // ten titles, because Plating, Second Wind and Toughness fall on page two.
            Press("nameViewButton");
            Assert.Equal(new[] { "Extra 0", "Extra 1", "Extra 2", "Extra 3", "Grip", "Heavy Hands (choice)", "Iron Skin" }, Rows);
            string file = Loaded.Config.ConfigFilePath;
            Assert.Contains("EffectContentView = false", File.ReadAllText(file));
            // Editing the saved file and reloading the config switches back to the effect view on
            // the next frame, so the panel follows outside config changes.
            File.WriteAllText(file, File.ReadAllText(file).Replace("EffectContentView = false", "EffectContentView = true"));
            Loaded.Config.Reload();
            Frames.Run();
            Assert.Equal("+1 Heavy Hands (choice)", Rows[0]);
        }

        [Fact]
        public void OccupiedAndPendingOptionsAreLeftOut()
        {
            SkillTree();
            Node other = Add("mastery2", NodeSize.Mastery, "Vigour Mastery", Stat.None, 0, "gate");
            // Sharing the list makes mastery2 offer the same two options. Mastery2 is taken with
            // option 0, so Second Wind is occupied, while Heavy Hands can still go on either
            // mastery, hence ×2.
            other.Options = Tree.Nodes["mastery"].Options;
            Me.Allocated.UnionWith(new[] { "b1", "mastery2" });
            Me.Choices["mastery2"] = 0;
            Load();
            OpenCatalogue();

            Assert.DoesNotContain(Rows, r => r.Contains("Second Wind"));
            Assert.Contains("+1 Heavy Hands  ×2 (choice)", Rows);
            // Queuing Heavy Hands on mastery leaves it pending there, so only mastery2's copy
            // stays listed; 30 frames give the list time to rebuild.
            Window.ChooseOption(Tree.Nodes["mastery"], 1);
            Frames.Run(30);
            Assert.Contains("+1 Heavy Hands (choice)", Rows);
            SelectRow("Heavy Hands");
            // The remaining row belongs to mastery2, so the button reads Choices and pins that
            // node's tooltip rather than routing.
            Assert.Equal("Choices", Label(Ui<UnityEngine.UI.Button>("route")));
            Press("route");
            Assert.Same(other, Window.Tooltip);
            Assert.True(Window.TooltipPinned);
        }

        [Fact]
        public void GrantedAndMutedNodesInTheAllocatedView()
        {
            SkillTree();
            Me.Allocated.UnionWith(new[] { "a1", "a2", "b1", "mastery" });
            Me.Choices["mastery"] = 1;
            // a1, a2 and the mastery are muted, and a2 is also granted, so the allocated view
            // keeps a2's +10 Armor, drops a1's Life and the chosen Heavy Hands, and leaves +5 Life
            // located at b1 only.
            Me.AreaFx.Muted.UnionWith(new[] { "a1", "a2", "mastery" });
            Me.AreaFx.Granted.Add("a2");
            Load();
            OpenCatalogue();
            Press("allocatedButton");

            Assert.Equal(new[] { "+10 Armor", "+5 Life", "+5 Stamina" }, Rows);
            SelectRow("+5 Life");
            Assert.Equal("Warrior · Toughness\nb1", Text("detailLocation"));
        }

        [Fact]
        public void EscapeAndTreeChangesCloseOnlyThePanel()
        {
            SkillTree();
            Load();
            OpenCatalogue();
            // Escape closes the panel but leaves the tree window open.
            Frames.Run(1, KeyCode.Escape);
            Assert.False(CataloguePanel.Get(Window).Open);
            Assert.True(PassiveTree.UI.TreeWindow.IsOpen);

            OpenCatalogue();
            // Swapping in a different Progress object closes the panel on the next frame, and
            // closing the window closes it at once.
            Progress.Current = new Progress();
            Frames.Run();
            Assert.False(CataloguePanel.Get(Window).Open);
            Progress.Current = Me;
            OpenCatalogue();
            Window.Close();
            Assert.False(CataloguePanel.Get(Window).Open);

            Window.Open();
            // With the catalogue switched off, the toggle button is hidden and Escape reaches the
            // tree window, which closes.
            Plugin.CatalogueEnabled.Value = false;
            Frames.Run();
            Assert.False(Ui<UnityEngine.UI.Button>("toggle").gameObject.activeSelf);
            Frames.Run(1, KeyCode.Escape);
            Assert.False(PassiveTree.UI.TreeWindow.IsOpen);
        }
    }
}
