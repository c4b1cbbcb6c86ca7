// Stand-in for the game (namespace RoR2): catalogs and defs that hold what the host registers, the
// language table, local users and their profiles, the run, the console, and the character-select UI
// whose Rebuild methods the plug-in patches. The Set... methods and RoR2Application.onLoad's firing
// are the host's part: it fills the catalogs as the game does when it loads its content.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2
{
    public static class RoR2Application
    {
        /// <summary>Raised once the game has loaded its content into the catalogs.</summary>
        public static Action onLoad;
    }

    [Flags]
    public enum ConVarFlags { None = 0 }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText;
    }

    public struct ConCommandArgs
    {
        public string commandName;
        public List<string> userArgs;
        public int Count => userArgs.Count;
        public string GetArgString(int index) => userArgs[index];
    }

    /// <summary>Runs a typed line: the first word names a static [ConCommand] method, the rest are its arguments.</summary>
    public static class Console
    {
        static readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        /// <summary>
        /// This stub takes only the text, while the game's SubmitCmd is an instance method reached
        /// through Console.instance that also takes the sending NetworkUser.
        /// </summary>
        public static void SubmitCmd(string text)
        {
            // A quoted argument is kept together, without its quotes.
            var words = Regex.Matches(text, "\"([^\"]*)\"|\\S+").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();
            if (words.Count == 0) return;
            FindCommands();
            if (!commands.TryGetValue(words[0], out var method))
            {
                Debug.Log("Unknown command \"" + words[0] + "\".");
                return;
            }
            try
            {
                method.Invoke(null, new object[] { new ConCommandArgs { commandName = words[0], userArgs = words.Skip(1).ToList() } });
            }
            catch (TargetInvocationException e)
            {
                Debug.Log(e.InnerException);
            }
        }

        /// <summary>Looks through every loaded assembly that can hold commands, public or not.</summary>
        static void FindCommands()
        {
            var game = typeof(ConCommandAttribute).Assembly;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || !scanned.Add(assembly) || assembly != game && assembly.GetReferencedAssemblies().All(n => n.Name != game.GetName().Name)) continue;
                foreach (var method in assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                {
                    var attribute = method.GetCustomAttribute<ConCommandAttribute>();
                    if (attribute != null) commands[attribute.commandName] = method;
                }
            }
        }
    }

    public class ConsoleWindow
    {
        /// <summary>Set by the host when the player opens or closes the console.</summary>
        public static bool shown;
        public static bool IsShown() => shown;
    }

    public class UserProfile
    {
        readonly HashSet<UnlockableDef> unlockables = new HashSet<UnlockableDef>();
        public bool HasUnlockable(UnlockableDef def) => def && unlockables.Contains(def);
        public void GrantUnlockable(UnlockableDef def) => unlockables.Add(def);
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        public MPEventSystem eventSystem;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static IReadOnlyList<LocalUser> readOnlyLocalUsersList => localUsersList;
        public static LocalUser GetFirstLocalUser() => localUsersList.FirstOrDefault();
    }

    public class NetworkUser : MonoBehaviour
    {
        public BodyIndex bodyIndexPreference = BodyIndex.None;
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;

        void OnEnable() => instance = this;

        void OnDisable()
        {
            if (instance == this) instance = null;
        }
    }

    public class UnlockableDef : UnityEngine.Object
    {
        public string cachedName;
        /// <summary>"???" when no condition is recorded.</summary>
        public Func<string> getHowToUnlockString = () => "???";
    }

    public static class UnlockableCatalog
    {
        static Dictionary<string, UnlockableDef> defs = new Dictionary<string, UnlockableDef>();
        public static void SetUnlockableDefs(params UnlockableDef[] all) => defs = all.ToDictionary(d => d.cachedName);
        public static UnlockableDef GetUnlockableDef(string name) => defs.TryGetValue(name, out var def) ? def : null;
    }

    public class AchievementDef
    {
        public string unlockableRewardIdentifier;
        public string nameToken;
        public string descriptionToken;
        public Sprite achievedIcon;
        public Sprite GetAchievedIcon() => achievedIcon;
    }

    public static class AchievementManager
    {
        static Dictionary<string, AchievementDef> byUnlockable = new Dictionary<string, AchievementDef>();
        public static void SetAchievementDefs(params AchievementDef[] all) => byUnlockable = all.ToDictionary(a => a.unlockableRewardIdentifier);
        public static AchievementDef GetAchievementDefFromUnlockable(string unlockableName) => byUnlockable.TryGetValue(unlockableName, out var def) ? def : null;
    }

    public static class Language
    {
        public static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        /// <summary>The token itself when it has no string.</summary>
        public static string GetString(string token) => strings.TryGetValue(token, out var text) ? text : token;
    }

    public class SurvivorDef : UnityEngine.Object
    {
        public GameObject bodyPrefab;
        public string displayNameToken;
        public string cachedName;
        public UnlockableDef unlockableDef;
    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] survivors = new SurvivorDef[0];
        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => survivors;
        public static int survivorCount => survivors.Length;
        public static void SetSurvivorDefs(params SurvivorDef[] all) => survivors = all;
    }

    public enum BodyIndex { None = -1 }

    public class CharacterBody : MonoBehaviour
    {
        public BodyIndex bodyIndex = BodyIndex.None;
    }

    public static class BodyCatalog
    {
        static GameObject[] prefabs = new GameObject[0];

        /// <summary>Registers the body prefabs, giving each body its index.</summary>
        public static void SetBodyPrefabs(params GameObject[] all)
        {
            prefabs = all;
            for (var i = 0; i < all.Length; i++) all[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
        }

        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex index)
            => index >= 0 && (int)index < prefabs.Length ? prefabs[(int)index].GetComponent<CharacterBody>() : null;

        public static string GetBodyName(BodyIndex index) => GetBodyPrefabBodyComponent(index)?.gameObject.name;
    }

    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily;
        public string loadoutTitleToken;
        public bool hideInLoadoutSelect;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;

        public SkillSlot FindSkillSlot(GenericSkill skill)
        {
            if (!skill) return SkillSlot.None;
            if (skill == primary) return SkillSlot.Primary;
            if (skill == secondary) return SkillSlot.Secondary;
            if (skill == utility) return SkillSlot.Utility;
            return skill == special ? SkillSlot.Special : SkillSlot.None;
        }
    }

    public class SkinDef : UnityEngine.Object
    {
        public UnlockableDef unlockableDef;
        public string nameToken;
        public Sprite icon;
    }

    public static class SkinCatalog
    {
        static readonly Dictionary<BodyIndex, SkinDef[]> skins = new Dictionary<BodyIndex, SkinDef[]>();
        public static void SetBodySkinDefs(BodyIndex body, params SkinDef[] bodySkins) => skins[body] = bodySkins;
        public static SkinDef[] GetBodySkinDefs(BodyIndex body) => skins.TryGetValue(body, out var found) ? found : new SkinDef[0];
    }
}

