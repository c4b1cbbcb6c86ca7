/*
 * End-to-end checks of the unlock checklist plug-in. Every class here derives from Session, which
 * writes the tags file, starts the host and then feeds it text commands such as "pick", "click",
 * "unlock", "show" and the uc_ console commands. The tests assert on what the host printed and on
 * the rewritten tags file. They cover tagging by clicks in the character select loadout panel, the
 * console commands, the tags file round trip and how names resolve to unlock conditions. The
 * host's state is static, so a test that restarts it calls Program.Quit first.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2.UI;
using Xunit;

namespace UnlockChecklist.Tests
{
    public class CharacterSelectTests : Session
    {
        /// <summary>
        /// The tooltip hint expected while both click settings are on. With TagOnRightClick off,
        /// FollowsTheClickAndDisplaySettings expects a hint that starts "Click to add this"
        /// instead.
        /// </summary>
        const string Hint = "<style=cStack>Left or right click to add this to your unlock checklist.</style>";

        [Fact]
        public void ClicksTagEntriesThatThenShowTheirMarkAndHint()
        {
            Start();
            // Right-clicking BurstFire and Warden tags them, and so does left-clicking Desert. The
            // left click on Flashbang leaves no mark; the uc_list output below shows Flashbang as
            // unlocked ([x]).
            var shown = Play("pick Ranger", "click right Skill_BurstFire", "click left Skill_Flashbang", "click left Skin_RangerDesert", "click right Survivor_Warden", "show");
            Assert.Contains("Skill_BurstFire: orange mark  --  Earn the achievement Trigger Happy. / " + Hint + "\n", shown);
            Assert.Contains("Skill_Flashbang: no mark", shown);
            Assert.Contains("Skin_RangerDesert: orange mark", shown);
            Assert.Contains("Survivor_Warden: orange mark", shown);
            // Lines starting with '#' are dropped, so only the tag names are compared. They appear
            // in click order, and Flashbang is absent.
            Assert.Equal(new[] { "Skills.Ranger.BurstFire", "Skins.Ranger.Desert", "Survivors.Warden" }, File.ReadAllLines(TagFile).Where(l => !l.StartsWith("#")));

            // A second left click on Desert removes its tag. Unlocking a tagged entry turns its
            // mark from orange to green. SnapShot was never tagged: its tooltip is only its name,
            // with no hint appended.
            shown = Play("click left Skin_RangerDesert", "unlock Skills.Ranger.BurstFire", "show");
            Assert.Contains("Skin_RangerDesert: no mark", shown);
            Assert.Contains("Skill_BurstFire: green mark", shown);
            Assert.Contains("Skill_SnapShot: no mark  --  Snap Shot\n", shown);
        }

        [Fact]
        public void FollowsTheClickAndDisplaySettings()
        {
            // Right clicks no longer tag and marks are hidden. A left click on a locked entry
            // still tags, so only Desert reaches the file.
            File.WriteAllText(ConfigFile, "[General]\nTagOnRightClick = False\n[Display]\nMarkTaggedInMenu = False\n");
            Start();
            var shown = Play("pick Ranger", "click right Skill_BurstFire", "click left Skin_RangerDesert", "show");
            Assert.Contains("Skill_BurstFire: no mark  --  Earn the achievement Trigger Happy. / <style=cStack>Click to add this", shown);
            Assert.Contains("Skin_RangerDesert: no mark", shown);
            Assert.Equal(new[] { "Skins.Ranger.Desert" }, File.ReadAllLines(TagFile).Where(l => !l.StartsWith("#")));
        }

        [Fact]
        public void APanelWhoseRowsDoNotMatchTheBodyWarnsOnceAndIsLeftAlone()
        {
            Start();
            Play("pick Ranger");
            var panel = UnityEngine.GameObject.Find("LoadoutPanel").GetComponent<LoadoutPanelController>();
            // Reflection reads the panel's private rows list, and duplicating the first row gives
            // 5 rows where the body expects 4.
            var rows = (System.Collections.IList)typeof(LoadoutPanelController).GetField("rows", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(panel);
            rows.Add(rows[0]);
            // The private decorating step is called twice directly. This shows the mismatch
            // warning is logged once, not once per call.
            var decorate = typeof(Plugin).Assembly.GetType("UnlockChecklist.LoadoutTagger").GetMethod("DecorateLoadoutPanel", BindingFlags.Static | BindingFlags.NonPublic);

            var log = Capture(() => { decorate.Invoke(null, new object[] { panel }); decorate.Invoke(null, new object[] { panel }); });
            Assert.Single(log.Split('\n'), l => l.Contains("[Warning:UnlockChecklist] Loadout panel has 5 row(s) where 4 were expected for RangerBody"));
            // The entries keep what the earlier decoration gave them: no mark on the untagged
            // BurstFire, plus the hint.
            Assert.Contains("Skill_BurstFire: no mark  --  Earn the achievement Trigger Happy. / " + Hint + "\n", Play("show"));
        }
    }

    public class CommandTests : Session
    {
        [Fact]
        public void AnswerAsTheirHelpSays()
        {
            Start();
            // With no argument, uc_tag, uc_untag and uc_find print their usage. The second "uc_tag
            // Burst" reports a duplicate. "uc_tag Ranger" matches 5 entries, so it lists them
            // instead of tagging. "uc_clear done" removes the one unlocked entry (Flashbang), and
            // the bare "uc_clear" then empties what is left (0).
            var said = Play("uc_tag", "uc_untag", "uc_find", "uc_find nothing-like-this", "uc_find Ranger", "uc_tag Burst", "uc_tag Burst", "uc_tag Ranger", "uc_tag Flashbang", "uc_list",
                "uc_untag zzz", "uc_untag Burst", "uc_clear done", "uc_clear", "uc_ui");
            foreach (var answer in new[]
            {
                "Usage: uc_tag <unlockable name or search>   (see uc_find)", "Usage: uc_untag <unlockable name or search>   (see uc_list)", "Usage: uc_find <search>",
                "No unlockable matches 'nothing-like-this'.", "5 match(es) for 'Ranger':", "Tagged Ranger - Burst Fire  (Primary).",
                "Ranger - Burst Fire  (Primary) is already on the checklist.", "2 tagged:\n  [ ] Ranger - Burst Fire  (Primary)\n        Keep firing for 30 seconds.\n        Skills.Ranger.BurstFire\n  [x] Ranger - Flashbang",
                "Nothing on the checklist matches 'zzz'. Try uc_list.", "Untagged Ranger - Burst Fire  (Primary).", "Cleared 1 completed entry.", "Cleared the whole checklist (0).",
            })
            {
                Assert.Contains(answer, said);
            }
            // Splitting on the phrase gives one more piece than there are occurrences. 3 pieces
            // means it was printed twice: once by "uc_find Ranger" and once by the ambiguous
            // "uc_tag Ranger".
            Assert.Equal(2, said.Split("5 match(es) for 'Ranger':").Length - 1);
            Assert.True(UnityEngine.GameObject.Find("UnlockChecklistUI"));

            // A tag named exactly is untagged even where another tag's name holds that name.
            Program.Quit();
            Start("Mod.Missing", "Mod.Missing.Thing");
            // The newline right after the name shows the message names Mod.Missing itself, not
            // Mod.Missing.Thing.
            Assert.Contains("Untagged Mod.Missing.\n", Play("uc_untag Mod.Missing"));
        }
    }

    public class TagFileTests : Session
    {
        [Fact]
        public void IsRewrittenOnEveryChangeAndReadBackAtTheNextStart()
        {
            // Spaces are trimmed, the '#' line and the blank line are skipped, and the second Dash
            // is a duplicate. The load therefore holds Dash and Mod.Missing.Thing (2 tags), and
            // the '#' line does not count as a Desert tag.
            Start("  Skills.Ranger.Dash  ", "#Skins.Ranger.Desert", "", "Skills.Ranger.Dash", "Mod.Missing.Thing");
            Play("uc_tag Skins.Ranger.Desert", "uc_untag Dash");
            // Dash is gone, and Desert comes after the entry that was already there because it was
            // added later.
            Assert.Equal(new[] { "Mod.Missing.Thing", "Skins.Ranger.Desert" }, File.ReadAllLines(TagFile).Where(l => !l.StartsWith("#")));

            Program.Quit();
            // The rewritten file is fed back as the next start's tags and gives the same 2 tags.
            Assert.Contains("loaded with 2 tag(s).", Start(File.ReadAllLines(TagFile)));
        }
    }

    public class UnlockIndexTests : Session
    {
        [Fact]
        public void ResolvesEachNameToWhatItUnlocksAndWhatItTakes()
        {
            Start("Survivors.Warden", "Skills.Ranger.Braced", "Skills.Ranger.Dash", "Skins.Ranger.Desert", "Mod.Missing.Thing");
            // "uc_find braced" finds Braced, so matching ignores case. The quoted "Ranger Burst"
            // is searched as one term and finds only BurstFire.
            var said = Play("unlock Skills.Ranger.Dash", "uc_list", "uc_find \"Ranger Burst\"", "uc_find braced");
            Assert.Contains("  [ ] Warden\n        Clear the third stage without dying.\n", said);
            Assert.Contains("  [ ] Ranger - Braced  (Stance)\n        Stand still for 60 seconds.\n", said);
            Assert.Contains("  [x] Ranger - Dash  (Utility)\n", said);
            // A known skin without a recorded condition and a name that resolves to nothing get
            // different explanation lines.
            Assert.Contains("  [ ] Ranger - RangerDesert  (Skin)\n        No unlock condition is recorded for this.\n", said);
            Assert.Contains("  [ ] Mod.Missing.Thing\n        Not installed in this modpack, or it has no unlock condition.\n", said);
            Assert.Contains("1 match(es) for 'Ranger Burst':\n  [ ] Skills.Ranger.BurstFire", said);
            Assert.Contains("1 match(es) for 'braced':", said);
        }

        [Fact]
        public void IsRebuiltOnceTheGameHasLoadedItsContent()
        {
            // The tags file is empty, so nothing depends on resolving saved names.
            File.WriteAllLines(TagFile, new string[0]);
            Capture(() => Program.LoadPlugin(folder));
            // An earlier test's index may still be held; the catalogs are empty now.
            RoR2.RoR2Application.onLoad();
            Assert.Contains("No unlockable matches 'Warden'.", Play("uc_find Warden"));
            // Once the content is loaded, the same search finds 3 Warden entries, so the index was
            // rebuilt from the filled catalogs.
            Capture(Program.LoadContent);
            Assert.Contains("3 match(es) for 'Warden':", Play("uc_find Warden"));
        }
    }
}
