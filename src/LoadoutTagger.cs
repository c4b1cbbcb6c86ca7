/*
 * Harmony postfixes on the character select's loadout panel and survivor icons attach TagMarker
 * components and append a click hint to tooltips. For the loadout, the panel's private rows are
 * read by reflection. Each row is paired with a visible skill family of the selected body, or with
 * its skins for the final row. Each button is then paired with the def at its index to find the
 * UnlockableDef. Each patch has its own disabled flag, so a missing field or an exception switches
 * off only that patch for the session and logs it once. The hint wording follows the click options
 * bound in Plugin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;

namespace UnlockChecklist
{
    /// <summary>
    /// Attaches tag markers and tooltip hints to the entries of the character select: skill and skin
    /// entries after the loadout panel rebuilds, survivor icons after they rebuild.
    /// </summary>
    internal static class LoadoutTagger
    {
        /// <summary>
        /// These reflection handles are resolved once, at type initialisation. Each is null when
        /// the game's member or nested type is not found, and a missing Row or RowData type leaves
        /// its dependent fields null too.
        /// </summary>
        private static readonly FieldInfo RowsField = AccessTools.Field(typeof(LoadoutPanelController), "rows");
        private static readonly Type RowType = AccessTools.Inner(typeof(LoadoutPanelController), "Row");
        private static readonly Type RowDataType = AccessTools.Inner(typeof(LoadoutPanelController), "RowData");
        private static readonly FieldInfo RowDataField = RowType == null ? null : AccessTools.Field(RowType, "rowData");
        private static readonly FieldInfo ButtonField = RowDataType == null ? null : AccessTools.Field(RowDataType, "button");
        private static readonly FieldInfo DefIndexField = RowDataType == null ? null : AccessTools.Field(RowDataType, "defIndex");

        /// <summary>
        /// Nothing resets these flags, so a disabled patch stays off until the process restarts.
        /// </summary>
        private static bool loadoutTaggingDisabled;
        private static bool survivorTaggingDisabled;

        /// <summary>
        /// Switches a patch off for the rest of the session and logs why, so a failure is reported once
        /// instead of on every rebuild.
        /// </summary>
        private static void Disable(ref bool flag, string message, Exception exception)
        {
            flag = true;
            Plugin.Log.LogError(exception == null ? message : message + " " + exception);
        }

        /// <summary>
        /// Runs after every rebuild of the loadout panel, since each rebuild creates fresh rows.
        /// </summary>
        [HarmonyPatch(typeof(LoadoutPanelController), "Rebuild")]
        [HarmonyPostfix]
        private static void DecorateLoadoutPanel(LoadoutPanelController __instance)
        {
            if (loadoutTaggingDisabled)
            {
                return;
            }

            try
            {
                // Checking the field handles also covers the nested types, because a missing type
                // leaves its fields null.
                if (RowsField == null || RowDataField == null || ButtonField == null || DefIndexField == null)
                {
                    // The game reworked this panel (field or nested-type rename); never touch it again.
                    Disable(ref loadoutTaggingDisabled, "LoadoutPanelController no longer exposes the fields this reads; skills and skins cannot be tagged from the loadout panel. Survivor tagging and the uc_ commands still work.", null);
                    return;
                }

                // Decorate runs inside the try, so a failed reflection read or cast disables
                // loadout tagging rather than throwing into the game's rebuild.
                Decorate(__instance);
            }
            catch (Exception e)
            {
                Disable(ref loadoutTaggingDisabled, "Loadout panel tagging failed and has been switched off.", e);
            }
        }

        /// <summary>
        /// Each survivor icon gets a marker; survivors that need an unlock also get the tooltip hint.
        /// </summary>
        [HarmonyPatch(typeof(SurvivorIconController), "Rebuild")]
        [HarmonyPostfix]
        private static void DecorateSurvivorIcon(SurvivorIconController __instance)
        {
            if (survivorTaggingDisabled)
            {
                return;
            }

            try
            {
                // Every survivor icon gets a marker, but TagMarker.Key is null for survivors
                // without an unlockableDef, so those never show a pip or react to clicks.
                TagMarker.AttachToSurvivor(__instance);

                var def = __instance.survivorDef;
                if (def && def.unlockableDef)
                {
                    AppendHint(__instance.tooltipProvider);
                }
            }
            catch (Exception e)
            {
                Disable(ref survivorTaggingDisabled, "Survivor tagging failed and has been switched off.", e);
            }
        }

        private static void Decorate(LoadoutPanelController panel)
        {
            var locator = panel.GetComponent<MPEventSystemLocator>();
            var eventSystem = locator ? locator.eventSystem : null;
            // A missing locator, event system, local user or network user anywhere in this chain
            // gives BodyIndex.None below.
            var networkUser = eventSystem?.localUser?.currentNetworkUser;

            var bodyIndex = networkUser ? networkUser.bodyIndexPreference : BodyIndex.None;
            if (bodyIndex == BodyIndex.None)
            {
                return;
            }

            var body = BodyCatalog.GetBodyPrefabBodyComponent(bodyIndex);
            if (!body)
            {
                return;
            }

            // Skills hidden from the loadout select get no row.
            var generics = body.GetComponents<GenericSkill>();
            // This maps a row position to a GenericSkill component index. For example, components
            // [primary, hidden, secondary] give [0, 2], so row 1 reads generics[2].
            var loadoutIndex = new List<int>();
            for (var i = 0; i < generics.Length; i++)
            {
                if (generics[i] && !generics[i].hideInLoadoutSelect)
                {
                    loadoutIndex.Add(i);
                }
            }

            var skinDefs = SkinCatalog.GetBodySkinDefs(bodyIndex);
            var rows = RowsField.GetValue(panel) as IList;
            if (rows == null)
            {
                return;
            }

            // One row per visible skill plus one skin row is expected. For example, 4 visible
            // skills mean 5 rows; any other count skips the body.
            if (rows.Count != loadoutIndex.Count + 1)
            {
                WarnOnce($"Loadout panel has {rows.Count} row(s) where {loadoutIndex.Count + 1} were expected " +
                         $"for {BodyCatalog.GetBodyName(bodyIndex)}; skipping tag markers for it rather than risking a wrong mapping. Tag it with uc_tag instead.");
                return;
            }

            for (var i = 0; i < rows.Count; i++)
            {
                // The last row is always the skin row; every other row is a skill row.
                var isSkinRow = i == loadoutIndex.Count;
                // The skin row gets no family and the skill rows get no skins; DecorateRow picks
                // its lookup from whether skins is non-null.
                var family = isSkinRow ? null : generics[loadoutIndex[i]].skillFamily;
                DecorateRow(rows[i], family, isSkinRow ? skinDefs : null);
            }
        }

        /// <summary>
        /// Prints each distinct warning once rather than once a rebuild.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();

        private static void WarnOnce(string message)
        {
            // HashSet.Add is false for text already seen. Because the message names the body, each
            // body still warns once.
            if (warned.Add(message))
            {
                Plugin.Log.LogWarning(message);
            }
        }

        private static void DecorateRow(object row, SkillFamily family, SkinDef[] skins)
        {
            // Rows whose rowData is missing or is not a list are skipped.
            if (row == null || !(RowDataField.GetValue(row) is IList dataList))
            {
                return;
            }

            for (var j = 0; j < dataList.Count; j++)
            {
                var data = dataList[j];
                if (data == null)
                {
                    continue;
                }

                var button = ButtonField.GetValue(data) as MPButton;
                // This unboxing cast throws if defIndex is not an int; the postfix's catch then
                // disables loadout tagging. Negative indices are skipped below.
                var defIndex = (int)DefIndexField.GetValue(data);
                if (!button || defIndex < 0)
                {
                    continue;
                }

                // defIndex indexes the body's skin array for the skin row, or the family's
                // variants for a skill row.
                var unlockable = skins != null ? GetSkinUnlockable(skins, defIndex) : GetVariantUnlockable(family, defIndex);
                if (!unlockable)
                {
                    continue;
                }

                // The button is keyed by the unlockable's cachedName, the same key ChecklistStore
                // and the commands use.
                TagMarker.Attach(button.gameObject, unlockable.cachedName);
                // Only entries with an unlockableDef reach this, whether or not the profile
                // already has it.
                AppendHint(button.GetComponent<TooltipProvider>());
            }
        }

        private static UnlockableDef GetSkinUnlockable(SkinDef[] skins, int index)
        {
            // Out-of-range or null skins yield no unlockable; negative indices never arrive here.
            if (index >= skins.Length || !skins[index])
            {
                return null;
            }
            return skins[index].unlockableDef;
        }

        private static UnlockableDef GetVariantUnlockable(SkillFamily family, int index)
        {
            // A null family, null variants or an index past the end yields no unlockable.
            if (family?.variants == null || index >= family.variants.Length)
            {
                return null;
            }
            return family.variants[index].unlockableDef;
        }

        /// <summary>
        /// Adds the click hint under a tooltip body the game has already filled in.
        /// </summary>
        private static void AppendHint(TooltipProvider provider)
        {
            // Nothing is appended when the option is off, the provider is missing or disabled, or
            // the game left the body text empty.
            if (!Plugin.AppendTooltipHint.Value || !provider || !provider.enabled || string.IsNullOrEmpty(provider.overrideBodyText))
            {
                return;
            }

            var hint = Hint();
            if (hint != null)
            {
                provider.overrideBodyText += "\n\n" + hint;
            }
        }

        private static string Hint()
        {
            // The wording matches which clicks TagMarker.OnPointerClick honours. With both click
            // options off the result is null and no hint is added.
            var left = Plugin.TagOnLeftClickWhenLocked.Value;
            var right = Plugin.TagOnRightClick.Value;
            if (left && right)
            {
                return "<style=cStack>Left or right click to add this to your unlock checklist.</style>";
            }
            if (left)
            {
                return "<style=cStack>Click to add this to your unlock checklist.</style>";
            }
            if (right)
            {
                return "<style=cStack>Right click to add this to your unlock checklist.</style>";
            }
            return null;
        }
    }
}
