/*
 * Registers console commands that read and change the unlock checklist through ChecklistStore and
 * look unlockables up through UnlockIndex. Tagging turns free text into exactly one unlockable
 * name with UnlockIndex.Search. Untagging searches only what is already tagged, matching keys and
 * titles by case-insensitive substring. Whenever a query is ambiguous, the command lists the
 * candidates instead of acting on any of them. Every outcome goes through Print, which writes to
 * the Unity log with a fixed prefix.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RoR2;
using UnityEngine;

namespace UnlockChecklist
{
    /// <summary>
    /// The console surface: view, tag, untag, clear and search from the in-game console. Every command
    /// says what it did.
    /// </summary>
    internal static class Commands
    {
        [ConCommand(commandName = "uc_ui", flags = ConVarFlags.None, helpText = "Open or close the unlock checklist window.")]
        private static void CCUI(ConCommandArgs args)
        {
            ChecklistUI.Toggle();
        }

        [ConCommand(commandName = "uc_list", flags = ConVarFlags.None, helpText = "List everything on your unlock checklist and what it needs.")]
        private static void CCList(ConCommandArgs args)
        {
            if (ChecklistStore.Count == 0)
            {
                Print("Checklist is empty. Tag something in the character select, or use uc_tag <name>.");
                return;
            }

            // The header carries the count. Each tag then takes three lines: a checkbox with the
            // title, the requirement with markup removed, and the raw key.
            var sb = new StringBuilder($"{ChecklistStore.Count} tagged:\n");
            foreach (var key in ChecklistStore.Tags)
            {
                var entry = UnlockIndex.GetEntry(key);
                // "[x]" means the current profile already has it; "[ ]" means it is still locked.
                sb.AppendLine($"  [{(entry.unlocked ? "x" : " ")}] {entry.Title}");
                sb.AppendLine($"        {Strip(entry.requirement)}");
                // The key is printed so it can be passed verbatim to uc_untag, whose exact-key
                // rule selects it even when it is a substring of other tagged keys.
                sb.AppendLine($"        {key}");
            }
            Print(sb.ToString());
        }

        [ConCommand(commandName = "uc_tag", flags = ConVarFlags.None, helpText = "Add something to the checklist. Usage: uc_tag <unlockable name or search>")]
        private static void CCTag(ConCommandArgs args)
        {
            // Only the first argument is read; any further arguments are ignored.
            if (args.Count < 1)
            {
                Print("Usage: uc_tag <unlockable name or search>   (see uc_find)");
                return;
            }

            // ResolveOne has already printed why nothing was chosen, so this just stops.
            if (!ResolveOne(args.GetArgString(0), out var name))
            {
                return;
            }

            var entry = UnlockIndex.GetEntry(name);
            // Add returns false for a name already present, which selects the second message.
            Print(ChecklistStore.Add(name) ? $"Tagged {entry.Title}." : $"{entry.Title} is already on the checklist.");
        }

        [ConCommand(commandName = "uc_untag", flags = ConVarFlags.None, helpText = "Remove something from the checklist. Usage: uc_untag <unlockable name or search>")]
        private static void CCUntag(ConCommandArgs args)
        {
            if (args.Count < 1)
            {
                Print("Usage: uc_untag <unlockable name or search>   (see uc_list)");
                return;
            }

            var query = args.GetArgString(0);
            var hits = new List<string>();
            // Only tagged keys are searched, not the whole index, and each key can hit through
            // either its key or its title.
            foreach (var key in ChecklistStore.Tags)
            {
                var entry = UnlockIndex.GetEntry(key);
                if (Matches(key, query) || Matches(entry.Title, query))
                {
                    hits.Add(key);
                }
            }

            if (hits.Count == 0)
            {
                Print($"Nothing on the checklist matches '{query}'. Try uc_list.");
                return;
            }

            // An exact key wins over the keys and titles that merely contain it, as in uc_tag.
            if (hits.Contains(query))
            {
                // List.Contains compares ordinally, so only a query with identical casing counts
                // as exact. For example, with tags "A" and "AB" and query "A", both hit, and this
                // leaves just "A".
                hits.RemoveAll(key => key != query);
            }

            if (hits.Count > 1)
            {
                PrintCandidates(query, hits);
                return;
            }

            var removedEntry = UnlockIndex.GetEntry(hits[0]);
            ChecklistStore.Remove(hits[0]);
            Print($"Untagged {removedEntry.Title}.");
        }

        [ConCommand(commandName = "uc_clear", flags = ConVarFlags.None, helpText = "Empty the checklist. Usage: uc_clear [done]  - 'done' keeps what is still locked.")]
        private static void CCClear(ConCommandArgs args)
        {
            // With no argument, or any word other than "done" or "completed", everything is
            // cleared. Trimming and lowercasing lets "DONE " count as done.
            var which = args.Count >= 1 ? args.GetArgString(0).Trim().ToLowerInvariant() : string.Empty;
            var completedOnly = which == "done" || which == "completed";
            var removed = completedOnly ? ChecklistStore.ClearCompleted() : ChecklistStore.Clear();
            Print(completedOnly
                ? $"Cleared {removed} completed entr{(removed == 1 ? "y" : "ies")}."
                : $"Cleared the whole checklist ({removed}).");
        }

        [ConCommand(commandName = "uc_find", flags = ConVarFlags.None, helpText = "Search unlockables by name without tagging. Usage: uc_find <search>")]
        private static void CCFind(ConCommandArgs args)
        {
            if (args.Count < 1)
            {
                Print("Usage: uc_find <search>");
                return;
            }

            var query = args.GetArgString(0);
            // This is the same search that uc_tag resolves against, so a query that lists exactly
            // one line here would tag that line.
            var matches = UnlockIndex.Search(query);
            if (matches.Count == 0)
            {
                Print($"No unlockable matches '{query}'.");
                return;
            }

            PrintCandidates(query, matches);
        }

        /// <summary>
        /// Exactly one is fine; zero tells the player to run uc_find; more than one lists them instead of
        /// guessing.
        /// </summary>
        private static bool ResolveOne(string query, out string name)
        {
            // name stays null on both failure paths, so callers must check the return value.
            name = null;
            var matches = UnlockIndex.Search(query);
            if (matches.Count == 0)
            {
                Print($"No unlockable matches '{query}'. Try uc_find.");
                return false;
            }

            if (matches.Count > 1)
            {
                PrintCandidates(query, matches);
                return false;
            }

            name = matches[0];
            return true;
        }

        private static void PrintCandidates(string query, List<string> matches)
        {
            var sb = new StringBuilder($"{matches.Count} match(es) for '{query}':\n");
            var shown = 0;
            foreach (var key in matches)
            {
                // The post-increment test lets 30 lines through, then adds a footer. For example,
                // 45 matches print 30 lines and "and 15 more". Exactly 30 print with no footer,
                // because the loop ends before a 31st test.
                if (shown++ >= 30)
                {
                    sb.AppendLine($"  ... and {matches.Count - 30} more. Narrow the search.");
                    break;
                }
                var entry = UnlockIndex.GetEntry(key);
                // The key is left-aligned in 48 columns so the titles line up; a longer key pushes
                // its title further right.
                sb.AppendLine($"  [{(entry.unlocked ? "x" : " ")}] {key,-48} {entry.Title}");
            }
            Print(sb.ToString());
        }

        private static bool Matches(string haystack, string needle)
        {
            // An empty haystack never matches. An empty needle matches any non-empty haystack,
            // because IndexOf of "" is 0.
            return !string.IsNullOrEmpty(haystack) && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Drop markup tags and newlines for the console, which does not render them.</summary>
        private static string Strip(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var sb = new StringBuilder(text.Length);
            var inTag = false;
            foreach (var c in text)
            {
                // Everything from '<' through '>' is dropped, brackets included. For example,
                // "<style=x>Beat</style> it" becomes "Beat it". A '<' with no later '>' drops the
                // rest of the text.
                if (c == '<') { inTag = true; continue; }
                if (c == '>') { inTag = false; continue; }
                if (!inTag) { sb.Append(c == '\n' ? ' ' : c); }
            }
            // Trim removes the spaces left where leading or trailing newlines were replaced.
            return sb.ToString().Trim();
        }

        private static void Print(string message)
        {
            Debug.Log("[UnlockChecklist] " + message);
        }
    }
}
