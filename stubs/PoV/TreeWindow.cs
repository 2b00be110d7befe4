// Stand-in for PoV's passive tree window (PassiveTree.UI.TreeWindow): PoV's pending selection and the rules
// that let a node be queued, in the skill tree and the crafting tree, plus the few actions a player takes
// (open, close, click a node, choose an option, Apply points). Nothing is drawn: the view is plain state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree.UI
{
    /// <summary>PoV's pending nodes, in the order they were queued.</summary>
    public sealed class PendingSet : IEnumerable<string>
    {
        private readonly List<string> ids = new List<string>();
        public int Count => ids.Count;
        public bool Contains(string id) => ids.Contains(id);
        public bool Add(string id) { if (Contains(id)) return false; ids.Add(id); return true; }
        public bool Remove(string id) => ids.Remove(id);
        public void Clear() => ids.Clear();
        public IEnumerator<string> GetEnumerator() => ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class TreeWindow : MonoBehaviour
    {
        public static TreeWindow Instance;
        private static int escFrame = -1;
        private bool open;
        private GameObject canvas;
        private Progress bound;
        private readonly PendingSet pendingAdd = new PendingSet();
        private readonly Dictionary<string, int> pendingChoice = new Dictionary<string, int>();
        private readonly HashSet<string> refundSel = new HashSet<string>();
        private readonly HashSet<string> refundOpt = new HashSet<string>();
        private readonly Dictionary<string, int> switchOpt = new Dictionary<string, int>();
        private readonly HashSet<string> pendingAreas = new HashSet<string>();
        private bool applyingBatch, craftBuilding;
        private int rootedPFrame = -1, gatesFrame = -1, gatesAfter;
        private readonly HashSet<string> rootedPending = new HashSet<string>();
        private HashSet<string> craftTaken = new HashSet<string>();
        private Dictionary<string, List<string>> craftAdj = new Dictionary<string, List<string>>();
        private readonly HashSet<string> craftLit = new HashSet<string>();
        private readonly Dictionary<string, int> travelVisit = new Dictionary<string, int>();

        public static bool IsOpen => Instance && Instance.open;
        public bool CraftMode { get; private set; }
        public bool RespecMode { get; set; }
        public Transform Root => canvas ? canvas.transform : null;
        public bool Ready => open && bound != null && !applyingBatch && !craftBuilding && (!CraftMode || CraftTree.Loaded);
        private int PendingPointsLeft => (CraftMode ? bound.Craft.Points : bound.Points) - pendingAdd.Count;

        // What the player sees: the tooltip, whether it is pinned, the tree's centre, the confirm bar.
        public Node Tooltip { get; private set; }
        public bool TooltipPinned { get; private set; }
        public Vector2 Centre { get; private set; }
        public string ConfirmBar { get; private set; } = "";

        private void Awake() => Instance = this;

        /// <summary>The player opens the tree window, in the skill tree or the crafting tree.</summary>
        public void Open(bool craft = false)
        {
            if (!canvas) BuildCanvas();
            canvas.SetActive(true);
            open = true;
            travelVisit.Clear();
            Bind(Progress.Current);
            SetCraftMode(craft);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildCanvas()
        {
            canvas = new GameObject("TreeCanvas");
            canvas.transform.SetParent(transform);
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920, 1080);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (open && Input.GetKeyDown(KeyCode.Escape) && escFrame != Time.frameCount) Close();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            open = false;
            if (canvas) canvas.SetActive(false);
            HideTooltip();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCraftMode(bool on)
        {
            CraftMode = on;
            ClearPending();
            if (on) RefreshCraftStateNow();
            Refresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Bind(Progress progress)
        {
            bound = progress;
            ClearPending();
            Refresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            rootedPFrame = gatesFrame = -1;
            RefreshConfirmBar();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshConfirmBar() => ConfirmBar = pendingAdd.Count == 0 ? "" : "Apply points (" + pendingAdd.Count + ")";

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CraftHeader() => ConfirmBar = PendingPointsLeft + " crafting points left" + (pendingAdd.Count == 0 ? "" : "; Apply points (" + pendingAdd.Count + ")");

        private void RefreshCraftState() => RefreshCraftStateNow();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshCraftStateNow()
        {
            craftTaken = new HashSet<string>(bound?.Craft.Taken ?? Enumerable.Empty<string>());
            craftAdj = new Dictionary<string, List<string>>();
            foreach (KeyValuePair<string, string> link in CraftTree.Links)
            {
                Adjacent(link.Key).Add(link.Value);
                Adjacent(link.Value).Add(link.Key);
            }
            rootedPFrame = -1;
        }

        private List<string> Adjacent(string id) => craftAdj.TryGetValue(id, out List<string> list) ? list : craftAdj[id] = new List<string>();

        private void ClearPending()
        {
            pendingAdd.Clear();
            pendingChoice.Clear();
            craftLit.Clear();
            rootedPFrame = gatesFrame = -1;
        }

        public bool IsPending(string id) => pendingAdd.Contains(id);
        public int PendingChoiceOf(string id) => pendingChoice.TryGetValue(id, out int index) ? index : -1;
        public void ShowTooltip(Node node) { Tooltip = node; TooltipPinned = false; }
        public void PinTooltip(Node node) { Tooltip = node; TooltipPinned = true; }
        public void HideTooltip() { Tooltip = null; TooltipPinned = false; }
        public void FocusSearch(bool focus) { } // the stand-in has no search box of its own
        private void ShowAt(Vector2 position, float zoom) => Centre = position;

        private List<Node> CraftSearchSource() =>
            CraftTree.SearchNodes.Values.Where(n => CraftTree.Nodes.TryGetValue(n.Id, out CraftTree.CNode c) && CraftSeen(c)).ToList();

        private string CraftShelf(string id) => CraftTree.Nodes.TryGetValue(id, out CraftTree.CNode c) ? TreeWords.Say("shelf." + c.Prof) : "";
        private bool CraftSeen(CraftTree.CNode node) => !node.Hidden;

        private bool CraftHeldOrPending(string id) =>
            craftTaken.Contains(id) || pendingAdd.Contains(id) || CraftTree.Nodes.TryGetValue(id, out CraftTree.CNode c) && c.Entry;

        private void CraftQueued(CraftTree.CNode node, bool queued)
        {
            if (queued) craftLit.Add(node.Id);
            else craftLit.Remove(node.Id);
        }

        private void CraftClosePending() => craftLit.Clear();

        // Pending nodes joined to a held node through other pending nodes; worked out once a frame.
        private HashSet<string> RootedPending()
        {
            if (rootedPFrame == Time.frameCount) return rootedPending;
            rootedPFrame = Time.frameCount;
            rootedPending.Clear();
            var queue = new Queue<string>(CraftMode ? craftTaken.Concat(CraftTree.Nodes.Values.Where(c => c.Entry).Select(c => c.Id)) : bound.Allocated);
            while (queue.Count > 0)
                foreach (string next in Neighbours(queue.Dequeue()))
                    if (pendingAdd.Contains(next) && rootedPending.Add(next)) queue.Enqueue(next);
            return rootedPending;
        }

        private IEnumerable<string> Neighbours(string id)
        {
            if (CraftMode) return craftAdj.TryGetValue(id, out List<string> links) ? links : Enumerable.Empty<string>();
            return Tree.Nodes.TryGetValue(id, out Node node) && node.Size != NodeSize.Cross ? node.Links : Enumerable.Empty<string>();
        }

        // A held node, or a pending one joined to the held ones, beside this node; a cross ends its path.
        private bool NeighbourTaken(Node node)
        {
            HashSet<string> rooted = RootedPending();
            return node.Links.Any(id => Tree.Nodes.TryGetValue(id, out Node n) && n.Size != NodeSize.Cross && (bound.IsAllocated(id) || rooted.Contains(id)));
        }

        public int GatesAfterPending()
        {
            if (gatesFrame != Time.frameCount)
            {
                gatesAfter = bound.GatesTaken + pendingAdd.Count(Tree.IsGate);
                gatesFrame = Time.frameCount;
            }
            return gatesAfter;
        }

        public bool CanQueue(Node node)
        {
            if (node == null || node.Broken || bound == null || !open || PendingPointsLeft <= 0 || IsPending(node.Id)) return false;
            if (CraftMode)
                return CraftTree.Nodes.TryGetValue(node.Id, out CraftTree.CNode c) && !c.Entry && !craftTaken.Contains(c.Id) && CraftSeen(c) &&
                    !bound.Craft.MasteredAccess(c.Id) && (c.Prof != "road3" || c.Size == NodeSize.Travel || c.Size == NodeSize.Mastery) &&
                    Neighbours(c.Id).Any(id => CraftTree.Nodes.TryGetValue(id, out CraftTree.CNode n) && n.Size != NodeSize.Cross && CraftHeldOrPending(id));
            if (node.Size == NodeSize.Root || bound.IsAllocated(node.Id) || !TreeAreas.Visible(node, bound) || TreePaths.Chosen == null) return false;
            string gate = TreePaths.GateOf(TreePaths.Chosen);
            if (Tree.IsGate(node.Id) && (Tree.FreeGates || node.Id != gate || !Progress.FreeAllocation && GatesAfterPending() >= bound.GateLimit)) return false;
            if (Tree.FreeGates && bound.GatesTaken == 0 && node.Links.Any(id => Tree.IsGate(id) && id != gate && !bound.JewelGates.Contains(id)) &&
                !node.Links.Any(id => pendingAdd.Contains(id) || id != "root" && bound.IsAllocated(id)) && !node.Links.Contains(gate)) return false;
            if (node.Size != NodeSize.Cross && node.MasteryUnlocks != null && !node.MasteryUnlocks.Any(id => IsPending(id) || bound.IsAllocated(id))) return false;
            return Progress.FreeAllocation || NeighbourTaken(node) || TreeAreas.FreeAllocatable(bound, node);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Queue(Node node)
        {
            if (!CanQueue(node)) return;
            pendingAdd.Add(node.Id);
            Queued(node);
        }

        public void QueueWithChoice(Node node, int option)
        {
            if (!CanQueue(node) || node.Options == null || option < 0 || option >= node.Options.Count) return;
            pendingAdd.Add(node.Id);
            pendingChoice[node.Id] = option;
            Queued(node);
        }

        private void Queued(Node node)
        {
            rootedPFrame = gatesFrame = -1;
            if (!CraftMode) { Refresh(); return; }
            CraftQueued(CraftTree.Nodes[node.Id], true);
            RefreshCraftState();
            RefreshConfirmBar();
            CraftHeader();
        }

        public bool NothingToChoose(Node node)
        {
            for (int i = 0; node.Options != null && i < node.Options.Count; i++)
            {
                NodeOption option = node.Options[i];
                if (option == null) continue;
                if (CraftMode ? !option.Broken && CraftMasteries.Works(option) && !CraftOptionTaken(node, i, node.Id)
                              : !option.Closed && !MainOptionTaken(node, i, node.Id)) return false;
            }
            return true;
        }

        // An option chosen on another node, held or pending, is taken.
        private bool MainOptionTaken(Node node, int index, string id)
        {
            NodeOption option = node.Options[index];
            return bound.MasteryOptionSelected(id, index) ||
                   pendingChoice.Any(p => p.Key != id && Tree.OptionAt(Tree.Nodes, p.Key, p.Value) == option);
        }

        private bool CraftOptionTaken(Node node, int index, string id)
        {
            string title = node.Options[index]?.Title;
            return bound.Craft.UsedElsewhere(node, index, id) ||
                   pendingChoice.Any(p => p.Key != id && Tree.OptionAt(CraftTree.SearchNodes, p.Key, p.Value)?.Title == title);
        }

        private bool SessionTravelChoice(Node node, out int index) => travelVisit.TryGetValue(node.Id, out index);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NodeClicked(Node n, bool left, bool right)
        {
            if (n == null || !left || RespecMode || !CanQueue(n)) return;
            if (!n.IsMastery || Progress.TwoStep(n) || NothingToChoose(n)) Queue(n);
            else if (SessionTravelChoice(n, out int index)) QueueWithChoice(n, index);
            else PinTooltip(n);
        }

        /// <summary>The player picks an option in a mastery's chooser: a travel node keeps it for this visit.</summary>
        public void ChooseOption(Node node, int index)
        {
            if (node.Size == NodeSize.Travel) travelVisit[node.Id] = index;
            QueueWithChoice(node, index);
        }

        /// <summary>PoV's Apply points: the pending selection becomes the character's.</summary>
        public void ApplyPoints()
        {
            applyingBatch = true;
            foreach (string id in pendingAdd)
            {
                int choice = PendingChoiceOf(id);
                if (CraftMode)
                {
                    bound.Craft.Taken.Add(id);
                    bound.Craft.Points--;
                    if (choice >= 0) bound.Craft.Choice[id] = CraftTree.SearchNodes[id].Options[choice].Title;
                }
                else
                {
                    bound.Allocated.Add(id);
                    bound.Points--;
                    if (choice >= 0) bound.Choices[id] = choice;
                }
            }
            ClearPending();
            applyingBatch = false;
            if (CraftMode) RefreshCraftStateNow();
            Refresh();
        }
    }
}
