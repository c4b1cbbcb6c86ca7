/*
 * Checks the plug-in's life cycle and its checklist window through Session. StartTests covers the
 * first start: saved tags are loaded, default settings are written, and unloading removes both the
 * window and the Harmony postfix on LoadoutPanelController.Rebuild. HotkeyTests checks that the
 * toggle key does nothing while the console or a focused input field is taking typing. WindowTests
 * reads the window as "show" prints it: row order, counts, the clear, remove and close buttons,
 * the Escape key, the empty notes and the fitted height.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace UnlockChecklist.Tests
{
    public class StartTests : Session
    {
        [Fact]
        public void LoadsTheSavedTagsBindsTheSettingsAndUndoesItAllOnUnload()
        {
            // Of the five lines, the blank one, the "#" note and the repeated Dash are skipped.
            // That leaves Dash and Mod.Missing.Thing, the "2 tag(s)" below.
            var log = Start("Skills.Ranger.Dash", "", "# a note", "Mod.Missing.Thing", "Skills.Ranger.Dash");

            Assert.Contains("UnlockChecklist 0.1.0 loaded with 2 tag(s).", log);
            var settings = File.ReadAllText(ConfigFile);
            // The temporary folder starts with no config file, so these are the defaults the
            // plug-in binds and writes on first start.
            foreach (var key in new[] { "ToggleKey = K", "TagOnLeftClickWhenLocked = True", "TagOnRightClick = True", "ShowCompleted = True", "MarkTaggedInMenu = True", "AppendTooltipHint = True" })
            {
                Assert.Contains(key, settings);
            }

            // The window is opened first, so the check after Quit shows that unloading removes a
            // window that exists.
            Play("key K");
            Program.Quit();
            Assert.False(GameObject.Find("UnlockChecklistUI"));
            // The "?." makes the check pass both when Rebuild has no patches at all and when none
            // of its postfixes is owned by the plug-in.
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(LoadoutPanelController), "Rebuild"))?.Postfixes.FirstOrDefault(p => p.owner == Plugin.Guid));
        }
    }

    public class HotkeyTests : Session
    {
        [Fact]
        public void TogglesTheWindowUnlessThePlayerIsTyping()
        {
            Start();
            Play("key K");
            Assert.True(GameObject.Find("UnlockChecklistUI"));
            Play("key K");
            Assert.False(GameObject.Find("UnlockChecklistUI"));

            // K is pressed between two "console" lines, while the console is open, so the window
            // stays closed.
            Play("console", "key K", "console");
            Assert.False(GameObject.Find("UnlockChecklistUI"));

            var field = new GameObject("Field").AddComponent<TMPro.TMP_InputField>();
            field.isFocused = true;
            // The focused field is made the event system's selected object. K is ignored until the
            // field loses focus.
            UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject = field.gameObject;
            Play("key K");
            Assert.False(GameObject.Find("UnlockChecklistUI"));
            field.isFocused = false;
            Play("key K");
            Assert.True(GameObject.Find("UnlockChecklistUI"));
            // Objects live in the engine's static list, so the field is destroyed to keep it from
            // leaking into later tests.
            Object.Destroy(field.gameObject);
        }
    }

    public class WindowTests : Session
    {
        [Fact]
        public void ListsPendingRowsThenDoneRowsAndClearsTheCompletedOnes()
        {
            Start("Skills.Ranger.Flashbang", "Skills.Ranger.BurstFire", "Mod.Missing.Thing");
            var shown = Play("key K", "show");
            // Pending rows keep the tags' order and come first (BurstFire, then
            // Mod.Missing.Thing). Flashbang is already unlocked, so it moves to the end, marked
            // DONE and struck through. Three rows give height 452.
            Assert.Contains("== UNLOCK CHECKLIST    2 to go, 1 done\n"
                + "   [    ] Ranger - Burst Fire  (Primary)  --  Keep firing for 30 seconds.   (Row_Skills.Ranger.BurstFire/Remove)\n"
                + "   [    ] Mod.Missing.Thing  --  Not installed in this modpack, or it has no unlock condition.   (Row_Mod.Missing.Thing/Remove)\n"
                + "   [DONE] ~Ranger - Flashbang  (Secondary)~  --  Stun 20 enemies in one run.   (Row_Skills.Ranger.Flashbang/Remove)\n"
                + "   In the character select loadout panel, left-click a locked entry, or right-click any entry to add it here.\n"
                + "   [Button_Clear completed] [Button_Close]   height 452", shown);

            // Flashbang is removed through its row's button, which leaves no done entries. The
            // header then ends right after "2 to go".
            Assert.Contains("2 to go\n", Play("click left Row_Skills.Ranger.Flashbang/Remove", "show"));
            Assert.Contains("Nothing on the list is unlocked yet.", Play("click left Button_Clear completed", "show"));
            // After the unlock and a 1-second wait, the open window shows BurstFire as done
            // without being reopened.
            Assert.Contains("[DONE] ~Ranger - Burst Fire", Play("unlock Skills.Ranger.BurstFire", "wait 1", "show"));
            shown = Play("click left Button_Clear completed", "show");
            Assert.Contains("1 to go\n", shown);
            Assert.Contains("Cleared 1 completed entry.", shown);
            // Only the still-locked name is left in the file.
            Assert.Equal(new[] { "Mod.Missing.Thing" }, File.ReadAllLines(TagFile).Where(l => !l.StartsWith("#")));

            Play("click left Button_Close");
            Assert.False(GameObject.Find("UnlockChecklistUI"));
            // Escape closes a window that K has just opened.
            Play("key K", "key Escape");
            Assert.False(GameObject.Find("UnlockChecklistUI"));
        }

        [Fact]
        public void ShowsTheEmptyNoteAndFitsItsHeightAsSoonAsTheRowsChange()
        {
            Start("Skills.Ranger.Dash");
            // With no rows, the empty note shows and the height drops to 288.
            var shown = Play("key K", "uc_untag Dash", "show");
            Assert.Contains("(Nothing tagged yet.)", shown);
            Assert.Contains("height 288", shown);

            Play("uc_tag Skills.Ranger.Dash", "uc_tag Skills.Ranger.Braced");
            // The "show" right after the third tag, with the window still open, already gives the
            // same 452 as three rows in the test above.
            Assert.Contains("height 452", Play("uc_tag Skins.Ranger.Desert", "show"));
        }

        [Fact]
        public void HidesDoneRowsWhenShowCompletedIsOff()
        {
            // Hiding done rows changes only the listing, not the counts.
            File.WriteAllText(ConfigFile, "[General]\nShowCompleted = False\n");
            Start("Skills.Ranger.Flashbang", "Skills.Ranger.BurstFire");
            var shown = Play("key K", "show");
            Assert.Contains("1 to go, 1 done", shown);
            Assert.DoesNotContain("Flashbang", shown);

            shown = Play("unlock Skills.Ranger.BurstFire", "wait 1", "show");
            // When every tagged entry is done and hidden, a different note replaces the empty-list
            // one.
            Assert.Contains("(Everything you tagged is unlocked. Press Clear completed to empty the list.)", shown);
        }
    }
}
