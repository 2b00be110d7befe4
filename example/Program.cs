// The host's part, done by hand on the stand-ins: PoV's tree and a character with points, Valheim's local
// player, PoV's tree window open, then the plug-in loaded as BepInEx loads it. It prints the plug-in's log,
// opens the catalogue and prints its rows, then clicks a node three steps away and prints the route.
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

Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "PoVTreeHelperExample", Guid.NewGuid().ToString("N"));
TreePaths.Chosen = new TreePaths.Def { Name = "Warrior", Gate = "gate" };
TreePaths.All.Add(TreePaths.Chosen);
Tree.Add(new Node { Id = "root", Size = NodeSize.Root, Title = "Start" });
Add("gate", NodeSize.Small, "Warrior's gate", Stat.Life, 5, "root");
Add("s1", NodeSize.Small, "Toughness", Stat.Life, 5, "gate");
Add("s2", NodeSize.Small, "Plating", Stat.Armor, 10, "s1");
Add("iron", NodeSize.Notable, "Iron Skin", Stat.Armor, 25, "s2");
Add("s3", NodeSize.Small, "Toughness", Stat.Life, 5, "gate");
Add("mastery", NodeSize.Mastery, "Vigour Mastery", Stat.None, 0, "s3").Options = new List<NodeOption>
{
    new NodeOption { Title = "Second Wind", Text = "+15 Stamina" },
    new NodeOption { Title = "Heavy Hands", Text = "+8 Damage" },
};
var progress = new Progress { Points = 6 };
progress.Allocated.Add("gate");
Progress.Current = progress;
new GameObject("Player").AddComponent<Player>();
TreeWindow window = new GameObject("PoV").AddComponent<TreeWindow>();
window.Open();

new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Frames.Run(2);

CataloguePanel panel = CataloguePanel.Get(window);
var screen = Traverse.Create(panel);
screen.Field("toggle").GetValue<Button>().onClick.Invoke();
Frames.Run(5);
Console.WriteLine("Catalogue: " + screen.Field("status").GetValue<TextMeshProUGUI>().text);
foreach (TextMeshProUGUI row in screen.Field("rowLabels").GetValue<List<TextMeshProUGUI>>().Where(r => r.gameObject.activeInHierarchy))
    Console.WriteLine("  " + row.text.Replace("\n", " / "));
Frames.Run(1, KeyCode.Escape);

window.NodeClicked(Tree.Nodes["iron"], true, false);
Console.WriteLine("Pending: " + string.Join(", ", Traverse.Create(window).Field("pendingAdd").GetValue<PendingSet>()) + "; " + window.ConfirmBar);

static Node Add(string id, NodeSize size, string title, Stat stat, float value, string linkedTo)
{
    var node = Tree.Add(new Node { Id = id, Size = size, Title = title, DisplayCategory = "Warrior" });
    if (stat != Stat.None) node.Mods.Add(new Mod { Stat = stat, Value = value });
    Tree.Link(id, linkedTo);
    return node;
}
