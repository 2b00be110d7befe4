/*
 * Adds a modal catalogue to the passive tree window that lists node effects for either unallocated
 * or allocated nodes, with search, filters, paging and a detail pane for one node location of the
 * chosen effect. Ensure attaches the component and builds the UI once. Show captures the window
 * context and starts a Build coroutine that collects groups in batches; ApplyFilter then narrows
 * and orders them, and RenderPage and SetDetail draw the page and the selection. An optional
 * distance ranking runs in a second coroutine and, once it succeeds, reorders the filtered list by
 * distance. The counters generation and distanceGeneration are bumped whenever work is invalidated
 * so that stale coroutines stop, and Update closes the panel when the captured context changes or
 * rebuilds it after MarkDirty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PoVTreePlanner;

internal sealed class CataloguePanel : MonoBehaviour
    {
        /// <summary>
        /// Number of row buttons created and of entries per page; the page arithmetic in
        /// RenderPage, ApplyFilter, SelectRow and the paging buttons all depends on it.
        /// </summary>
        private const int PageSize = 7;
        private static readonly Color Gold = new(0.91f, 0.78f, 0.48f);
        private static readonly Color Body = new(0.9f, 0.87f, 0.79f);
        /// <summary>
        /// Reflection handle for TreeWindow.ShowAt(Vector2, float), resolved once through Harmony's
        /// AccessTools and invoked by Focus to move the view to a node position.
        /// </summary>
        private static readonly MethodInfo FocusNode = AccessTools.Method(typeof(TreeWindow), "ShowAt", new[] { typeof(Vector2), typeof(float) });

        private TreeWindow window;
        private GameObject backdrop;
        private Button toggle;
        private Button route;
        private Button previousTarget;
        private Button nextTarget;
        private Button contentViewButton;
        private Button nameViewButton;
        private Button distanceSortButton;
        private Button unallocatedButton;
        private Button allocatedButton;
        private Button showNodeButton;
        private readonly List<Button> rows = [];
        private readonly List<Button> filterButtons = [];
        private readonly List<TextMeshProUGUI> rowLabels = [];
        private RectTransform panel;
        private TMP_InputField search;
        private TextMeshProUGUI heading, status, pageText, detailTitle, detailBody, detailLocation, targetText, hint, viewLabel, searchPlaceholder;
        private List<EffectGroup> groups = [];
        private List<EffectGroup> filtered = [];
        /// <summary>
        /// Distance of each filtered group's closest matching target, filled by RankGroup and read
        /// when sorting and drawing row prefixes; int.MaxValue stays here when no target matched
        /// the query or DistanceTo returned it.
        /// </summary>
        private readonly Dictionary<EffectGroup, int> groupDistances = [];
        /// <summary>
        /// Index into the group's Targets of that closest target, used by PreferredTarget while
        /// distance sorting applies.
        /// </summary>
        private readonly Dictionary<EffectGroup, int> nearestTargets = [];
        /// <summary>
        /// Target the user stepped to with the arrow buttons, kept per group so that reselecting
        /// the group returns to it; cleared on every build because the groups are recollected.
        /// </summary>
        private readonly Dictionary<EffectGroup, EffectTarget> chosenTargets = [];
        private EffectGroup selected;
        private int page;
        private int targetIndex;
        private int filter;
        /// <summary>
        /// Incremented by Hide, MarkDirty and StartBuild; a Build coroutine holds the value it
        /// started with and stops as soon as the two differ.
        /// </summary>
        private int generation;
        /// <summary>
        /// The same token scheme for the distance coroutine, bumped by InvalidateDistances.
        /// </summary>
        private int distanceGeneration;
        /// <summary>
        /// Craft mode captured in Show; a later mismatch with the window closes the panel.
        /// </summary>
        private bool craft;
        /// <summary>
        /// Set by MarkDirty and cleared by StartBuild; while set, actions are refused and Update
        /// starts a rebuild once rebuildAt has passed.
        /// </summary>
        private bool dirty;
        private bool building;
        private bool sortByDistance;
        private bool contentView = true;
        private bool distanceBusy;
        private bool allocatedView;
        /// <summary>
        /// Time after which a dirty panel may rebuild: 0.2 s after the last MarkDirty, so several
        /// marks in quick succession lead to a single build.
        /// </summary>
        private float rebuildAt;
        /// <summary>
        /// Next time Update re-checks the completed distance ranking against the window, throttled
        /// to every 0.5 s.
        /// </summary>
        private float distanceCheckAt;
        /// <summary>
        /// Language last used for label text; Update reruns RefreshLocalizedText when
        /// Words.Language differs.
        /// </summary>
        private string language;
        /// <summary>
        /// Value of L.CurrentLanguage() captured in Show; a change closes the panel instead of
        /// relabelling it.
        /// </summary>
        private string sourceLanguage;
        private string distanceError;
        /// <summary>
        /// Player and progress objects captured in Show and compared by reference to detect a
        /// different character or progress state.
        /// </summary>
        private object character, progress;
        private Coroutine build;
        private Coroutine distanceBuild;
        /// <summary>
        /// distances holds the last ranking that finished successfully; distanceCandidate holds the
        /// one being computed and supplies the progress counts shown in the status line.
        /// </summary>
        private DistanceRanking distances;
        private DistanceRanking distanceCandidate;

        public bool Open => backdrop != null && backdrop.activeInHierarchy;
        /// <summary>
        /// Distance sorting applies only in the unallocated view, when the user has turned it on
        /// and Plugin reports it available.
        /// </summary>
        private bool DistanceEnabled => !allocatedView && sortByDistance && Plugin.DistanceAvailable;

        public static CataloguePanel Get(TreeWindow w) => w == null ? null : w.GetComponent<CataloguePanel>();
        /// <summary>
        /// Can be called repeatedly: it reuses an existing component, always refreshes the window
        /// reference and builds the UI only while no toggle button exists. It returns early when
        /// the window has no Root to parent the UI under.
        /// </summary>
        public static void Ensure(TreeWindow w)
        {
            if (w == null || w.Root == null) return;
            var c = Get(w) ?? w.gameObject.AddComponent<CataloguePanel>();
            c.window = w;
            if (c.toggle == null) c.Create();
        }

        /// <summary>
        /// Builds the UI under the window root: the open button and a dimmed full-screen backdrop
        /// holding a fixed 1120×780 card with the heading, view buttons, search, filters, PageSize
        /// rows, paging, detail pane and actions. Hide runs first and the lists are cleared so a
        /// second Create keeps no references to old rows and leaves no build running. The backdrop
        /// ends inactive, and the language is captured before RefreshLocalizedText so Update does
        /// not relabel again on its next frame.
        /// </summary>
        private void Create()
        {
            Hide();
            rows.Clear();
            rowLabels.Clear();
            filterButtons.Clear();
            selected = null;
            toggle = UiKit.Button(window.Root, Words.Get("catalogue.open"), new Vector2(1f, 1f), new Vector2(-183f, -104f), new Vector2(190f, 38f), Show, 16);
            toggle.gameObject.name = "PoVTreePlannerButton";
            backdrop = UiKit.Go("PoVTreePlannerModal", window.Root);
            UiKit.Stretch(backdrop);
            var dim = backdrop.AddComponent<Image>();
            dim.color = new Color(0, 0, 0, .70f);
            // Catching raycasts on the dim layer keeps clicks from reaching the tree underneath
            // while the modal is open.
            dim.raycastTarget = true;
            var card = UiKit.Go("Panel", backdrop.transform);
            panel = UiKit.Rect(card, new Vector2(.5f, .5f), Vector2.zero, new Vector2(1120, 780));
            var art = card.AddComponent<Image>();
            art.sprite = UiKit.ArtPanel;
            art.type = Image.Type.Sliced;
            art.color = Color.white;
            art.raycastTarget = true;
            heading = Label(card.transform, "Title", "", 27, Gold, 24, -25, 650, 40, TextAlignmentOptions.TopLeft);
            unallocatedButton = UiKit.Button(card.transform, "", new Vector2(0f, 1f), new Vector2(784f, -44f), new Vector2(164f, 36f), () => SetAllocatedView(false), 16);
            allocatedButton = UiKit.Button(card.transform, "", new Vector2(0f, 1f), new Vector2(964f, -44f), new Vector2(164f, 36f), () => SetAllocatedView(true), 16);
            UiKit.Button(card.transform, "×", new Vector2(1f, 1f), new Vector2(-32f, -40f), new Vector2(42f, 36f), Hide, 24);
            hint = Label(card.transform, "Hint", Words.Get("ui.search_effects_and_inspect_their_nodes_allocate_change_choices"), 16, Body, 24, -72, 1072, 32, TextAlignmentOptions.TopLeft);
            search = CreateSearch(card.transform);
            var names = new[] { Words.Get("filter.all"), Words.Get("filter.major"), Words.Get("filter.choices") };
            for (int n = 0; n < names.Length; n++)
            {
                // Copied to a local because the lambda would otherwise capture the shared loop
                // variable and see its final value.
                int index = n;
                // Filter 0 shows all groups, 1 major non-choice groups and 2 choice groups, as
                // tested in ApplyFilter; a change returns to the first page.
                filterButtons.Add(UiKit.Button(card.transform, names[n], new Vector2(0, 1), new Vector2(82 + n * 146, -174), new Vector2(136, 34), () => { filter = index; page = 0; ApplyFilter(); }, 16));
            }
            distanceSortButton = UiKit.Button(card.transform, "", new Vector2(0, 1), new Vector2(545, -174), new Vector2(190, 34), () => SetDistanceSort(!sortByDistance), 15);
            viewLabel = Label(card.transform, "ListViewLabel", Words.Get("view.label"), 15, Body, 650, -160, 100, 30, TextAlignmentOptions.TopLeft);
            contentViewButton = UiKit.Button(card.transform, "", new Vector2(0, 1), new Vector2(852, -174), new Vector2(164, 34), () => SetContentView(true), 16);
            nameViewButton = UiKit.Button(card.transform, "", new Vector2(0, 1), new Vector2(1020, -174), new Vector2(152, 34), () => SetContentView(false), 16);
            RefreshViewButtons();
            status = Label(card.transform, "Status", "", 15, Gold, 24, -202, 1072, 30, TextAlignmentOptions.TopLeft);
            // Rows sit 64 px apart starting at y -273, so row 6 lands at -657; the index each
            // button passes to SelectRow is relative to the current page.
            for (int row = 0; row < PageSize; row++)
            {
                int index = row;
                var b = UiKit.Button(card.transform, "", new Vector2(0, 1), new Vector2(281, -273 - row * 64), new Vector2(514, 60), () => SelectRow(index), 17);
                var label = b.GetComponentInChildren<TextMeshProUGUI>();
                label.alignment = TextAlignmentOptions.MidlineLeft;
                label.enableAutoSizing = false;
                label.fontSize = 17;
                // Rich text is off so effect text containing angle brackets is shown literally.
                label.richText = false;
                label.overflowMode = TextOverflowModes.Ellipsis;
                rows.Add(b);
                rowLabels.Add(label);
            }
            // Previous page; ignored on the first page.
            UiKit.Button(card.transform, "‹", new Vector2(0, 0), new Vector2(54, 35), new Vector2(58, 34), () => { if (page > 0) { page--; RenderPage(); } }, 22);
            pageText = Label(card.transform, "Page", "", 16, Body, 120, -724, 300, 38, TextAlignmentOptions.Center);
            // Next page only when an entry exists beyond the current page: with 14 entries, page 1
            // stops here because (1+1)*7 is not below 14.
            UiKit.Button(card.transform, "›", new Vector2(0, 0), new Vector2(508, 35), new Vector2(58, 34), () => { if ((page + 1) * PageSize < filtered.Count) { page++; RenderPage(); } }, 22);

            detailTitle = Label(card.transform, "EffectTitle", "", 23, Gold, 568, -242, 524, 58);
            detailLocation = Label(card.transform, "Location", "", 15, Body, 568, -306, 524, 60);
            detailBody = CreateDetailScroll(card.transform);
            targetText = Label(card.transform, "Target", "", 15, Body, 630, -640, 398, 34, TextAlignmentOptions.Center);
            // Steps through the selected group's node locations, wrapping at either end.
            previousTarget = UiKit.Button(card.transform, "‹", new Vector2(0, 1), new Vector2(596, -658), new Vector2(48, 32), () => ChangeTarget(-1), 20);
            nextTarget = UiKit.Button(card.transform, "›", new Vector2(0, 1), new Vector2(1064, -658), new Vector2(48, 32), () => ChangeTarget(1), 20);
            showNodeButton = UiKit.Button(card.transform, Words.Get("action.show"), new Vector2(0f, 0f), new Vector2(687f, 42f), new Vector2(226f, 46f), ShowSelected, 18);
            // Its label switches between route, choices and details in SetDetail.
            route = UiKit.Button(card.transform, Words.Get("action.route"), new Vector2(0f, 0f), new Vector2(971f, 42f), new Vector2(226f, 46f), QueueSelected, 18, true);
            backdrop.SetActive(false);
            Words.RefreshLanguage();
            language = Words.Language;
            RefreshLocalizedText();
        }
        /// <summary>
        /// Rewrites every label that comes from Words, then redraws the heading, view buttons,
        /// status, page and detail so that composed texts follow the new language; SetDetail keeps
        /// the scroll position.
        /// </summary>
        private void RefreshLocalizedText()
        {
            toggle.GetComponentInChildren<TextMeshProUGUI>().text = Words.Get("catalogue.open");
            hint.text = Words.Get("ui.search_effects_and_inspect_their_nodes_allocate_change_choices");
            viewLabel.text = Words.Get("view.label");
            searchPlaceholder.text = Words.Get("ui.search_name_effect_category_or_node_id");
            var labels = new[] { "filter.all", "filter.major", "filter.choices" };
            for (int i = 0; i < filterButtons.Count; i++)
                filterButtons[i].GetComponentInChildren<TextMeshProUGUI>().text = Words.Get(labels[i]);
            showNodeButton.GetComponentInChildren<TextMeshProUGUI>().text = Words.Get("action.show");
            RefreshHeading();
            RefreshViewButtons();
            RefreshStatus();
            RenderPage();
            SetDetail(true);
        }

        /// <summary>
        /// Creates a label anchored at its top-left corner and positioned by x and y from the
        /// parent's top-left corner, with rich text disabled.
        /// </summary>
        private static TextMeshProUGUI Label(Transform parent, string name, string text, float size, Color color, float x, float y, float width, float height, TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft)
        {
            var label = UiKit.Text(parent, name, text, size, color, alignment);
            UiKit.Rect(label.gameObject, new Vector2(0f, 1f), new Vector2(x, y), new Vector2(width, height), new Vector2(0f, 1f));
            label.richText = false;
            return label;
        }
        /// <summary>
        /// Builds a single-line search box capped at 200 characters; every edit returns to the
        /// first page and reruns ApplyFilter, so filtering happens on each keystroke.
        /// </summary>
        private TMP_InputField CreateSearch(Transform parent)
        {
            var go = UiKit.Go("Search", parent);
            UiKit.Rect(go, new Vector2(0f, 1f), new Vector2(24f, -112f), new Vector2(1072f, 38f), new Vector2(0f, 1f));
            var bg = go.AddComponent<Image>();
            bg.color = new Color(.06f, .07f, .09f, .92f);
            var viewportGo = UiKit.Go("Viewport", go.transform);
            UiKit.Stretch(viewportGo, 12f, 12f, 3f, 3f);
            viewportGo.AddComponent<RectMask2D>();
            var text = UiKit.Text(viewportGo.transform, "Text", "", 18, Body, TextAlignmentOptions.MidlineLeft, false);
            UiKit.Stretch(text.gameObject);
            text.richText = false;
            var placeholder = UiKit.Text(viewportGo.transform, "Placeholder", Words.Get("ui.search_name_effect_category_or_node_id"), 17, new Color(.6f, .6f, .58f), TextAlignmentOptions.MidlineLeft, false);
            searchPlaceholder = placeholder;
            UiKit.Stretch(placeholder.gameObject);
            var input = go.AddComponent<TMP_InputField>();
            input.targetGraphic = bg;
            input.textViewport = viewportGo.transform as RectTransform;
            input.textComponent = text;
            input.placeholder = placeholder;
            input.fontAsset = text.font;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.characterLimit = 200;
            input.onValueChanged.AddListener(_ => { page = 0; ApplyFilter(); });
            return input;
        }
        /// <summary>
        /// Builds the scrollable description area: the text is anchored to the viewport's top,
        /// grows to its preferred height through the ContentSizeFitter and scrolls only vertically,
        /// clamped at both ends. SetDetail resets the returned label's anchoredPosition to scroll
        /// back to the top.
        /// </summary>
        private TextMeshProUGUI CreateDetailScroll(Transform parent)
        {
            var go = UiKit.Go("DetailsScroll", parent);
            UiKit.Rect(go, new Vector2(0f, 1f), new Vector2(568f, -370f), new Vector2(524f, 258f), new Vector2(0f, 1f));
            var bg = go.AddComponent<Image>();
            bg.color = new Color(0, 0, 0, .08f);
            bg.raycastTarget = true;
            var viewport = UiKit.Go("Viewport", go.transform);
            UiKit.Stretch(viewport);
            viewport.AddComponent<RectMask2D>();
            var text = UiKit.Text(viewport.transform, "Description", "", 18, Body, TextAlignmentOptions.TopLeft, false);
            var content = text.rectTransform;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = new Vector2(-18f, 0f);
            content.anchoredPosition = Vector2.zero;
            text.richText = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = go.AddComponent<ScrollRect>();
            scroll.viewport = viewport.transform as RectTransform;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            return text;
        }

        /// <summary>
        /// Does nothing unless the catalogue option is on and a tree window is open. It records the
        /// context the list depends on, applies the stored view and sort settings, opens the modal
        /// above its siblings and starts a fresh build, clearing any earlier selection.
        /// </summary>
        public void Show()
        {
            if (!Plugin.CatalogueEnabled.Value || !TreeWindow.IsOpen) return;
            window.FocusSearch(false);
            window.HideTooltip();
            Words.RefreshLanguage();
            craft = window.CraftMode;
            language = Words.Language;
            sourceLanguage = L.CurrentLanguage();
            character = Player.m_localPlayer;
            progress = Progress.Current;
            sortByDistance = Plugin.SortByDistance.Value;
            contentView = Plugin.EffectContentView.Value;
            RefreshLocalizedText();
            backdrop.SetActive(true);
            backdrop.transform.SetAsLastSibling();
            var root = (RectTransform)window.Root;
            // Scales the card down to fit but never up; the 1160×820 reference leaves a 20 px
            // margin around the 1120×780 card. A 1000×820 root gives min(1, 0.862, 1) = 0.862.
            float fit = Mathf.Min(1f, Mathf.Min(root.rect.width / 1160f, root.rect.height / 820f));
            panel.localScale = Vector3.one * fit;
            RefreshHeading();
            page = 0;
            selected = null;
            SetDetail(false);
            StartBuild();
        }
        private void RefreshHeading() => heading.text = (allocatedView ? Words.Get("catalogue.allocated_heading") : Words.Get("catalogue.unallocated_heading")) + (craft ? Words.Get("tree.crafting") : Words.Get("tree.skill"));
        /// <summary>
        /// Switching between the unallocated and allocated views needs a rebuild because Build
        /// reads from a different node source for each.
        /// </summary>
        private void SetAllocatedView(bool value)
        {
            if (allocatedView == value) return;
            allocatedView = value;
            page = 0;
            RefreshHeading();
            RefreshViewButtons();
            StartBuild();
        }
        /// <summary>
        /// Closing stops the build coroutine and any distance work and bumps generation so that a
        /// running Build exits at its next check; the collected groups stay until the next
        /// StartBuild.
        /// </summary>
        public void Hide()
        {
            if (search != null) search.DeactivateInputField();
            if (backdrop != null) backdrop.SetActive(false);
            generation++;
            if (build != null) StopCoroutine(build);
            build = null;
            building = false;
            InvalidateDistances();
        }
        /// <summary>
        /// Called when the tree data may have changed. Distance results are always discarded; when
        /// the panel is open the current build is cancelled and Update schedules a rebuild 0.2 s
        /// later, while the rows on screen remain until then with actions disabled.
        /// </summary>
        public void MarkDirty()
        {
            InvalidateDistances();
            dirty = true;
            if (!Open) return;
            generation++;
            if (build != null) StopCoroutine(build);
            build = null;
            building = false;
            rebuildAt = Time.unscaledTime + .2f;
            RefreshStatus();
            RenderPage();
            SetDetail(true);
        }
        /// <summary>
        /// Runs every frame. It keeps the open button's visibility in step with the option and
        /// relabels after a language change even while closed. Only when the panel is open does it
        /// close on a changed context, pick up setting changes made elsewhere, re-check the
        /// distance ranking every 0.5 s and start the delayed rebuild.
        /// </summary>
        private void Update()
        {
            if (toggle != null) toggle.gameObject.SetActive(Plugin.CatalogueEnabled.Value);
            if (toggle != null && language != Words.Language) { language = Words.Language; RefreshLocalizedText(); }
            if (!Open) return;
            if (!Plugin.CatalogueEnabled.Value) { Hide(); return; }
            if (!TreeWindow.IsOpen || window.CraftMode != craft || sourceLanguage != L.CurrentLanguage() || character != Player.m_localPlayer || progress != Progress.Current)
            {
                Hide();
                return;
            }
            // Passing persist false applies the stored value without writing it back.
            if (contentView != Plugin.EffectContentView.Value) SetContentView(Plugin.EffectContentView.Value, false);
            if (sortByDistance != Plugin.SortByDistance.Value) SetDistanceSort(Plugin.SortByDistance.Value, false);
            // Only runs while a completed ranking is in use; a mismatch discards it and schedules
            // a rebuild.
            if (DistanceEnabled && distances != null && Time.unscaledTime >= distanceCheckAt)
            {
                distanceCheckAt = Time.unscaledTime + .5f;
                if (!distances.Matches(window)) MarkDirty();
            }
            if (dirty && !building && Time.unscaledTime >= rebuildAt) StartBuild();
        }

        /// <summary>
        /// Resets everything derived from the previous build (distances, remembered targets,
        /// selection and lists), then starts Build with a new generation token and the current
        /// view. The empty list is drawn at once so that stale rows disappear.
        /// </summary>
        private void StartBuild()
        {
            dirty = false;
            generation++;
            InvalidateDistances();
            chosenTargets.Clear();
            if (build != null) StopCoroutine(build);
            building = true;
            selected = null;
            SetDetail(false);
            RefreshStatus();
            groups.Clear();
            filtered.Clear();
            RenderPage();
            build = StartCoroutine(Build(generation, allocatedView));
        }
        /// <summary>
        /// Collects effect groups from the chosen node source across frames. It first waits for
        /// window.Ready, then reads nodes in batches of 32, yielding after indexes 31, 63 and so
        /// on. Before each node it rechecks the token and Open, so a newer build or a close ends
        /// it. A failing source is logged and yields no nodes, and a failing node is logged once
        /// and skipped. At the end the groups are finished, sorted and filtered, and the distance
        /// ranking is requested.
        /// </summary>
        private IEnumerator Build(int token, bool allocated)
        {
            yield return null;
            while (!window.Ready)
            {
                if (token != generation || !Open) yield break;
                yield return null;
            }
            var collected = new Dictionary<string, EffectGroup>(StringComparer.Ordinal);
            Node[] source;
            try { source = allocated ? Catalogue.AllocatedSource(window) : Catalogue.Source(window); } catch (Exception ex) { Plugin.Warn("Catalogue source", ex); source = Array.Empty<Node>(); }
            for (int i = 0; i < source.Length; i++)
            {
                if (token != generation || !Open) yield break;
                try { if (allocated) Catalogue.AppendAllocated(window, source[i], collected); else Catalogue.Append(window, source[i], collected); }
                catch (Exception ex) { Plugin.WarnOnce("catalogue-entry", $"Some node descriptions could not be read: {ex.Message}"); }
                if ((i & 31) == 31) yield return null;
            }
            if (token != generation || !Open) yield break;
            Catalogue.Finish(collected.Values);
            groups = collected.Values.ToList();
            SortGroups();
            building = false;
            build = null;
            selected = null;
            ApplyFilter();
            EnsureDistances();
        }

        /// <summary>
        /// Cancels any distance computation and clears the per-group distance data. With
        /// keepCompleted, the last successful ranking is kept so that EnsureDistances can reuse it
        /// when distance sort is turned back on, if it still matches the window.
        /// </summary>
        private void InvalidateDistances(bool keepCompleted = false)
        {
            distanceGeneration++;
            if (distanceBuild != null) StopCoroutine(distanceBuild);
            distanceBuild = null;
            distanceBusy = false;
            distanceCandidate = null;
            distanceError = null;
            if (!keepCompleted) distances = null;
            groupDistances.Clear();
            nearestTargets.Clear();
        }
        /// <summary>
        /// Starts a distance computation only when distance sorting applies, the list is built and
        /// not dirty, nothing is already running and no error was recorded. A recorded error blocks
        /// retries until InvalidateDistances or SetDistanceSort clears it. A ranking that succeeded
        /// and still matches is reused as is.
        /// </summary>
        private void EnsureDistances()
        {
            if (!DistanceEnabled || !Open || building || dirty || distanceBusy || distanceError != null) return;
            if (distances != null)
            {
                if (distances.Success && distances.Matches(window)) return;
                InvalidateDistances();
            }
            distanceBusy = true;
            distanceCandidate = new DistanceRanking();
            RefreshStatus();
            SetDetail(true);
            distanceBuild = StartCoroutine(BuildDistances(distanceGeneration, distanceCandidate));
        }
        /// <summary>
        /// Steps the candidate's enumerator by hand because C# forbids yield return inside a try
        /// block that has a catch; each MoveNext sits in its own try so an exception becomes an
        /// error message. The loop ends when the work finishes or fails, or when the token, Open or
        /// DistanceEnabled change. In those last cases the coroutine exits without touching state
        /// that a newer run owns.
        /// </summary>
        private IEnumerator BuildDistances(int token, DistanceRanking candidate)
        {
            yield return null;
            IEnumerator work = null;
            try { work = candidate.Build(window); }
            catch (Exception ex)
            {
                Plugin.Warn("Distance ranking", ex);
                if (token != distanceGeneration || !Open || !DistanceEnabled) yield break;
                distanceBuild = null;
                distanceBusy = false;
                distanceCandidate = null;
                distanceError = ex.Message;
                ApplyFilter(true);
                yield break;
            }
            string processError = null;
            while (token == distanceGeneration && Open && DistanceEnabled)
            {
                bool completed;
                try { completed = work.MoveNext(); }
                catch (Exception ex) { Plugin.Warn("Distance ranking", ex); processError = ex.Message; break; }
                if (!completed) break;
                // After each step the status shows the candidate's processed and total counts.
                RefreshStatus();
                yield return work.Current;
            }
            (work as IDisposable)?.Dispose();
            if (token != distanceGeneration || !Open || !DistanceEnabled) yield break;
            distanceBuild = null;
            distanceBusy = false;
            distanceCandidate = null;
            // On failure the error is recorded and the list is redrawn in text order, and the
            // status line reports the failure.
            if (processError != null || !candidate.Success)
            {
                distanceError = processError ?? candidate.Error ?? Words.Get("ui.unavailable");
                ApplyFilter(true);
                yield break;
            }
            // The tree changed during the computation, so the result is discarded and a rebuild is
            // scheduled.
            if (!candidate.Matches(window))
            {
                MarkDirty();
                yield break;
            }
            distances = candidate;
            distanceCheckAt = Time.unscaledTime + .5f;
            ApplyFilter(true);
        }
        /// <summary>
        /// Returns the description with each run of whitespace, including line breaks, collapsed to
        /// one space; for example "+5  fire\n damage" becomes "+5 fire damage". An empty or
        /// whitespace-only description falls back to the title.
        /// </summary>
        private static string ListContent(EffectGroup group)
        {
            string content = string.Join(' ', (group.Description ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            return content.Length > 0 ? content : group.Title;
        }
        /// <summary>
        /// The effect view orders by the collapsed text and then by title; the name view orders by
        /// title and then by raw description. The comparisons are case-insensitive in the current
        /// culture, except the description tiebreak, which is ordinal.
        /// </summary>
        private void SortGroups()
        {
            groups = contentView
                ? groups.OrderBy(ListContent, StringComparer.CurrentCultureIgnoreCase).ThenBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase).ToList()
                : groups.OrderBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase).ThenBy(g => g.Description, StringComparer.Ordinal).ToList();
        }
        private void SetContentView(bool value, bool persist = true)
        {
            contentView = value;
            if (persist) Plugin.EffectContentView.Value = value;
            RefreshViewButtons();
            SortGroups();
            ApplyFilter(true);
        }
        /// <summary>
        /// Turning distance sort off keeps the completed ranking for later reuse; turning it on
        /// clears an earlier error so that EnsureDistances retries.
        /// </summary>
        private void SetDistanceSort(bool value, bool persist = true)
        {
            sortByDistance = value;
            if (persist) Plugin.SortByDistance.Value = value;
            if (!DistanceEnabled) InvalidateDistances(true);
            else distanceError = null;
            RefreshViewButtons();
            ApplyFilter(true);
            EnsureDistances();
        }
        /// <summary>
        /// A check mark prefixes the active choice of each pair. The distance button is disabled in
        /// the allocated view or where Plugin reports distance unavailable, and its label names the
        /// order actually in use.
        /// </summary>
        private void RefreshViewButtons()
        {
            unallocatedButton.GetComponentInChildren<TextMeshProUGUI>().text = (allocatedView ? "" : "✓ ") + Words.Get("catalogue.unallocated");
            allocatedButton.GetComponentInChildren<TextMeshProUGUI>().text = (allocatedView ? "✓ " : "") + Words.Get("catalogue.allocated");
            contentViewButton.GetComponentInChildren<TextMeshProUGUI>().text = (contentView ? "✓ " : "") + Words.Get("view.effects");
            nameViewButton.GetComponentInChildren<TextMeshProUGUI>().text = (!contentView ? "✓ " : "") + Words.Get("view.name");
            distanceSortButton.interactable = !allocatedView && Plugin.DistanceAvailable;
            distanceSortButton.GetComponentInChildren<TextMeshProUGUI>().text = DistanceEnabled ? Words.Get("sort.distance") : contentView ? Words.Get("sort.text") : Words.Get("sort.name");
        }
        /// <summary>
        /// Messages are checked in priority order: collecting, then distance progress, then why
        /// distance sort is not applied, then the total and shown group counts.
        /// </summary>
        private void RefreshStatus()
        {
            if (status == null) return;
            if (building || dirty) status.text = allocatedView ? Words.Get("ui.collecting_allocated_effects") : Words.Get("ui.collecting_unallocated_effects");
            else if (distanceBusy) status.text = string.Format(Words.Get("ui.calculating_node_distances_0_1_you_can_keep_browsing"), distanceCandidate?.Processed ?? 0, distanceCandidate?.Total ?? 0);
            else if (!allocatedView && sortByDistance && !Plugin.DistanceAvailable) status.text = Words.Get("ui.distance_sorting_is_unavailable_for_this_pov_version_using");
            else if (DistanceEnabled && distanceError != null) status.text = Words.Get("ui.distance_calculation_failed_using_the_default_order_toggle_distance");
            else status.text = string.Format(Words.Get("ui.0_effects_1_shown_identical_effects_grouped"), groups.Count, filtered.Count);
        }
        private static bool Contains(string value, string query)
            => value != null && value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// Finds the closest matching target of a group. When the query is empty or matches the
        /// title, description or category, all targets compete; otherwise only targets whose node
        /// id or location contain the query. On ties the earlier target is kept. If none match,
        /// best stays int.MaxValue and the index -1 is stored as 0, so the group sorts last and
        /// selects its first target.
        /// </summary>
        private void RankGroup(EffectGroup group, string query)
        {
            bool groupMatches = query.Length == 0 || Contains(group.Title, query) || Contains(group.Description, query) || Contains(group.Category, query);
            int best = int.MaxValue;
            int bestIndex = -1;
            for (int i = 0; i < group.Targets.Count; i++)
            {
                var target = group.Targets[i];
                if (!groupMatches && !Contains(target.Node.Id, query) && !Contains(target.Location, query)) continue;
                int distance = distances.DistanceTo(target.Node.Id);
                if (bestIndex < 0 || distance < best)
                {
                    best = distance;
                    bestIndex = i;
                }
            }
            groupDistances[group] = best;
            nearestTargets[group] = Math.Max(0, bestIndex);
        }
        /// <summary>
        /// Uses the target the user stepped to if it is still in the group, otherwise the nearest
        /// one while distance sorting applies, otherwise the first.
        /// </summary>
        private int PreferredTarget(EffectGroup group)
        {
            if (chosenTargets.TryGetValue(group, out var chosen))
            {
                int chosenIndex = group.Targets.IndexOf(chosen);
                if (chosenIndex >= 0) return chosenIndex;
            }
            return DistanceEnabled && nearestTargets.TryGetValue(group, out int index) ? index : 0;
        }
        /// <summary>
        /// int.MaxValue reads as no distance and 0 as connected; 3 becomes "3" followed by the
        /// nodes suffix.
        /// </summary>
        private static string DistanceText(int distance) => distance == int.MaxValue ? Words.Get("distance.none") : distance == 0 ? Words.Get("distance.connected") : distance + Words.Get("distance.nodes");
        /// <summary>
        /// Recomputes the visible list from groups using the filter button and the trimmed search
        /// text. When a successful ranking exists, each group is ranked and the list is reordered
        /// by distance; OrderBy is stable, so equal distances keep the text order from SortGroups.
        /// A ranking that no longer matches the window marks the panel dirty instead.
        /// </summary>
        private void ApplyFilter(bool preserveSelection = false)
        {
            if (DistanceEnabled && distances != null && !distances.Matches(window))
            {
                MarkDirty();
                return;
            }
            string query = search == null ? "" : search.text.Trim();
            filtered = groups.Where(g => (filter != 1 || g.Major && !g.Choice) && (filter != 2 || g.Choice) && (query.Length == 0 || g.Search.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            groupDistances.Clear();
            nearestTargets.Clear();
            if (DistanceEnabled && distances != null && distances.Success)
            {
                foreach (var g in filtered) RankGroup(g, query);
                filtered = filtered.OrderBy(group => groupDistances[group]).ToList();
            }
            // A selection that was filtered out is dropped; otherwise its target is recomputed,
            // because new distances may change the nearest one.
            bool selectedMissing = selected != null && !filtered.Contains(selected);
            if (selectedMissing)
            {
                selected = null;
                targetIndex = 0;
            }
            int previousIndex = targetIndex;
            if (selected != null) targetIndex = PreferredTarget(selected);
            // With preserveSelection the page jumps to wherever the selection now sits.
            if (preserveSelection && selected != null)
            {
                int index = filtered.IndexOf(selected);
                if (index >= 0) page = index / PageSize;
            }
            // Clamps the page to the last one: with 15 entries the maximum is (15-1)/7 = 2, and
            // with none, (0-1)/7 truncates to 0.
            page = Math.Min(page, Math.Max(0, (filtered.Count - 1) / PageSize));
            RefreshStatus();
            RenderPage();
            // The scroll position is kept only when the same selection and target are still shown.
            SetDetail(preserveSelection && !selectedMissing && previousIndex == targetIndex);
        }
        /// <summary>
        /// Fills the row buttons for the current page and hides the rows past the end. A label
        /// joins an optional distance prefix, the effect text or title, a count such as "  ×3" when
        /// the group has several targets, and the choice suffix. The effect view allows two wrapped
        /// lines and the name view one.
        /// </summary>
        private void RenderPage()
        {
            for (int row = 0; row < rows.Count; row++)
            {
                int index = page * PageSize + row;
                rows[row].gameObject.SetActive(index < filtered.Count);
                if (index >= filtered.Count) continue;
                var g = filtered[index];
                string distancePrefix = DistanceEnabled && groupDistances.TryGetValue(g, out int distance) ? "[" + DistanceText(distance) + "] " : "";
                rowLabels[row].text = distancePrefix + (contentView ? ListContent(g) : g.Title) + (g.Targets.Count > 1 ? "  ×" + g.Targets.Count : "") + (g.Choice ? Words.Get("ui.choice") : "");
                rowLabels[row].textWrappingMode = contentView ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
                rowLabels[row].maxVisibleLines = contentView ? 2 : 1;
                rowLabels[row].color = g == selected ? Gold : Body;
            }
            // The page count rounds up: 15 entries give (15+6)/7 = 3, and an empty list still
            // shows 1 / 1.
            pageText.text = $"{page + 1} / {Math.Max(1, (filtered.Count + PageSize - 1) / PageSize)}";
        }
        private void SelectRow(int row)
        {
            int index = page * PageSize + row;
            if (index >= filtered.Count) return;
            selected = filtered[index];
            targetIndex = PreferredTarget(selected);
            RenderPage();
            SetDetail();
        }
        /// <summary>
        /// Steps with wraparound: at index 0 of 3 targets, delta -1 gives (0-1+3)%3 = 2. The new
        /// target is remembered for this group.
        /// </summary>
        private void ChangeTarget(int delta)
        {
            if (selected == null) return;
            targetIndex = (targetIndex + delta + selected.Targets.Count) % selected.Targets.Count;
            chosenTargets[selected] = selected.Targets[targetIndex];
            SetDetail();
        }
        /// <summary>
        /// Null when nothing is selected or the index falls outside the group's targets.
        /// </summary>
        private EffectTarget Target => selected != null && targetIndex >= 0 && targetIndex < selected.Targets.Count ? selected.Targets[targetIndex] : null;
        /// <summary>
        /// Shows the selection's title, location, node id, description and notes. The action label
        /// reads details in the allocated view, choices when the target node is held, and route
        /// otherwise. The action is enabled only when the list is current and the node is held or
        /// routing is available. Without a target the pane shows a prompt and disables its buttons.
        /// </summary>
        private void SetDetail(bool preserveScroll = false)
        {
            route.GetComponentInChildren<TextMeshProUGUI>().text = allocatedView ? Words.Get("action.details") : Target?.Held == true ? Words.Get("action.choices") : Words.Get("action.route");
            var target = Target;
            if (target == null)
            {
                detailTitle.text = Words.Get("ui.select_an_effect");
                detailLocation.text = "";
                detailBody.text = Words.Get("ui.select_an_effect_to_see_its_description_and_nodes");
                targetText.text = "";
                route.interactable = false;
                previousTarget.interactable = nextTarget.interactable = false;
                return;
            }
            detailTitle.text = selected.Title;
            detailLocation.text = target.Location + "\n" + target.Node.Id;
            detailBody.text = (string.IsNullOrWhiteSpace(selected.Description) ? Words.Get("catalogue.native_details") : selected.Description) + (selected.Choice ? "\n\n" + Words.Get("ui.choice_effect_alternatives_on_this_node_are_exclusive_review") : "");
            if (allocatedView)
            {
                detailBody.text += "\n\n" + Words.Get("ui.this_entry_belongs_to_an_allocated_node_open_its");
                if (target.Granted) detailBody.text += "\n" + Words.Get("ui.this_node_is_granted_by_another_effect_check_its");
            }
            if (DistanceEnabled)
            {
                if (distances != null && distances.Success)
                    detailBody.text += "\n\n" + Words.Get("ui.additional_connections") + DistanceText(distances.DistanceTo(target.Node.Id)) + Words.Get("ui.selected_location_any_extra_cost_to_purchase_or_change");
                else if (distanceBusy)
                    detailBody.text += "\n\n" + Words.Get("ui.calculating_distance_any_extra_choice_purchase_or_change_cost");
            }
            // Resetting anchoredPosition scrolls the description back to its top.
            if (!preserveScroll) detailBody.rectTransform.anchoredPosition = Vector2.zero;
            targetText.text = string.Format(Words.Get("ui.node_location_0_1"), targetIndex + 1, selected.Targets.Count);
            previousTarget.interactable = nextTarget.interactable = selected.Targets.Count > 1;
            route.interactable = !dirty && !building && (target.Held || Plugin.RoutingAvailable);
        }
        /// <summary>
        /// Closes the panel, moves the view to the target node and shows its tooltip.
        /// </summary>
        private void ShowSelected()
        {
            if (!SelectionIsCurrent()) return;
            var target = Target;
            if (target == null) return;
            Hide();
            Focus(target.Node);
            window.ShowTooltip(target.Node);
        }
        /// <summary>
        /// In the allocated view it pins the node's tooltip, or marks the list dirty if the node is
        /// no longer held. In the unallocated view, a node already held or pending is handled the
        /// same way. Otherwise Plugin.SelectRoute plans a route: a failure leaves the panel open
        /// with the message in the status line, and a success closes it and focuses the returned
        /// goal, or the target when no goal is returned.
        /// </summary>
        private void QueueSelected()
        {
            if (!SelectionIsCurrent()) return;
            var target = Target;
            if (target == null) return;
            if (allocatedView)
            {
                if (!Catalogue.Held(window, target.Node)) { MarkDirty(); return; }
                Hide();
                Focus(target.Node);
                window.PinTooltip(target.Node);
                return;
            }
            if (Catalogue.Held(window, target.Node) || window.IsPending(target.Node.Id))
            {
                Hide();
                Focus(target.Node);
                window.PinTooltip(target.Node);
                return;
            }
            if (!Plugin.SelectRoute(window, target.Node, out string message, out var goal))
            {
                status.text = message;
                return;
            }
            Hide();
            Focus(goal ?? target.Node);
            Plugin.Notify(message);
        }
        /// <summary>
        /// Guard run before acting on a selection. It refuses while a rebuild is due or running,
        /// closes the panel when the context captured in Show has changed, and marks the list dirty
        /// when a completed ranking no longer matches the window.
        /// </summary>
        private bool SelectionIsCurrent()
        {
            if (dirty || building) { RefreshStatus(); return false; }
            if (!TreeWindow.IsOpen || window.CraftMode != craft || character != Player.m_localPlayer || progress != Progress.Current)
            {
                Hide();
                return false;
            }
            if (DistanceEnabled && distances != null && !distances.Matches(window))
            {
                MarkDirty();
                return false;
            }
            return true;
        }
        /// <summary>
        /// In craft mode the position from CraftTree.Nodes is used when that id exists there. The
        /// position and 0.85 are passed to ShowAt through reflection.
        /// </summary>
        internal void Focus(Node node)
        {
            Vector2 pos = window.CraftMode && CraftTree.Nodes.TryGetValue(node.Id, out var craftNode) ? craftNode.Pos : node.Pos;
            FocusNode.Invoke(window, [pos, .85f]);
        }
        /// <summary>
        /// Stops running work through Hide and destroys the backdrop and open button, which were
        /// created under window.Root.
        /// </summary>
        private void OnDestroy()
        {
            Hide();
            if (backdrop != null) Destroy(backdrop);
            if (toggle != null) Destroy(toggle.gameObject);
        }
    }
