using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace UnlockChecklist
{
    /// <summary>
    /// Maps every <see cref="UnlockableDef"/> in the game to what it actually unlocks, constructed by walking
    /// the survivor catalog and, for each survivor, its skill slots and skin list.
    ///
    /// Built on first use and then held. Unlock state is re-read live on every lookup and is never cached.
    /// </summary>
    internal static class UnlockIndex
    {
        // Built on first use and held until invalidated.
        static Dictionary<string, Descriptor> map;

        /// <summary>
        /// The null check is not locked, so two threads on first use could each build; the last
        /// assignment wins and both results are equivalent.
        /// </summary>
        static Dictionary<string, Descriptor> Map => map ?? (map = Build());

        /// <summary>Drops the built index so the next lookup rebuilds it.</summary>
        public static void Invalidate()
        {
            // Call after catalogs change (for example once content has loaded), otherwise entries
            // stay resolved against whatever the catalogs held at first use.
            map = null;
        }

        /// <summary>
        /// What a named unlockable actually unlocks. Never returns null: an unrecognised name still gets an
        /// entry, because "why is this greyed out" is more useful than a silently missing row.
        /// </summary>
        public static UnlockEntry GetEntry(string unlockableName)
        {
            UnlockEntry entry = new UnlockEntry
            {
                unlockableName = unlockableName,
                kind = UnlockKind.Unresolved,
                label = unlockableName,
                unlocked = IsUnlocked(unlockableName)
            };

            // A known descriptor overrides the raw-name defaults; the unlocked flag was already
            // read live and is not touched.
            if (Map.TryGetValue(unlockableName, out Descriptor descriptor))
            {
                entry.kind = descriptor.kind;
                entry.owner = descriptor.owner;
                entry.label = descriptor.label;
                entry.slotLabel = descriptor.slotLabel;
                entry.icon = descriptor.icon;
            }

            AchievementDef achievement = GetAchievement(unlockableName);
            if (achievement != null)
            {
                // The achievement's own description is preferred as the requirement text.
                entry.requirement = Resolve(achievement.descriptionToken, fallback: null);
                // A resolved survivor, skill or skin name beats the achievement title, which is
                // only used when the catalog walk never found this name.
                if (entry.kind == UnlockKind.Unresolved)
                {
                    entry.label = Resolve(achievement.nameToken, fallback: unlockableName);
                }
                // Skill and skin icons come first; survivors have no icon here, so they always
                // take the achievement icon when one exists.
                if (entry.icon == null)
                {
                    entry.icon = achievement.GetAchievedIcon();
                }
            }

            if (string.IsNullOrEmpty(entry.requirement))
            {
                UnlockableDef def = GetUnlockableDef(unlockableName);
                entry.requirement = def ? def.getHowToUnlockString() : null;
            }

            // The catalog's how-to string can come back as "???" for a hidden or missing
            // condition, so it is treated the same as no text and replaced with a readable
            // fallback.
            if (string.IsNullOrEmpty(entry.requirement) || entry.requirement == "???")
            {
                entry.requirement = entry.kind == UnlockKind.Unresolved
                    ? "Not installed in this modpack, or it has no unlock condition."
                    : "No unlock condition is recorded for this.";
            }

            return entry;
        }

        /// <summary>
        /// Whether any of the locally signed-in users holds this unlockable right now. Deliberately not
        /// cached, so it always reflects the current profile state.
        /// </summary>
        public static bool IsUnlocked(string unlockableName)
        {
            if (string.IsNullOrEmpty(unlockableName))
            {
                // An empty name means nothing is required, so it counts as unlocked; a non-empty
                // name the catalog cannot resolve counts as locked instead.
                return true;
            }

            UnlockableDef def = GetUnlockableDef(unlockableName);
            if (!def)
            {
                return false;
            }

            IReadOnlyList<LocalUser> users = LocalUserManager.readOnlyLocalUsersList;
            for (int i = 0; i < users.Count; i++)
            {
                LocalUser user = users[i];
                // Unlocked if any one local user holds it, so in split-screen a row shows as
                // earned when only one player has it.
                if (user?.userProfile != null && user.userProfile.HasUnlockable(def))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether the name resolved to a real survivor / skill / skin rather than to a raw string.</summary>
        public static bool IsKnown(string unlockableName)
            => !string.IsNullOrEmpty(unlockableName) && Map.ContainsKey(unlockableName);

        /// <summary>
        /// Unlockable internal names matching a search. Matches the raw name, the resolved label, and
        /// "Survivor Skill" jointly, so typing either the game's own strings or the internal identifier
        /// both land somewhere useful.
        /// </summary>
        public static List<string> Search(string query)
        {
            List<string> matches = new List<string>();
            if (string.IsNullOrEmpty(query))
            {
                return matches;
            }

            string needle = query.Trim();
            // An exact, case-sensitive key match short-circuits to that one result, so typing a
            // full internal name never returns its many substring neighbours.
            if (Map.ContainsKey(needle))
            {
                matches.Add(needle);
                return matches;
            }

            foreach (KeyValuePair<string, Descriptor> pair in Map)
            {
                Descriptor descriptor = pair.Value;
                if (Contains(pair.Key, needle)
                    || Contains(descriptor.label, needle)
                    || Contains(descriptor.owner + " " + descriptor.label, needle))
                {
                    matches.Add(pair.Key);
                }
            }
            return matches;
        }

        static bool Contains(string haystack, string needle)
            => !string.IsNullOrEmpty(haystack) && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Resolves a name to its def through the game's unlockable catalog; returns null when it cannot.
        /// </summary>
        public static UnlockableDef GetUnlockableDef(string unlockableName)
        {
            if (string.IsNullOrEmpty(unlockableName))
            {
                return null;
            }
            try
            {
                // Catalog lookups can throw before the catalog is ready or for odd input; any
                // exception is reported as "not found" so a UI row never breaks.
                return UnlockableCatalog.GetUnlockableDef(unlockableName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        static AchievementDef GetAchievement(string unlockableName)
        {
            try
            {
                return AchievementManager.GetAchievementDefFromUnlockable(unlockableName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        static Dictionary<string, Descriptor> Build()
        {
            // Ordinal, so unlockable names are matched exactly as written.
            Dictionary<string, Descriptor> result = new Dictionary<string, Descriptor>(StringComparer.Ordinal);

            foreach (SurvivorDef survivor in SurvivorCatalog.orderedSurvivorDefs)
            {
                // Survivors without a body prefab or a CharacterBody are skipped entirely, so
                // their survivor, skill and skin unlocks all stay Unresolved.
                if (!survivor || !survivor.bodyPrefab)
                {
                    continue;
                }
                CharacterBody body = survivor.bodyPrefab.GetComponent<CharacterBody>();
                if (!body)
                {
                    continue;
                }

                string survivorName = Resolve(survivor.displayNameToken, survivor.cachedName);

                if (survivor.unlockableDef)
                {
                    Add(result, survivor.unlockableDef.cachedName, new Descriptor
                    {
                        kind = UnlockKind.Survivor,
                        owner = string.Empty,
                        label = survivorName,
                        slotLabel = string.Empty,
                        icon = null
                    });
                }

                AddSkills(result, body, survivorName);
                AddSkins(result, body.bodyIndex, survivorName);
            }

            // The survivor count is the whole catalog, including any skipped above, so it can
            // exceed the number actually walked.
            Plugin.Log.LogInfo($"Indexed {result.Count} unlockable(s) across {SurvivorCatalog.survivorCount} survivor(s).");
            return result;
        }

        static void AddSkills(Dictionary<string, Descriptor> result, CharacterBody prefabBody, string survivorName)
        {
            SkillLocator locator = prefabBody.GetComponent<SkillLocator>();
            // Every GenericSkill on the prefab is walked, not just the four locator slots, so
            // extra slots are indexed under the misc label.
            GenericSkill[] skills = prefabBody.GetComponents<GenericSkill>();
            for (int s = 0; s < skills.Length; s++)
            {
                GenericSkill slot = skills[s];
                SkillFamily family = slot ? slot.skillFamily : null;
                if (family == null || family.variants == null)
                {
                    continue;
                }

                string slotLabel = GetSlotLabel(locator, slot);
                for (int v = 0; v < family.variants.Length; v++)
                {
                    SkillFamily.Variant variant = family.variants[v];
                    // Variants with no unlockable are free by default and are left out; a variant
                    // missing its skill def has nothing to label.
                    if (!variant.unlockableDef || !variant.skillDef)
                    {
                        continue;
                    }
                    Add(result, variant.unlockableDef.cachedName, new Descriptor
                    {
                        kind = UnlockKind.Skill,
                        owner = survivorName,
                        label = Resolve(variant.skillDef.skillNameToken, variant.skillDef.skillName),
                        slotLabel = slotLabel,
                        icon = variant.skillDef.icon
                    });
                }
            }
        }

        static void AddSkins(Dictionary<string, Descriptor> result, BodyIndex bodyIndex, string survivorName)
        {
            // A body not yet registered has no index and so no skin list to read.
            if (bodyIndex == BodyIndex.None)
            {
                return;
            }
            SkinDef[] skins = SkinCatalog.GetBodySkinDefs(bodyIndex);
            if (skins == null)
            {
                return;
            }
            for (int i = 0; i < skins.Length; i++)
            {
                SkinDef skin = skins[i];
                if (!skin || !skin.unlockableDef)
                {
                    continue;
                }
                Add(result, skin.unlockableDef.cachedName, new Descriptor
                {
                    kind = UnlockKind.Skin,
                    owner = survivorName,
                    label = Resolve(skin.nameToken, skin.name),
                    slotLabel = "Skin",
                    icon = skin.icon
                });
            }
        }

        static string GetSlotLabel(SkillLocator locator, GenericSkill slot)
        {
            // A slot's own loadout title wins; if the token has no translation the raw token is
            // shown rather than an empty label.
            if (!string.IsNullOrWhiteSpace(slot.loadoutTitleToken))
            {
                return Resolve(slot.loadoutTitleToken, slot.loadoutTitleToken);
            }

            SkillSlot slotType = locator ? locator.FindSkillSlot(slot) : SkillSlot.None;
            string key;
            switch (slotType)
            {
                case SkillSlot.Primary: key = "LOADOUT_SKILL_PRIMARY"; break;
                case SkillSlot.Secondary: key = "LOADOUT_SKILL_SECONDARY"; break;
                case SkillSlot.Utility: key = "LOADOUT_SKILL_UTILITY"; break;
                case SkillSlot.Special: key = "LOADOUT_SKILL_SPECIAL"; break;
                default: key = "LOADOUT_SKILL_MISC"; break;
            }
            // Falls back to an empty label when even the generic slot token is untranslated.
            return Resolve(key, string.Empty);
        }

        static void Add(Dictionary<string, Descriptor> result, string name, Descriptor descriptor)
        {
            // The first descriptor for a name wins and later ones are dropped, so survivor catalog
            // order decides which owner a shared unlockable is credited to.
            if (string.IsNullOrEmpty(name) || result.ContainsKey(name))
            {
                return;
            }
            result[name] = descriptor;
        }

        /// <summary>
        /// Resolves a language token, returning the fallback when the token is empty or resolves to itself
        /// - which is what RoR2 hands back for a token it has no entry for.
        /// </summary>
        static string Resolve(string token, string fallback)
        {
            if (string.IsNullOrEmpty(token))
            {
                return fallback;
            }
            string resolved = Language.GetString(token);
            // Returns the fallback when the lookup gives back the token unchanged, so raw tokens
            // like "FOO_NAME" never reach the UI; the fallback itself may be null.
            return !string.IsNullOrEmpty(resolved) && resolved != token ? resolved : fallback;
        }

        struct Descriptor
        {
            public UnlockKind kind;
            public string owner;
            public string label;
            public string slotLabel;
            public Sprite icon;
        }
    }

    internal enum UnlockKind
    {
        Unresolved = 0,
        Survivor,
        Skill,
        Skin
    }
}
