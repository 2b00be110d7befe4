/*
 * Registers a BepInEx plugin that adds two optional features to TreeWindow: a catalogue panel and
 * click-to-route. Each feature gets its own Harmony instance and is enabled only when a
 * compatibility report and reflection checks pass. Awake binds config, hooks language changes and
 * then enables the features; any exception there turns every feature off and removes the patches.
 * A routing prefix plans a route, queues it and suppresses the native click, while NativeClick
 * sets a static flag so its own NodeClicked call passes through. DistanceWalk and RoutePolicy run
 * ordinal-keyed breadth-first searches over RouteVertex graphs, and RoutePlan and RouteStamp carry
 * plan results and captured state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PassiveTree;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

namespace PoVTreePlanner {
  /// <summary>
  /// BepInEx will not load this plugin unless the hard dependency is present.
  /// </summary>
  [BepInPlugin(Guid, "PoV Tree Helper", "0.3.2")]
  [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.HardDependency)]
  public sealed class Plugin : BaseUnityPlugin {
    public const string Guid = "dorvotix.povtreeplanner";
    public const string VerifiedPoV = "E72B03AD5896B484560D4DE3ADD0EEA307E1566D1F274A8847B38F22D8869F03";
    /// <summary>
    /// Bound in Awake, so these entries are null until the plugin has loaded.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<bool> CatalogueEnabled;
    internal static BepInEx.Configuration.ConfigEntry<bool> AutoRouteOnClick;
    internal static BepInEx.Configuration.ConfigEntry<bool> EffectContentView;
    internal static BepInEx.Configuration.ConfigEntry<bool> SortByDistance;
    /// <summary>
    /// Set by Awake; each flag is reset to false before its checks run, so a failed check leaves
    /// the feature off.
    /// </summary>
    internal static bool CatalogueAvailable;
    internal static bool RoutingAvailable;
    internal static bool DistanceAvailable;
    private static Plugin instance;
    /// <summary>
    /// Keys already logged by WarnOnce, compared ordinally, so each key produces at most one
    /// warning per process.
    /// </summary>
    private static readonly HashSet<string> reported = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Reflected static int field; VerifyUiContract rejects it if it is missing, non-static or not
    /// int, because InputGuard writes it with a null instance.
    /// </summary>
    private static readonly FieldInfo EscapeFrame = AccessTools.Field(typeof(TreeWindow), "escFrame");
    private Harmony catalogueHarmony, routingHarmony;
    private bool languageHooked;
    /// <summary>
    /// True only while NativeClick is calling NodeClicked, so the NodeClick prefix lets that call
    /// reach the native handler.
    /// </summary>
    private static bool nativeClick;

    private void Awake() {
      instance = this;
      var config = ConfigStorage.Attach(this, message => Logger.LogWarning(message));
      // Refreshed before Bind so the config descriptions are read in the current language.
      Words.RefreshLanguage();
      CatalogueEnabled = config.Bind("Features", "UnallocatedEffects", true, Words.Get("config.catalogue"));
      AutoRouteOnClick = config.Bind("Features", "AutoRouteOnClick", true, Words.Get("config.route"));
      EffectContentView = config.Bind("Display", "EffectContentView", true, Words.Get("config.effect_view"));
      SortByDistance = config.Bind("Display", "SortByDistance", false, Words.Get("config.distance"));
      try {
        Localization.OnLanguageChange += Words.RefreshLanguage;
        // Set right after subscribing, so OnDestroy unsubscribes only a handler that was actually
        // added.
        languageHooked = true;
        var report = Compatibility.Inspect(typeof(Progress).Assembly.Location);
        if (!report.KnownBuild)
          Logger.LogWarning("Unverified PoV build: checking catalogue, routing and distance features independently. Passing checks enable a feature; they do not prove gameplay compatibility.");
        EnableCatalogue(report);
        EnableRouting(report);
        // Distance sorting needs the catalogue, the report's distance check and the native
        // contract. If the catalogue is off, the logged reason is "catalogue unavailable" whatever
        // the report says.
        DistanceAvailable = CatalogueAvailable && report.Distance && DistanceRanking.NativeContractsPresent;
        if (!DistanceAvailable)
          Logger.LogWarning("Distance sorting disabled: " +
            (!CatalogueAvailable ? "catalogue unavailable" :
            !report.Distance ? report.DistanceReason :
            "native distance contract unavailable"));
        // Covers a window that already existed when the BuildCanvas postfix was registered,
        // because the Built postfix does not run for it.
        if (CatalogueAvailable && TreeWindow.Instance)
          try { CataloguePanel.Ensure(TreeWindow.Instance); }
          catch (Exception e) { Warn("Catalogue UI", e); }
        Logger.LogInfo("Ready: catalogue " + (CatalogueAvailable ? "enabled" : "disabled") +
          "; routing " + (RoutingAvailable ? "enabled" : "disabled") +
          "; distance sorting " + (DistanceAvailable ? "enabled" : "disabled") +
          ". Native Apply points remains authoritative.");
      } catch (Exception e) {
        // Any failure, including one from Inspect, disables all three features, and UnpatchSelf
        // removes every patch made under that Harmony id.
        DistanceAvailable = RoutingAvailable = CatalogueAvailable = false;
        catalogueHarmony?.UnpatchSelf(); catalogueHarmony = null;
        routingHarmony?.UnpatchSelf(); routingHarmony = null;
        Logger.LogError("Tree helper inactive: " + e);
      }
    }
    /// <summary>
    /// catalogueHarmony is assigned only after every patch succeeds. A failure part-way unpatches
    /// the ones already applied and leaves CatalogueAvailable false.
    /// </summary>
    private void EnableCatalogue(CompatibilityReport report) {
      CatalogueAvailable = false;
      if (!report.Catalogue) {
        Logger.LogWarning("Catalogue disabled: " + report.CatalogueReason);
        return;
      }
      var harmony = new Harmony("dorvotix.povtreeplanner.catalogue");
      try {
        VerifyUiContract();
        // Built creates the panel and Closed hides it. InputGuard runs before Update, and the four
        // state-changing methods mark the panel dirty.
        Patch(harmony, "BuildCanvas", Type.EmptyTypes, null, "Built");
        Patch(harmony, "Update", Type.EmptyTypes, "InputGuard");
        Patch(harmony, "Close", Type.EmptyTypes, null, "Closed");
        Patch(harmony, "SetCraftMode", new[] { typeof(bool) }, null, "Changed");
        Patch(harmony, "Bind", new[] { typeof(Progress) }, null, "Changed");
        Patch(harmony, "Refresh", Type.EmptyTypes, null, "Changed");
        Patch(harmony, "RefreshCraftStateNow", Type.EmptyTypes, null, "Changed");
        catalogueHarmony = harmony;
        CatalogueAvailable = true;
      } catch (Exception e) {
        harmony.UnpatchSelf();
        Logger.LogWarning("Catalogue disabled after patch registration failed: " + e);
      }
    }
    private void EnableRouting(CompatibilityReport report) {
      RoutingAvailable = false;
      // Both the report and RoutePlanner's own contract check must pass; the warning gives the
      // report's reason first.
      if (!report.Routing || !RoutePlanner.ContractsPresent) {
        Logger.LogWarning("Routing disabled: " + (!report.Routing ? report.RoutingReason : "native route contract unavailable"));
        return;
      }
      var harmony = new Harmony("dorvotix.povtreeplanner.routing");
      try {
        Patch(harmony, "NodeClicked", new[] { typeof(Node), typeof(bool), typeof(bool) }, "NodeClick");
        // PresentationGuard prefixes return false while presentation is deferred, and a false
        // Harmony prefix skips the original method.
        Patch(harmony, "Refresh", Type.EmptyTypes, "PresentationGuard");
        Patch(harmony, "RefreshConfirmBar", Type.EmptyTypes, "PresentationGuard");
        Patch(harmony, "CraftHeader", Type.EmptyTypes, "PresentationGuard");
        routingHarmony = harmony;
        RoutingAvailable = true;
      } catch (Exception e) {
        harmony.UnpatchSelf();
        Logger.LogWarning("Routing disabled after patch registration failed: " + e);
      }
    }
    /// <summary>
    /// Resolves a method declared on TreeWindow with exactly these parameter types and throws when
    /// it is missing, so the caller's catch rolls back. Prefix and postfix names are resolved as
    /// methods of Plugin.
    /// </summary>
    private static void Patch(Harmony owner, string name, Type[] args, string prefix, string postfix = null) {
      var original = AccessTools.DeclaredMethod(typeof(TreeWindow), name, args) ??
        throw new MissingMethodException(typeof(TreeWindow).FullName, name);
      owner.Patch(original,
        prefix == null ? null : new HarmonyMethod(typeof(Plugin), prefix),
        postfix == null ? null : new HarmonyMethod(typeof(Plugin), postfix));
    }
    /// <summary>
    /// Checks that the fields and methods the catalogue uses exist on TreeWindow and throws on the
    /// first one missing, which aborts EnableCatalogue before any patch is applied.
    /// </summary>
    private static void VerifyUiContract() {
      if (EscapeFrame == null || !EscapeFrame.IsStatic || EscapeFrame.FieldType != typeof(int))
        throw new MissingFieldException("TreeWindow.escFrame");
      foreach (var f in new[] { "pendingAdd", "pendingChoice", "bound" })
        if (AccessTools.Field(typeof(TreeWindow), f) == null)
          throw new MissingFieldException("TreeWindow." + f);
      foreach (var m in new[] { "CraftSearchSource", "CraftShelf", "ShowAt", "IsPending" })
        if (AccessTools.Method(typeof(TreeWindow), m) == null)
          throw new MissingMethodException("TreeWindow", m);
    }
    private static void Built(TreeWindow __instance) { try { CataloguePanel.Ensure(__instance); } catch (Exception e) { Warn("Catalogue UI", e); } }
    private static void Changed(TreeWindow __instance) => CataloguePanel.Get(__instance)?.MarkDirty();
    private static bool PresentationGuard(TreeWindow __instance) => !RoutePlanner.PresentationDeferred(__instance);
    private static void Closed(TreeWindow __instance) => CataloguePanel.Get(__instance)?.Hide();
    /// <summary>
    /// Runs before each TreeWindow.Update; while the panel is open it writes the current frame into
    /// escFrame, and Escape hides the panel.
    /// </summary>
    private static void InputGuard(TreeWindow __instance) {
      var p = CataloguePanel.Get(__instance); if (!(p && p.Open)) return;
      EscapeFrame.SetValue(null, Time.frameCount);
      if (Input.GetKeyDown(KeyCode.Escape)) p.Hide();
    }
    /// <summary>
    /// Returns true, so the native click runs, for every case it does not take over: a re-entrant
    /// native click, routing or config off, a click that is not a plain left click, a null node,
    /// respec mode, a held, pending or directly queueable node. Only a successful route returns
    /// false.
    /// </summary>
    private static bool NodeClick(TreeWindow __instance, Node n, bool left, bool right) {
      if (nativeClick || !RoutingAvailable || !AutoRouteOnClick.Value || !left || right || n == null || __instance.RespecMode || Catalogue.Held(__instance, n) || __instance.IsPending(n.Id) || __instance.CanQueue(n)) return true;
      try {
        // When routing fails, the message is shown and the native click still runs.
        if (!SelectRoute(__instance, n, out var message, out var focus)) {
          Notify(message);
          return true;
        }
        if (focus != null) CataloguePanel.Get(__instance)?.Focus(focus);
        Notify(message);
        return false;
      } catch (Exception e) {
        Warn("Route click", e);
        return true;
      }
    }
    /// <summary>
    /// Both out values are assigned before any early return. The route is planned first and then
    /// queued, and Queue can fail with its own message.
    /// </summary>
    internal static bool SelectRoute(TreeWindow window, Node target, out string message, out Node focus) {
      message = ""; focus = null;
      if (!RoutingAvailable) {
        message = Words.Get("notice.automatic_routing_is_disabled_for_this_pov_build");
        return false;
      }
      try {
        var sw = Stopwatch.StartNew();
        var route = RoutePlanner.Plan(window, target);
        if (!route.Success) {
          message = route.Error;
          return false;
        }
        long planTime = sw.ElapsedMilliseconds;
        if (!RoutePlanner.Queue(window, route, out message)) return false;
        // Logs only slow selections. For example, planning 80 ms with 130 ms total logs "plan 80
        // ms, selection 50 ms".
        if (sw.ElapsedMilliseconds >= 100)
          instance?.Logger.LogInfo("Route timing: plan " + planTime +
            " ms, selection " + (sw.ElapsedMilliseconds - planTime) +
            " ms; " + route.QueuedCount + " pending nodes.");
        // A route needing a choice focuses the choice node and shows its notice; otherwise the
        // target is focused and the queued count is reported.
        focus = route.NeedsChoice ? route.ChoiceNode : target;
        message = route.NeedsChoice ? route.Notice :
          string.Format(Words.Get("notice.queued_a_0_point_route_confirm_with_apply_points"), route.QueuedCount);
        CataloguePanel.Get(window)?.MarkDirty();
        return true;
      } catch (Exception e) {
        Warn("Route selection", e);
        message = Words.Get("notice.could_not_select_the_route_see_the_pov_tree");
        return false;
      }
    }
    internal static void NativeClick(TreeWindow window, Node node) {
      // The previous value is restored in finally, so a nested call keeps the flag set until the
      // outer call ends.
      bool old = nativeClick; nativeClick = true;
      try { window.NodeClicked(node, true, false); }
      finally { nativeClick = old; }
    }
    internal static void Notify(string message) {
      // Skips empty or whitespace messages and does nothing when there is no local player.
      if (!string.IsNullOrWhiteSpace(message) && Player.m_localPlayer)
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
    }
    internal static void Warn(string stage, Exception error) => instance?.Logger.LogWarning(stage + ": " + error);
    internal static void WarnOnce(string key, string message) { if (reported.Add(key)) instance?.Logger.LogWarning(message); }
    /// <summary>
    /// Returns the file's SHA-256 as 64 uppercase hex characters; BitConverter gives "AB-CD" pairs
    /// and the dashes are removed.
    /// </summary>
    internal static string Hash(string path) {
      using (var stream = File.OpenRead(path))
      using (var hash = System.Security.Cryptography.SHA256.Create())
        return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
    }
    /// <summary>
    /// Undoes Awake: unsubscribes, unpatches both instances, clears the flags and destroys the
    /// current window's panel. instance is cleared only if it still points to this plugin.
    /// </summary>
    private void OnDestroy() {
      if (languageHooked) {
        Localization.OnLanguageChange -= Words.RefreshLanguage;
        languageHooked = false;
      }
      catalogueHarmony?.UnpatchSelf();
      routingHarmony?.UnpatchSelf();
      DistanceAvailable = RoutingAvailable = CatalogueAvailable = false;
      if (TreeWindow.Instance) { var p = CataloguePanel.Get(TreeWindow.Instance); if (p) Destroy(p); }
      if (instance == this) instance = null;
    }
  }

  /// <summary>
  /// Next lists neighbour ids. When Expand is false the vertex can be reached, but neither search
  /// continues past it.
  /// </summary>
  internal sealed class RouteVertex {
    internal string Id;
    internal readonly List<string> Next = new List<string>();
    internal bool Expand = true;
  }

  /// <summary>
  /// Path is ordered from a frontier seed to the target and stays empty unless Found is true.
  /// </summary>
  internal sealed class RouteSearchResult {
    internal bool Found;
    internal readonly List<string> Path = new List<string>();
  }

  /// <summary>
  /// Incremental breadth-first distances from the frontier. Seeds get 1 and each neighbour gets its
  /// parent's walk distance plus 1; for example A-&gt;B-&gt;C from seed A gives A=1, B=2, C=3.
  /// </summary>
  internal sealed class DistanceWalk {
    private readonly IDictionary<string, RouteVertex> graph;
    private readonly Queue<string> queue = new Queue<string>();
    private readonly Dictionary<string, int> rooted = new Dictionary<string, int>(StringComparer.Ordinal);
    internal readonly Dictionary<string, int> Distances = new Dictionary<string, int>(StringComparer.Ordinal);

    internal DistanceWalk(IDictionary<string, RouteVertex> graph, IEnumerable<string> frontier,
      ISet<string> terminalSeeds) {
      this.graph = graph;
      foreach (var id in frontier.Distinct(StringComparer.Ordinal)) {
        if (!graph.ContainsKey(id)) continue;
        Distances[id] = 1;
        // Terminal seeds get distance 1 but are not enqueued. If the walk later reaches one, its
        // entry stays 1 and it expands from the walk distance.
        if (terminalSeeds == null || !terminalSeeds.Contains(id)) {
          rooted[id] = 1;
          queue.Enqueue(id);
        }
      }
    }

    /// <summary>
    /// Processes one queued node per call and returns false only once the queue is empty. Every
    /// queued id is a graph key, so graph[node] cannot miss.
    /// </summary>
    internal bool Step() {
      if (queue.Count == 0) return false;
      string node = queue.Dequeue();
      if (!graph[node].Expand) return true;
      int nextDistance = rooted[node] + 1;
      foreach (var next in graph[node].Next) {
        // rooted marks visited nodes, so each node is enqueued at most once and keeps its first,
        // shortest walk distance.
        if (!graph.ContainsKey(next) || rooted.ContainsKey(next)) continue;
        rooted.Add(next, nextDistance);
        int old;
        if (!Distances.TryGetValue(next, out old) || old > nextDistance)
          Distances[next] = nextDistance;
        queue.Enqueue(next);
      }
      return true;
    }
  }

  internal static class RoutePolicy {
    /// <summary>
    /// Repeats Find, checking each path node with usable once (decided caches verdicts). The first
    /// unusable node is removed from a copy of the graph and the search runs again. For example, if
    /// S-&gt;X-&gt;T is found and X is unusable, X is removed and S-&gt;Y-&gt;T can be found next.
    /// </summary>
    internal static RouteSearchResult FindEligible(IDictionary<string, RouteVertex> graph,
      IEnumerable<string> frontier, ISet<string> terminalSeeds, string target,
      Func<string, bool> usable) {
      // Copies only the map, so removals do not touch the caller's dictionary; the vertex objects
      // are shared.
      var remaining = new Dictionary<string, RouteVertex>(graph, StringComparer.Ordinal);
      var decided = new HashSet<string>(StringComparer.Ordinal);
      while (true) {
        var search = Find(remaining, frontier, terminalSeeds, target);
        if (!search.Found) return search;
        string rejected = null;
        foreach (var id in search.Path) {
          if (!decided.Add(id)) continue;
          if (!usable(id)) { rejected = id; break; }
        }
        if (rejected == null) return search;
        // Each pass removes a vertex or returns, so the loop ends; a failed removal returns a
        // not-found result.
        if (!remaining.Remove(rejected)) return new RouteSearchResult();
      }
    }

    internal static RouteSearchResult Find(IDictionary<string, RouteVertex> graph,
      IEnumerable<string> frontier, ISet<string> terminalSeeds, string target) {
      var result = new RouteSearchResult();
      if (graph == null || target == null || !graph.ContainsKey(target)) return result;
      var queue = new Queue<string>();
      var parent = new Dictionary<string, string>(StringComparer.Ordinal);
      foreach (var id in frontier.Where(graph.ContainsKey).Distinct(StringComparer.Ordinal)
        .OrderBy(x => x, StringComparer.Ordinal)) {
        // A terminal seed is a starting point only when it is the target itself.
        if (terminalSeeds?.Contains(id) == true && id != target) continue;
        parent[id] = null;
        queue.Enqueue(id);
      }
      while (queue.Count > 0) {
        string id = queue.Dequeue();
        if (id == target) {
          // Walks parent links back to the seed, whose parent is null, then reverses. For example,
          // A->B->T is collected as T,B,A and returned as A,B,T.
          for (string node = id; node != null; node = parent[node]) result.Path.Add(node);
          result.Path.Reverse();
          result.Found = true;
          return result;
        }
        if (!graph[id].Expand) continue;
        if (terminalSeeds?.Contains(id) == true && parent[id] == null) continue;
        foreach (var next in graph[id].Next.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal)) {
          // A vertex gets a parent on first discovery only, which gives the shortest path in
          // edges.
          if (!graph.ContainsKey(next) || parent.ContainsKey(next)) continue;
          parent[next] = id;
          queue.Enqueue(next);
        }
      }
      return result;
    }
  }

  /// <summary>
  /// SelectRoute reads Success and Error first. On success it uses QueuedCount, or ChoiceNode and
  /// Notice when NeedsChoice is set.
  /// </summary>
  public sealed class RoutePlan {
    public int Points;
    public string Error;
    public bool Success;
    public bool NeedsChoice;
    public Node ChoiceNode;
    public readonly List<Node> Nodes = new List<Node>();
    public int QueuedCount;
    public string Notice;
    public bool RestrictedPrerequisites;
    internal Node Target;
    internal Progress Owner;
    internal bool CraftMode;
    internal RouteStamp Stamp;
    internal Node[] PlannedNodes;
  }

  internal sealed class RouteStamp {
    internal int Frame;
    internal int Points;
    internal int SourceCount;
    internal object Path;
    internal IDictionary<string, Node> Source;
    internal string[] Pending;
    internal HashSet<string> Held;
    internal Dictionary<string, int> PendingChoices, MainChoices;
    internal Dictionary<string, string> CraftChoices;
  }
}
