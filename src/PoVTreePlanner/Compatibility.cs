/*
 * Checks by reflection whether the loaded PassiveTree assembly still has the types, fields,
 * properties, methods and enum values this plugin relies on, and moves the plugin's BepInEx
 * settings into a file of their own. Inspect hashes the assembly only when the given path is the
 * one actually loaded. InspectAssembly then compares that hash with the verified one and runs
 * three contract groups (catalogue, routing, distance), each in a fresh ContractSet, so one
 * group's failures never disable another. Group methods record every mismatch instead of throwing,
 * and the report carries a pass flag and a readable reason per group. ConfigStorage.Attach swaps
 * the plugin's Config for one opened by Open, which copies the old file across once through a
 * temporary file and falls back to the old configuration, with automatic saving off, when anything
 * fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PoVTreePlanner
{
    /// <summary>
    /// Result of one inspection: a flag and a human-readable reason for the build check and for
    /// each feature group, plus the hash that was compared.
    /// </summary>
    internal sealed class CompatibilityReport
    {
        /// <summary>
        /// True only when the hash matched VerifiedHash; an unrecognised build can still pass every
        /// feature group on structure alone.
        /// </summary>
        public bool KnownBuild { get; internal set; }
        public bool Catalogue { get; internal set; }
        public bool Routing { get; internal set; }
        public bool Distance { get; internal set; }
        /// <summary>
        /// InspectAssembly stores an empty string here when no hash was given.
        /// </summary>
        public string Hash { get; internal set; }
        public string BuildReason { get; internal set; }
        public string CatalogueReason { get; internal set; }
        public string RoutingReason { get; internal set; }
        public string DistanceReason { get; internal set; }
    }

    internal static class Compatibility
    {
        /// <summary>
        /// Hash of the one build treated as verified; the comparison ignores case, so the same hash
        /// written in different letter case still matches.
        /// </summary>
        internal const string VerifiedHash = Plugin.VerifiedPoV;

        /// <summary>
        /// Hashes the file only when assemblyPath resolves to the same full path as the assembly
        /// defining PassiveTree.Progress, compared without regard to case. Otherwise, or when
        /// reading fails, the hash stays null, the build counts as unknown and the structural
        /// checks alone decide each feature.
        /// </summary>
        internal static CompatibilityReport Inspect(string assemblyPath)
        {
            // The type reference binds to the assembly the runtime actually loaded, so the
            // contracts inspect the code that will run, not some file on disk.
            Assembly native = typeof(PassiveTree.Progress).Assembly;
            string hash = null;
            string loadedPathReason = null;
            try
            {
                // GetFullPath normalizes relative segments before comparing, so a differently
                // written path to the same file still matches; an empty or invalid path throws and
                // lands in the catch below.
                if (!string.Equals(Path.GetFullPath(assemblyPath), Path.GetFullPath(native.Location),
                    StringComparison.OrdinalIgnoreCase))
                {
                    loadedPathReason = "The supplied path is not the loaded PoV assembly; its hash was not used.";
                }
                else
                    hash = Plugin.Hash(assemblyPath);
            }
            catch (Exception error)
            {
                // Any failure, such as a bad path or an unreadable file, becomes reason text
                // rather than an exception, so a report is always produced.
                loadedPathReason = "Could not read the loaded PoV hash: " + error.Message;
            }
            CompatibilityReport report = InspectAssembly(native, hash);
            // Replaces the unverified-build text set by InspectAssembly, because that text alone
            // would not say why no hash was compared.
            if (loadedPathReason != null)
                report.BuildReason = loadedPathReason + " Features use their structural results.";
            return report;
        }

        /// <summary>
        /// Core of Inspect that takes the assembly and hash directly. The optional omit predicate
        /// marks every contract key it returns true for as missing, letting a caller simulate an
        /// absent member; keys look like PassiveTree.UI.TreeWindow.IsOpen, and method keys add
        /// parameter type names in parentheses.
        /// </summary>
        internal static CompatibilityReport InspectAssembly(
            Assembly native, string hash, Func<string, bool> omit = null)
        {
            // A null hash is stored as empty text for display, while KnownBuild compares the
            // original value.
            CompatibilityReport report = new CompatibilityReport
            {
                Hash = hash ?? "",
                KnownBuild = string.Equals(hash, VerifiedHash, StringComparison.OrdinalIgnoreCase)
            };
            report.BuildReason = report.KnownBuild
                ? "Verified PoV 5.1.2 reference build."
                : "Unverified PoV build. Passing signatures enable individual features; changed behavior is not certified.";

            // Each group gets its own ContractSet, so errors and lookup caches never leak between
            // groups and a broken routing contract leaves catalogue and distance free to pass.
            ContractSet catalogueContracts = new ContractSet(native, omit);
            catalogueContracts.Run(CatalogueContracts);
            report.Catalogue = catalogueContracts.Passed;
            report.CatalogueReason = catalogueContracts.Reason;
            ContractSet routeContracts = new ContractSet(native, omit);
            routeContracts.Run(RouteContracts);
            report.Routing = routeContracts.Passed;
            report.RoutingReason = routeContracts.Reason;
            ContractSet distanceContracts = new ContractSet(native, omit);
            distanceContracts.Run(DistanceContracts);
            report.Distance = distanceContracts.Passed;
            report.DistanceReason = distanceContracts.Reason;
            return report;
        }

        private static Type ListOf(Type type)
        {
            return Generic(typeof(List<>), type);
        }

        private static Type EnumerableOf(Type type)
        {
            return Generic(typeof(IEnumerable<>), type);
        }

        private static Type MapOf(Type key, Type value)
        {
            return Generic(typeof(Dictionary<,>), key, value);
        }

        /// <summary>
        /// Returns null when any type argument is null, since MakeGenericType would throw; the null
        /// expected type then fails just the one Field, Property or Method contract instead of
        /// aborting the whole group through Run's catch.
        /// </summary>
        private static Type Generic(Type definition, params Type[] args)
        {
            return args.Any(t => t == null) ? null : definition.MakeGenericType(args);
        }

        /// <summary>
        /// Members that both the catalogue and read-state groups need to read progress, tree nodes
        /// and craft nodes. The trailing booleans are isStatic then direct; direct true demands
        /// public access, while false also accepts private members reached by reflection.
        /// </summary>
        private static void SourceContracts(ContractSet c)
        {
            Type window = c.Native("UI.TreeWindow");
            Type node = c.Native("Node");
            Type progress = c.Native("Progress");
            Type craftProgress = c.Native("CraftProgress");
            Type tree = c.Native("Tree");
            Type craftTree = c.Native("CraftTree");
            // Nested types use the reflection plus separator, so this resolves
            // PassiveTree.CraftTree+CNode.
            Type craftNode = c.Native("CraftTree+CNode");

            c.Property(window, "CraftMode", typeof(bool), false, true);
            c.Property(window, "IsOpen", typeof(bool), true, true);
            c.Property(progress, "Current", progress, true, true);
            c.Field(progress, "Craft", craftProgress);
            c.Field(progress, "Allocated", typeof(HashSet<string>));
            c.Field(craftProgress, "Taken", typeof(HashSet<string>));
            c.Method(progress, "IsAllocated", typeof(bool), false, true, typeof(string));
            // Both node maps must be static, public and keyed by string; MapOf yields null if a
            // node type is missing, failing only these contracts.
            c.Field(tree, "Nodes", MapOf(typeof(string), node), true, true);
            c.Field(craftTree, "Nodes", MapOf(typeof(string), craftNode), true, true);
            c.Property(craftTree, "SearchNodes", MapOf(typeof(string), node), true, true);
            c.Field(node, "Id", typeof(string));
            c.Field(node, "Broken", typeof(bool));
            c.Field(node, "Options", ListOf(c.Native("NodeOption")));
            c.Property(node, "IsMastery", typeof(bool));
            c.Field(craftNode, "Entry", typeof(bool));
        }

        /// <summary>
        /// Everything the catalogue feature touches: window lifecycle and tooltip methods, progress
        /// and craft choice queries, node and option text, localization, stat text and the UiKit
        /// builders. Overloads are told apart by exact parameter lists, so changing any parameter
        /// type fails that contract.
        /// </summary>
        private static void CatalogueContracts(ContractSet c)
        {
            SourceContracts(c);
            Type window = c.Native("UI.TreeWindow");
            Type node = c.Native("Node");
            Type progress = c.Native("Progress");
            Type craftProgress = c.Native("CraftProgress");
            Type option = c.Native("NodeOption");
            Type mod = c.Native("Mod");
            Type stat = c.Native("Stat");
            Type craftNode = c.Native("CraftTree+CNode");
            Type area = c.Native("GemEffects+AreaFx");
            Type kit = c.Native("UI.UiKit");

            c.Field(progress, "FreeByAffix", typeof(HashSet<string>));
            c.Property(c.Native("CraftTree"), "Loaded", typeof(bool), true, true);
            c.Field(window, "Instance", window, true, true);
            // Static but private, hence direct false.
            c.Field(window, "escFrame", typeof(int), true, false);
            c.Property(window, "Root", typeof(Transform), false, true);
            c.Property(window, "Ready", typeof(bool));
            c.Method(window, "BuildCanvas", typeof(void), false, false);
            c.Method(window, "Update", typeof(void), false, false);
            c.Method(window, "Close", typeof(void), false, true);
            c.Method(window, "SetCraftMode", typeof(void), false, false, typeof(bool));
            c.Method(window, "Bind", typeof(void), false, false, progress);
            c.Method(window, "Refresh", typeof(void), false, true);
            c.Method(window, "RefreshCraftStateNow", typeof(void), false, false);
            c.Method(window, "CraftSearchSource", ListOf(node), false, false);
            c.Method(window, "CraftShelf", typeof(string), false, false, typeof(string));
            c.Method(window, "ShowAt", typeof(void), false, false, typeof(Vector2), typeof(float));
            c.Method(window, "FocusSearch", typeof(void), false, true, typeof(bool));
            c.Method(window, "HideTooltip", typeof(void), false, true);
            c.Method(window, "ShowTooltip", typeof(void), false, true, node);
            c.Method(window, "PinTooltip", typeof(void), false, true, node);
            c.Method(window, "IsPending", typeof(bool), false, true, typeof(string));
            c.Method(window, "PendingChoiceOf", typeof(int), false, true, typeof(string));
            c.Method(progress, "ChoiceOf", typeof(int), false, true, typeof(string));
            c.Method(progress, "MasteryOptionSelected", typeof(bool), false, true, typeof(string), typeof(int));
            c.Method(craftProgress, "ChoiceOf", typeof(int), false, true, typeof(string));
            c.Method(craftProgress, "UsedElsewhere", typeof(bool), false, true, node, typeof(int), typeof(string));
            c.Field(progress, "AreaFx", area);
            c.Field(area, "Muted", typeof(HashSet<string>));
            c.Field(area, "Granted", typeof(HashSet<string>));
            c.Field(node, "Mods", ListOf(mod));
            c.Field(node, "Extra", typeof(string));
            c.Field(node, "Pos", typeof(Vector2));
            // Each name becomes its own instance string getter contract, so a missing Title and a
            // missing Description are reported separately.
            foreach (string name in new[] { "Title", "Description", "DisplayCategory" })
                c.Property(node, name, typeof(string));
            c.Property(node, "IsSmall", typeof(bool));
            c.Field(craftNode, "Name", typeof(string));
            c.Field(craftNode, "Pos", typeof(Vector2));
            c.Field(option, "Mods", ListOf(mod));
            c.Field(option, "Broken", typeof(bool));
            c.Property(option, "Closed", typeof(bool));
            foreach (string name in new[] { "Title", "Text", "Told" })
                c.Property(option, name, typeof(string));
            c.Method(c.Native("TreeWords"), "Say", typeof(string), true, true, typeof(string));
            c.Method(c.Native("L"), "Id", typeof(string), true, true, typeof(string), typeof(string));
            c.Method(c.Native("L"), "CurrentLanguage", typeof(string), true, true);
            c.Method(c.Native("CraftMasteries"), "Works", typeof(bool), true, true, option);
            // Out or ref parameters are matched as by-ref types; the null-conditional keeps a
            // missing Stat or Mod type from throwing, leaving a null parameter that fails only
            // this contract.
            c.Method(c.Native("CraftMasteries"), "TryFlag", typeof(bool), true, true, option, stat?.MakeByRefType());
            c.Method(c.Native("CraftMasteries"), "TryLines", typeof(bool), true, true, option,
                mod?.MakeArrayType().MakeByRefType());
            c.Method(c.Native("CraftMasterySwitches"), "Off", typeof(bool), true, true, option);
            c.Method(c.Native("StatText"), "Describe", typeof(string), true, true, stat, typeof(float));
            c.Method(c.Native("StatText"), "DescribeAll", typeof(string), true, true, EnumerableOf(mod));
            c.Property(kit, "ArtPanel", typeof(Sprite), true, true);
            c.Method(kit, "Go", typeof(GameObject), true, true, typeof(string), typeof(Transform));
            // Vector2? is Nullable<Vector2>, and optional parameters still appear in
            // GetParameters, so the full list must match exactly.
            c.Method(kit, "Rect", typeof(RectTransform), true, true, typeof(GameObject), typeof(Vector2),
                typeof(Vector2), typeof(Vector2), typeof(Vector2?));
            c.Method(kit, "Stretch", typeof(RectTransform), true, true, typeof(GameObject), typeof(float),
                typeof(float), typeof(float), typeof(float));
            c.Method(kit, "Text", typeof(TMPro.TextMeshProUGUI), true, true, typeof(Transform), typeof(string),
                typeof(string), typeof(float), typeof(Color), typeof(TMPro.TextAlignmentOptions), typeof(bool));
            c.Method(kit, "Button", typeof(UnityEngine.UI.Button), true, true, typeof(Transform), typeof(string),
                typeof(Vector2), typeof(Vector2), typeof(Vector2), typeof(UnityEngine.Events.UnityAction), typeof(float),
                typeof(bool), typeof(Color?));
        }

        /// <summary>
        /// Instance state the routing and distance features read from the tree window, mostly
        /// private collections for pending choices, refunds, switches and areas plus batch and
        /// build flags.
        /// </summary>
        private static void ReadStateContracts(ContractSet c)
        {
            SourceContracts(c);
            Type window = c.Native("UI.TreeWindow");
            Type progress = c.Native("Progress");
            c.Property(window, "RespecMode", typeof(bool), false, true);
            c.Field(window, "bound", progress, false, false);
            // Only checks that pendingAdd exists as a readable string collection; its mutation
            // methods are demanded by RouteContracts alone.
            c.Pending(false);
            c.Field(window, "pendingChoice", typeof(Dictionary<string, int>), false, false);
            c.Field(window, "refundSel", typeof(HashSet<string>), false, false);
            c.Field(window, "refundOpt", typeof(HashSet<string>), false, false);
            c.Field(window, "switchOpt", typeof(Dictionary<string, int>), false, false);
            c.Field(window, "pendingAreas", typeof(HashSet<string>), false, false);
            c.Field(window, "applyingBatch", typeof(bool), false, false);
            c.Field(window, "craftBuilding", typeof(bool), false, false);
            c.Field(progress, "Choices", typeof(Dictionary<string, int>));
            c.Field(c.Native("CraftProgress"), "Choice", typeof(Dictionary<string, string>));
        }

        /// <summary>
        /// Graph data for walking the tree: node sizes with fixed enum numbers, links, gates,
        /// mastery unlocks, area visibility and craft links.
        /// </summary>
        private static void GraphContracts(ContractSet c)
        {
            Type window = c.Native("UI.TreeWindow");
            Type node = c.Native("Node");
            Type progress = c.Native("Progress");
            Type craftNode = c.Native("CraftTree+CNode");
            Type size = c.Native("NodeSize");
            Type tree = c.Native("Tree");
            Type def = c.Native("TreePaths+Def");
            Type paths = c.Native("TreePaths");

            // Name and number pairs: NodeSize.Mastery must exist and equal 4, so a renumbered
            // member fails even when the name survives.
            c.EnumValues(size, "Root", 0, "Mastery", 4, "Travel", 5, "Cross", 6);
            c.Field(node, "Size", size);
            c.Field(node, "MasteryUnlocks", typeof(List<string>));
            c.Field(craftNode, "Size", size);
            c.Field(craftNode, "Prof", typeof(string));
            c.Property(progress, "GatesTaken", typeof(int));
            c.Property(progress, "GateLimit", typeof(int));
            c.Field(tree, "FreeGates", typeof(bool), true, true);
            c.Method(tree, "Around", EnumerableOf(typeof(string)), true, true, node);
            c.Property(paths, "Chosen", def, true, true);
            c.Method(paths, "GateOf", typeof(string), true, true, def);
            c.Method(c.Native("TreeAreas"), "Visible", typeof(bool), true, true, node, progress);
            c.Field(c.Native("CraftTree"), "Links", typeof(List<KeyValuePair<string, string>>), true, true);
            c.Method(c.Native("CraftProgress"), "MasteredAccess", typeof(bool), false, true, typeof(string));
            c.Method(window, "NeighbourTaken", typeof(bool), false, false, node);
            c.Method(window, "CraftSeen", typeof(bool), false, false, craftNode);
        }

        /// <summary>
        /// Methods deciding whether a node offers a choice at all and whether a given option is
        /// already taken in the main or craft tree.
        /// </summary>
        private static void ChoiceContracts(ContractSet c)
        {
            Type window = c.Native("UI.TreeWindow");
            Type node = c.Native("Node");
            Type option = c.Native("NodeOption");
            c.Method(c.Native("Progress"), "TwoStep", typeof(bool), true, true, node);
            c.Method(c.Native("CraftProgress"), "FirstFree", typeof(int), false, true, node, typeof(string));
            c.Method(c.Native("CraftMasteries"), "Works", typeof(bool), true, true, option);
            c.Property(option, "Closed", typeof(bool));
            c.Field(option, "Broken", typeof(bool));
            c.Method(window, "NothingToChoose", typeof(bool), false, true, node);
            c.Method(window, "MainOptionTaken", typeof(bool), false, false, node, typeof(int), typeof(string));
            c.Method(window, "CraftOptionTaken", typeof(bool), false, false, node, typeof(int), typeof(string));
            // The last parameter is matched as a by-ref int, which covers both ref and out.
            c.Method(window, "SessionTravelChoice", typeof(bool), false, false, node, typeof(int).MakeByRefType());
        }

        /// <summary>
        /// Routing needs the read-state, graph and choice contracts plus the window methods that
        /// queue nodes and refresh the confirm bar and craft state; any single failure disables
        /// routing.
        /// </summary>
        private static void RouteContracts(ContractSet c)
        {
            ReadStateContracts(c);
            GraphContracts(c);
            ChoiceContracts(c);
            Type window = c.Native("UI.TreeWindow");
            Type node = c.Native("Node");
            c.Property(c.Native("Tree"), "Gates", typeof(IEnumerable<string>), true, true);
            // Also requires the pendingAdd collection type to declare Contains, Add, Remove and
            // Clear, because routing changes the pending set.
            c.Pending(true);
            c.Property(window, "PendingPointsLeft", typeof(int), false, false);
            c.Field(window, "rootedPFrame", typeof(int), false, false);
            c.Field(window, "gatesFrame", typeof(int), false, false);
            c.Method(window, "IsPending", typeof(bool), false, true, typeof(string));
            c.Method(window, "CanQueue", typeof(bool), false, true, node);
            c.Method(window, "Queue", typeof(void), false, true, node);
            c.Method(window, "QueueWithChoice", typeof(void), false, true, node, typeof(int));
            c.Method(window, "NodeClicked", typeof(void), false, true, node, typeof(bool), typeof(bool));
            c.Method(window, "PinTooltip", typeof(void), false, true, node);
            c.Method(window, "CraftQueued", typeof(void), false, false, c.Native("CraftTree+CNode"), typeof(bool));
            // Four parameterless void methods, private allowed, each checked as its own contract.
            foreach (string method in new[] { "CraftClosePending", "RefreshCraftState", "RefreshConfirmBar", "CraftHeader" })
                c.Method(window, method, typeof(void), false, false);
            c.Method(window, "Refresh", typeof(void), false, true);
        }

        /// <summary>
        /// Distance shares the routing prerequisites but, instead of the queueing methods, needs
        /// craft adjacency, gate counting after pending nodes and free-allocation rules.
        /// </summary>
        private static void DistanceContracts(ContractSet c)
        {
            ReadStateContracts(c);
            GraphContracts(c);
            ChoiceContracts(c);
            Type window = c.Native("UI.TreeWindow");
            Type progress = c.Native("Progress");
            Type node = c.Native("Node");
            c.Field(progress, "FreeByAffix", typeof(HashSet<string>));
            c.Field(window, "craftTaken", typeof(HashSet<string>), false, false);
            c.Field(window, "craftAdj", typeof(Dictionary<string, List<string>>), false, false);
            c.Method(window, "CraftHeldOrPending", typeof(bool), false, false, typeof(string));
            c.Method(window, "GatesAfterPending", typeof(int), false, true);
            c.Field(node, "Links", typeof(List<string>));
            c.Field(progress, "FreeAllocation", typeof(bool), true, true);
            c.Property(progress, "JewelGates", typeof(HashSet<string>));
            c.Method(c.Native("Tree"), "IsGate", typeof(bool), true, true, typeof(string));
            c.Method(c.Native("TreeAreas"), "FreeAllocatable", typeof(bool), true, true, progress, node);
            c.Property(c.Native("CraftTree"), "Generation", typeof(int), true, true);
        }

        /// <summary>
        /// Collects failed contracts for one group. Type and method lookups are cached per set, and
        /// each check records an error instead of throwing, so a group reports every missing member
        /// at once.
        /// </summary>
        private sealed class ContractSet
        {
            /// <summary>
            /// DeclaredOnly means a member inherited from a base type does not satisfy a contract;
            /// it must be declared on the named type itself.
            /// </summary>
            private const BindingFlags Members = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public |
                                                 BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            private readonly Assembly assembly;
            private readonly Func<string, bool> omit;
            /// <summary>
            /// Caches lookups by full name, including failures stored as null, so each missing type
            /// is searched once.
            /// </summary>
            private readonly Dictionary<string, Type> types = new Dictionary<string, Type>(StringComparer.Ordinal);
            /// <summary>
            /// All methods of a type fetched once; Method filters this array for every overload it
            /// checks.
            /// </summary>
            private readonly Dictionary<Type, MethodInfo[]> methods = new Dictionary<Type, MethodInfo[]>();
            private readonly List<string> errors = new List<string>();

            internal ContractSet(Assembly assembly, Func<string, bool> omit)
            {
                this.assembly = assembly;
                this.omit = omit;
            }

            internal bool Passed { get { return errors.Count == 0; } }
            /// <summary>
            /// Shows at most six failures: with nine errors the text is the first six joined by
            /// semicolons followed by "; and 3 more missing contracts".
            /// </summary>
            internal string Reason
            {
                get
                {
                    return Passed ? "Required native signatures are present."
                        : string.Join("; ", errors.Take(6)) + (errors.Count > 6
                            ? "; and " + (errors.Count - 6) + " more missing contracts" : "");
                }
            }

            /// <summary>
            /// Require already traps exceptions from single checks; this catch handles anything
            /// thrown elsewhere in a group method, which ends that group's remaining checks and
            /// leaves one error, so Passed becomes false.
            /// </summary>
            internal void Run(Action<ContractSet> inspect)
            {
                try { inspect(this); }
                catch (Exception error) { errors.Add("Metadata inspection failed: " + error.GetType().Name + ": " + error.Message); }
            }

            /// <summary>
            /// Prefixes the PassiveTree namespace; GetType with throwOnError false returns null for
            /// unknown names, a null assembly also yields null, and later checks treat null as
            /// missing.
            /// </summary>
            internal Type Native(string name)
            {
                string fullName = "PassiveTree." + name;
                Type type;
                if (!types.TryGetValue(fullName, out type))
                    types.Add(fullName, type = assembly?.GetType(fullName, false));
                return type;
            }

            /// <summary>
            /// Missing types print as &lt;missing type&gt; in keys and expectations.
            /// </summary>
            private static string Label(Type type) { return type?.FullName ?? "<missing type>"; }

            /// <summary>
            /// The omit predicate runs first and, when true, records the key as missing without
            /// evaluating present; an exception from either is recorded with its exception type
            /// name.
            /// </summary>
            private void Require(string key, Func<bool> present, string expected)
            {
                try
                {
                    if ((omit != null && omit(key)) || !present())
                        errors.Add(key + " [expected " + expected + "]");
                }
                catch (Exception error) { errors.Add(key + " [" + error.GetType().Name + "]"); }
            }

            /// <summary>
            /// Passes only for an exact field type match, where a subtype or interface does not
            /// count, the requested static or instance kind, and public access when direct is true.
            /// </summary>
            internal void Field(Type type, string name, Type expected, bool isStatic = false, bool direct = true)
            {
                Require(Label(type) + "." + name,
                    () => { FieldInfo field = type?.GetField(name, Members); return expected != null && field != null && field.FieldType == expected && field.IsStatic == isStatic && (!direct || field.IsPublic); },
                    (isStatic ? "static " : "instance ") + Label(expected) + " field");
            }

            /// <summary>
            /// Requires a non-indexed property of the exact type whose getter, found even if
            /// private, has the requested static kind and is public when direct is true; setters
            /// are not checked.
            /// </summary>
            internal void Property(Type type, string name, Type expected, bool isStatic = false, bool direct = true)
            {
                Require(Label(type) + "." + name,
                    () => { PropertyInfo property = type?.GetProperty(name, Members); MethodInfo getter = property?.GetGetMethod(true); return expected != null && property != null && property.PropertyType == expected && property.GetIndexParameters().Length == 0 && getter != null && getter.IsStatic == isStatic && (!direct || getter.IsPublic); },
                    (isStatic ? "static " : "instance ") + Label(expected) + " getter");
            }

            /// <summary>
            /// The key includes parameter type names, so overloads report separately, for example
            /// PassiveTree.Progress.ChoiceOf(System.String).
            /// </summary>
            internal void Method(Type type, string name, Type result, bool isStatic, bool direct, params Type[] args)
            {
                string key = Label(type) + "." + name + "(" + string.Join(",", args.Select(Label)) + ")";
                Require(key,
                    () =>
                    {
                        // Any missing piece fails before reflection runs, and the candidate cache
                        // is filled only for real types.
                        if (type == null || result == null || args.Any(t => t == null)) return false;
                        MethodInfo[] candidates;
                        if (!methods.TryGetValue(type, out candidates))
                            methods.Add(type, candidates = type.GetMethods(Members));
                        // Name, static kind, exact return type, access and the exact ordered
                        // parameter types must all match on one overload; open generic and
                        // abstract methods never count.
                        return candidates.Any(method => method.Name == name && method.IsStatic == isStatic &&
                            method.ReturnType == result && (!direct || method.IsPublic) &&
                            !method.ContainsGenericParameters && !method.IsAbstract &&
                            method.GetParameters().Select(p => p.ParameterType).SequenceEqual(args));
                    }, (isStatic ? "static " : "instance ") + Label(result) + " method");
            }

            /// <summary>
            /// pendingAdd only needs a declared type assignable to IEnumerable&lt;string&gt;. With
            /// mutation true, that declared type must itself declare bool Contains, Add and Remove
            /// taking a string and a void Clear, public or not.
            /// </summary>
            internal void Pending(bool mutation)
            {
                Type window = Native("UI.TreeWindow");
                FieldInfo pending = window?.GetField("pendingAdd", Members);
                Require(Label(window) + ".pendingAdd",
                    () => { return pending != null && !pending.IsStatic && typeof(IEnumerable<string>).IsAssignableFrom(pending.FieldType); },
                    "instance IEnumerable<string> field");
                // Read-only groups stop after the existence check.
                if (!mutation) return;
                // When pendingAdd is missing, set is null and each following Method call fails
                // with a <missing type> key.
                Type set = pending?.FieldType;
                foreach (string method in new[] { "Contains", "Add", "Remove" })
                    Method(set, method, typeof(bool), false, false, typeof(string));
                Method(set, "Clear", typeof(void), false, false);
            }

            /// <summary>
            /// Arguments alternate name then int value; each pair becomes one contract requiring an
            /// int-backed enum whose named constant has exactly that raw value.
            /// </summary>
            internal void EnumValues(Type type, params object[] pairs)
            {
                for (int i = 0; i < pairs.Length; i += 2)
                {
                    string name = (string)pairs[i];
                    int value = (int)pairs[i + 1];
                    Require(Label(type) + "." + name,
                        () => type != null && type.IsEnum && Enum.GetUnderlyingType(type) == typeof(int) &&
                            type.GetField(name, Members)?.GetRawConstantValue() is int found && found == value,
                        "enum value " + value);
                }
            }
        }
    }

    /// <summary>
    /// Moves the plugin's settings into a file named FileName in the same directory as BepInEx's
    /// own configuration file, using the old file to seed the first run.
    /// </summary>
    public static class ConfigStorage
    {
        public const string FileName = "PoVTreeHelper.cfg";

        /// <summary>
        /// Returns the configuration the plugin should use and, on success, makes plugin.Config
        /// return it too. Any failure keeps the previous object, turns off its automatic saving and
        /// reports through warning; if the plugin had no Config, Open throws and null is returned.
        /// </summary>
        public static BepInEx.Configuration.ConfigFile Attach(BepInEx.BaseUnityPlugin plugin,
            Action<string> warning)
        {
            if (plugin == null) throw new ArgumentNullException("plugin");
            BepInEx.Configuration.ConfigFile previous = plugin.Config;
            try
            {
                // The Config property is replaced by writing its private backing field; type and
                // instance kind are checked first so an unexpected layout fails with a clear
                // message.
                FieldInfo field = typeof(BepInEx.BaseUnityPlugin).GetField("<Config>k__BackingField",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null || field.FieldType != typeof(BepInEx.Configuration.ConfigFile) || field.IsStatic)
                    throw new System.NotSupportedException(
                        "BepInEx plugin configuration storage is unavailable.");
                BepInEx.Configuration.ConfigFile replacement =
                    Open(previous, plugin.Info.Metadata, warning);
                // Open returns previous itself when the paths already match, and then nothing is
                // written.
                if (!ReferenceEquals(replacement, previous)) field.SetValue(plugin, replacement);
                // Reads the property back to confirm the field write really changed what
                // plugin.Config returns.
                if (!ReferenceEquals(plugin.Config, replacement))
                    throw new System.NotSupportedException(
                        "BepInEx did not retain the selected configuration.");
                return plugin.Config;
            }
            catch (Exception error)
            {
                // Turning off automatic saving stops later setting changes from writing into the
                // old file.
                if (previous != null) previous.SaveOnConfigSet = false;
                Warn(warning, "Cannot attach " + FileName + "; retaining the previous configuration "
                    + "without automatic saving. " + error.Message);
                return previous;
            }
        }

        /// <summary>
        /// Opens the settings file named FileName beside previous, copying previous's file there
        /// first when only the old one exists. Only I/O, access and security failures become a
        /// fallback here; anything else propagates to the caller.
        /// </summary>
        public static BepInEx.Configuration.ConfigFile Open(BepInEx.Configuration.ConfigFile previous,
            BepInEx.BepInPlugin metadata, Action<string> warning)
        {
            if (previous == null) throw new ArgumentNullException("previous");
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(previous.ConfigFilePath), FileName);
                // Compared case-sensitively; when the previous file already has this name the same
                // instance is reused, rather than opening a second ConfigFile on one file.
                if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(previous.ConfigFilePath), StringComparison.Ordinal))
                    return previous;
                // A directory with the file's name would make opening fail, so throwing
                // IOException routes it to the fallback below.
                if (Directory.Exists(path))
                    throw new IOException("The configuration path is a directory.");
                // Copies only on first use: an existing new file is never overwritten, and with no
                // old file the new ConfigFile starts without entries.
                if (!File.Exists(path) && File.Exists(previous.ConfigFilePath))
                    CopyLegacy(previous.ConfigFilePath, path);
                // saveOnInit false avoids writing the file merely by opening it; save-on-set
                // behavior is inherited from previous.
                return new BepInEx.Configuration.ConfigFile(path, false, metadata)
                { SaveOnConfigSet = previous.SaveOnConfigSet };
            }
            catch (Exception error) when (error is IOException ||
                error is UnauthorizedAccessException || error is System.Security.SecurityException)
            {
                // If the alternative path cannot be opened safely, retain the
                // previous instance and leave the original file untouched.
                previous.SaveOnConfigSet = false;
                Warn(warning, "Cannot open " + FileName + "; using the previous configuration without "
                    + "automatic saving. " + error.Message);
                return previous;
            }
        }

        /// <summary>
        /// Copies source to a uniquely named temporary file beside destination, then moves it into
        /// place, so destination never appears half written.
        /// </summary>
        private static void CopyLegacy(string source, string destination)
        {
            // The N format writes the GUID as 32 digits without hyphens, giving each call its own
            // temporary name.
            string temporary = destination + ".migrating-" + Guid.NewGuid().ToString("N");
            bool created = false;
            try
            {
                using (FileStream input = File.OpenRead(source))
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Set only once this call has created the temporary file, so cleanup never
                    // deletes a file another process made under the same name.
                    created = true;
                    input.CopyTo(output);
                }

                // If Move fails because destination appeared meanwhile, that file is kept and the
                // copy discarded; any other failure is rethrown.
                try { File.Move(temporary, destination); }
                catch (IOException) { if (!File.Exists(destination)) throw; }
            }
            finally
            {
                // After a successful move the temporary file is gone and nothing is deleted;
                // cleanup failures are ignored so they cannot mask the original outcome.
                if (created && File.Exists(temporary))
                {
                    try { File.Delete(temporary); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
        
        /// <summary>
        /// Delivers a warning when a sink exists and swallows any exception it throws, so reporting
        /// can never break configuration loading.
        /// </summary>
        private static void Warn(Action<string> warning, string message)
        {
            try { if (warning != null) warning(message); } catch { }
        }
    }

}
