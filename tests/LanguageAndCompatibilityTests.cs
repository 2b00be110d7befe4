/*
 * Covers language handling and start-up compatibility checks. Korean is applied at load, and a
 * live switch relabels the open panel. Language pack parsing is strict, and an overlay keeps only
 * entries whose placeholders match. A Harmony postfix on Compatibility.Inspect makes one member
 * look missing, to show which features are switched off. Unloading the plug-in undoes its patches,
 * button and language hook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using PassiveTree;
using UnityEngine;
using Xunit;

namespace PoVTreePlanner.Tests
{
    public sealed class LanguageAndCompatibilityTests : Host
    {
        [Fact]
        public void KoreanLabelsAtLoadAndALiveSwitchRelabelsTheOpenPanel()
        {
            SkillTree();
            // The language is set before load, so the config descriptions and the labels are
            // written in Korean; switching later relabels without closing the panel.
            Localization.instance.SetLanguage("Korean");
            Load();
            Assert.Contains("## PoV 트리 창에 효과 목록 버튼을 표시합니다.", File.ReadAllText(Loaded.Config.ConfigFilePath));
            Assert.Equal("효과 목록", Label(Ui<UnityEngine.UI.Button>("toggle")));
            OpenCatalogue();
            Assert.StartsWith("효과 6개, 6개 표시 중.", Text("status"));

            Localization.instance.SetLanguage("English");
            Frames.Run();
            Assert.True(CataloguePanel.Get(Window).Open);
            Assert.Equal("Effects catalogue", Label(Ui<UnityEngine.UI.Button>("toggle")));
            Assert.StartsWith("6 effects, 6 shown", Text("status"));
            Assert.Contains("+1 Heavy Hands (choice)", Rows);
        }

        [Fact]
        public void LanguagePacksAreReadStrictlyAndOverlaidOnlyWithMatchingPlaceholders()
        {
            Dictionary<string, string> Read(string text) => LanguagePack.Read(new StringReader(text));
            // The byte order mark, the comment and the blank line are skipped, and \t and \n in a
            // value become a tab and a newline.
            Assert.Equal("a\tb\n", Read("\uFEFF# comment\n\nkey\ta\\tb\\n")["key"]);
            // These fail in turn: no tab, a space in the key, a repeated key, an unknown escape,
            // and a trailing backslash.
            foreach (string bad in new[] { "key text", "bad key\ttext", "key\tone\nkey\ttwo", "key\tunknown \\q escape", "key\tends with \\" })
                Assert.Throws<FormatException>(() => Read(bad));

            // Placeholders must match as a set, in any order. Missing, extra or malformed
            // placeholders and blank text are rejected.
            Assert.True(LanguagePack.Compatible("Needs {0} points; {1} remain.", "{1}포인트 남음, {0}포인트 필요"));
            Assert.False(LanguagePack.Compatible("Needs {0} points", "포인트 필요"));
            Assert.False(LanguagePack.Compatible("Needs {0} points", "{0} {1}"));
            Assert.False(LanguagePack.Compatible("Needs {0} points", "{0:bad{}"));
            Assert.False(LanguagePack.Compatible("Plain", " "));

            var english = new Dictionary<string, string> { ["a"] = "{0} points", ["b"] = "Route" };
            var target = new Dictionary<string, string>(english);
            // "a" is refused because it lacks {0}, "c" is ignored because English has no such key,
            // and only "b" is replaced.
            LanguagePack.Overlay(target, new Dictionary<string, string> { ["a"] = "포인트", ["b"] = "경로", ["c"] = "없음" }, english);
            Assert.Equal(new Dictionary<string, string> { ["a"] = "{0} points", ["b"] = "경로" }, target);
            // Names are trimmed and lower-cased, and an unknown language falls back to english.
            Assert.Equal("korean", LanguagePack.SelectLanguage(" korean "));
            Assert.Equal("english", LanguagePack.SelectLanguage("Deutsch"));
        }

        /// <summary>
        /// Static, because the Harmony postfix below is static and reads it.
        /// </summary>
        private static string omitted;

        /// <summary>
        /// Replaces Inspect's report with a fresh inspection under the same hash, treating only the
        /// omitted member as missing.
        /// </summary>
        private static void Omit(ref CompatibilityReport __result) =>
            __result = Compatibility.InspectAssembly(typeof(Progress).Assembly, __result.Hash, key => key == omitted);

        /// <summary>
        /// Each row gives a member to omit and the expected state of the catalogue, routing and
        /// distance sorting; Node.Id is needed by all three.
        /// </summary>
        [Theory]
        [InlineData("PassiveTree.UI.UiKit.ArtPanel", "disabled", "enabled", "disabled")]
        [InlineData("PassiveTree.UI.TreeWindow.QueueWithChoice(PassiveTree.Node,System.Int32)", "enabled", "disabled", "enabled")]
        [InlineData("PassiveTree.Tree.IsGate(System.String)", "enabled", "enabled", "disabled")]
        [InlineData("PassiveTree.Node.Id", "disabled", "disabled", "disabled")]
        public void AMissingMemberDisablesOnlyTheFeaturesThatNeedIt(string member, string catalogue, string routing, string distance)
        {
            SkillTree();
            omitted = member;
            var harmony = new Harmony("tests.omit");
            harmony.Patch(AccessTools.Method(typeof(Compatibility), nameof(Compatibility.Inspect)), postfix: new HarmonyMethod(typeof(LanguageAndCompatibilityTests), nameof(Omit)));
            // Unpatching in finally keeps the postfix out of later tests even if Load throws.
            try { Load(); }
            finally { harmony.UnpatchAll(harmony.Id); }

            Assert.Contains("Ready: catalogue " + catalogue + "; routing " + routing + "; distance sorting " + distance + ".", Log);
            Assert.Contains(member + " [expected", Log);
            // Without the postfix, the verified hash is reported as a known build.
            Assert.True(Compatibility.InspectAssembly(typeof(Progress).Assembly, Compatibility.VerifiedHash).KnownBuild);
        }

        [Fact]
        public void UnloadingRemovesThePatchesTheButtonAndTheLanguageHook()
        {
            SkillTree();
            Load();
            OpenCatalogue();
            // Destroying the plug-in's object unloads it: a click no longer queues, the panel and
            // its button are gone, and a language change no longer reaches Words.
            UnityEngine.Object.Destroy(Loaded.gameObject);

            Window.NodeClicked(Tree.Nodes["iron"], true, false);
            Assert.Empty(Pending);
            Assert.Null(CataloguePanel.Get(Window));
            Assert.Equal(0, Window.Root.childCount);
            Localization.instance.SetLanguage("Korean");
            Assert.Equal("english", Words.Language);
        }
    }
}