namespace RoR2.Skills
{
    public class SkillDef : UnityEngine.Object
    {
        public string skillName;
        public string skillNameToken;
        public Sprite icon;
    }

    public class SkillFamily : UnityEngine.Object
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
        }

        public Variant[] variants;
    }
}

namespace RoR2.UI
{
    public class MPEventSystem : EventSystem
    {
        public LocalUser localUser;
    }

    public class MPEventSystemProvider : MonoBehaviour
    {
        public MPEventSystem eventSystem;
        public bool fallBackToMainEventSystem;
    }

    /// <summary>Finds the event system of the nearest provider on this object or above it.</summary>
    public class MPEventSystemLocator : MonoBehaviour
    {
        public MPEventSystem eventSystem
        {
            get
            {
                for (var t = transform; t; t = t.parent)
                {
                    var provider = t.GetComponent<MPEventSystemProvider>();
                    if (provider) return provider.eventSystem ?? (provider.fallBackToMainEventSystem ? EventSystem.current as MPEventSystem : null);
                }
                return null;
            }
        }
    }

    public class CursorOpener : MonoBehaviour
    {
        public bool forceCursorForGamePad;
    }

    public class MPButton : Button { }

    public class TooltipProvider : MonoBehaviour
    {
        public string overrideBodyText;
    }

    public class SurvivorIconController : MonoBehaviour
    {
        public SurvivorDef survivorDef;
        public TooltipProvider tooltipProvider;

        /// <summary>Writes the tooltip afresh: the survivor's name, or its unlock condition while it is locked.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Rebuild()
        {
            tooltipProvider.overrideBodyText = Describe(LocalUserManager.GetFirstLocalUser(), survivorDef.unlockableDef, survivorDef.displayNameToken);
        }

        internal static string Describe(LocalUser user, UnlockableDef unlockable, string nameToken)
            => unlockable && !user.userProfile.HasUnlockable(unlockable) ? unlockable.getHowToUnlockString() : Language.GetString(nameToken);
    }

    /// <summary>
    /// The loadout of the body the panel's local user picked: a row per skill slot shown in the loadout,
    /// in component order, then the skin row; each entry a button named after its skill or skin.
    /// </summary>
    public class LoadoutPanelController : MonoBehaviour
    {
        class Row
        {
            public GameObject root;
            public readonly List<RowData> rowData = new List<RowData>();
        }

        struct RowData
        {
            public MPButton button;
            public int defIndex;
        }

        readonly List<Row> rows = new List<Row>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Rebuild()
        {
            foreach (var row in rows) Destroy(row.root);
            rows.Clear();
            var user = GetComponent<MPEventSystemLocator>().eventSystem.localUser;
            var body = BodyCatalog.GetBodyPrefabBodyComponent(user.currentNetworkUser.bodyIndexPreference);
            if (!body) return;
            foreach (var skill in body.GetComponents<GenericSkill>().Where(s => !s.hideInLoadoutSelect))
            {
                AddRow(user, skill.skillFamily.variants.Select(v => ("Skill_" + v.skillDef.skillName, v.skillDef.skillNameToken, v.unlockableDef)));
            }
            AddRow(user, SkinCatalog.GetBodySkinDefs(body.bodyIndex).Select(s => ("Skin_" + s.name, s.nameToken, s.unlockableDef)));
        }

        void AddRow(LocalUser user, IEnumerable<(string name, string nameToken, UnlockableDef unlockable)> entries)
        {
            var row = new Row { root = new GameObject("Row") };
            row.root.transform.SetParent(transform, false);
            foreach (var (name, nameToken, unlockable) in entries)
            {
                var entry = new GameObject(name);
                entry.transform.SetParent(row.root.transform, false);
                entry.AddComponent<TooltipProvider>().overrideBodyText = SurvivorIconController.Describe(user, unlockable, nameToken);
                row.rowData.Add(new RowData { button = entry.AddComponent<MPButton>(), defIndex = row.rowData.Count });
            }
            rows.Add(row);
        }
    }
}
