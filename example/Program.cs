// The example host. As the mod loader it adds the plug-in to a GameObject; as the game it loads a small
// cast into the stand-in catalogs and shows the character select; as the player it reads typed lines
// (see README) and runs a frame after each.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Console = System.Console;
using Object = UnityEngine.Object;

public static class Program
{
    /// <summary>
    /// Each frame moves the game clock forward by this many seconds. Every typed line costs one
    /// frame, and "wait 2" adds about twenty more.
    /// </summary>
    const float FrameTime = 0.1f;
    /// <summary>
    /// Do, Show and Quit all use these fields. run stays null until the "run" command and is null
    /// again after "menu".
    /// </summary>
    static GameObject loader, characterSelect, bodies, run;
    static LocalUser user;

    public static void Main(string[] args)
    {
        // With no argument, the config folder is BepInEx/config under the working directory.
        Start(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
        string line;
        // The loop ends at end of input or when Do sees "quit". Quit runs in both cases, so the
        // objects are torn down either way.
        while ((line = Console.ReadLine()) != null && Do(line)) { }
        Quit();
    }

    public static void Start(string configFolder)
    {
        // The plug-in is added while the catalogs are still empty, before RoR2Application.onLoad
        // fires inside LoadContent.
        LoadPlugin(configFolder);
        LoadContent();
    }

    /// <summary>The mod loader's part; the game has loaded no content yet.</summary>
    public static void LoadPlugin(string configFolder)
    {
        // Called with no defs, this empties the survivor catalog, so the plug-in starts with no
        // survivors even if Start runs a second time in one process.
        SurvivorCatalog.SetSurvivorDefs();
        Directory.CreateDirectory(configFolder);
        // This must come before AddComponent, because BaseUnityPlugin's constructor reads
        // Paths.ConfigPath to place its GUID-named .cfg file.
        Paths.ConfigPath = configFolder;
        loader = new GameObject("BepInEx_Manager");
        // Adding the component runs the plug-in's constructor, which builds its Logger and its
        // ConfigFile.
        loader.AddComponent<UnlockChecklist.Plugin>();
    }

    /// <summary>The game's part: its content, one local user, and the character select.</summary>
    public static void LoadContent()
    {
        string[] strings =
        {
            "RANGER_NAME=Ranger", "WARDEN_NAME=Warden", "LOADOUT_SKILL_PRIMARY=Primary", "LOADOUT_SKILL_SECONDARY=Secondary",
            "LOADOUT_SKILL_UTILITY=Utility", "LOADOUT_SKILL_SPECIAL=Special", "LOADOUT_SKILL_MISC=Misc", "RANGER_STANCE=Stance",
            "SNAP_NAME=Snap Shot", "BURST_NAME=Burst Fire", "GRENADE_NAME=Grenade", "FLASH_NAME=Flashbang", "ROLL_NAME=Roll",
            "DASH_NAME=Dash", "STEADY_NAME=Steady", "BRACED_NAME=Braced", "HAMMER_NAME=Hammer", "OVERLOAD_NAME=Overload",
            "SKIN_DEFAULT=Default", "SKIN_STEEL=Steel", "ACH_WARDEN_NAME=Gatekeeper", "ACH_WARDEN_DESC=Clear the third stage without dying.",
            "ACH_BURST_NAME=Trigger Happy", "ACH_BURST_DESC=Keep firing for 30 seconds.",
        };
        Language.strings.Clear();
        // Each pair is split at '=' into token and English text. Clearing first stops a second
        // call from keeping old strings.
        foreach (var pair in strings) Language.strings[pair.Split('=')[0]] = pair.Split('=')[1];

        // Survivors.Warden and Skills.Ranger.BurstFire come with an achievement; Skins.Ranger.Desert has no
        // condition at all; SKIN_DESERT has no English string.
        var warden = Unlockable("Survivors.Warden", "Earn the achievement Gatekeeper.");
        var burst = Unlockable("Skills.Ranger.BurstFire", "Earn the achievement Trigger Happy.");
        var braced = Unlockable("Skills.Ranger.Braced", "Stand still for 60 seconds.");
        var flash = Unlockable("Skills.Ranger.Flashbang", "Stun 20 enemies in one run.");
        var dash = Unlockable("Skills.Ranger.Dash", "Roll 100 times.");
        // With no howTo, the def keeps UnlockableDef's default condition, so a locked Desert skin
        // reads "???".
        var desert = Unlockable("Skins.Ranger.Desert", null);
        var overload = Unlockable("Skills.Warden.Overload", "Block 500 damage in one hit.");
        var steel = Unlockable("Skins.Warden.Steel", "Finish a run as Warden.");
        // The catalog is keyed by cachedName, and the "unlock" command looks names up here with
        // exact case.
        UnlockableCatalog.SetUnlockableDefs(warden, burst, braced, flash, dash, desert, overload, steel);
        // Only Warden and BurstFire get an achievement, linked through the unlockable's
        // cachedName. GetAchievementDefFromUnlockable gives null for the other six.
        AchievementManager.SetAchievementDefs(
            new AchievementDef { unlockableRewardIdentifier = warden.cachedName, nameToken = "ACH_WARDEN_NAME", descriptionToken = "ACH_WARDEN_DESC", achievedIcon = new Sprite() },
            new AchievementDef { unlockableRewardIdentifier = burst.cachedName, nameToken = "ACH_BURST_NAME", descriptionToken = "ACH_BURST_DESC", achievedIcon = new Sprite() });

        bodies = new GameObject("Bodies");
        bodies.SetActive(false);
        // Ranger gets four GenericSkill components in this order: Primary, Secondary, Utility, and
        // a stance slot that fills no locator field and is titled by the RANGER_STANCE token.
        var ranger = Body("RangerBody",
            Slot("Primary", Skill("SnapShot", "SNAP_NAME"), Skill("BurstFire", "BURST_NAME", burst)),
            Slot("Secondary", Skill("Grenade", "GRENADE_NAME"), Skill("Flashbang", "FLASH_NAME", flash)),
            Slot("Utility", Skill("Roll", "ROLL_NAME"), Skill("Dash", "DASH_NAME", dash)),
            Slot("RANGER_STANCE", Skill("Steady", "STEADY_NAME"), Skill("Braced", "BRACED_NAME", braced)));
        // Index 2 is the Utility skill (Roll/Dash). Hiding it means Ranger's loadout panel shows
        // Primary, Secondary, Stance, then the skin row, so Dash's lock never appears there.
        ranger.GetComponents<GenericSkill>()[2].hideInLoadoutSelect = true;
        var wardenBody = Body("WardenBody",
            Slot("Primary", Skill("Hammer", "HAMMER_NAME")),
            Slot("Special", Skill("Overload", "OVERLOAD_NAME", overload)));
        // This gives Ranger body index 0 and Warden 1. It must run before the skin lines, which
        // read bodyIndex; otherwise both skin sets would be filed under BodyIndex.None.
        BodyCatalog.SetBodyPrefabs(ranger, wardenBody);
        // SKIN_DESERT has no string, so Desert's entry falls back to the raw token once unlocked.
        SkinCatalog.SetBodySkinDefs(ranger.GetComponent<CharacterBody>().bodyIndex, Skin("RangerDefault", "SKIN_DEFAULT", null), Skin("RangerDesert", "SKIN_DESERT", desert));
        SkinCatalog.SetBodySkinDefs(wardenBody.GetComponent<CharacterBody>().bodyIndex, Skin("WardenDefault", "SKIN_DEFAULT", null), Skin("WardenSteel", "SKIN_STEEL", steel));
        // Ranger comes first, so the icons are built as Survivor_Ranger then Survivor_Warden. Only
        // Warden is locked.
        SurvivorCatalog.SetSurvivorDefs(
            new SurvivorDef { cachedName = "Ranger", displayNameToken = "RANGER_NAME", bodyPrefab = ranger },
            new SurvivorDef { cachedName = "Warden", displayNameToken = "WARDEN_NAME", bodyPrefab = wardenBody, unlockableDef = warden });

        // The network user starts at BodyIndex.None, so the loadout panel finds no body and stays
        // empty until a "pick".
        user = new LocalUser { userProfile = new UserProfile(), currentNetworkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>() };
        user.currentNetworkUser.transform.SetParent(bodies.transform, false);
        // The profile starts with Flashbang only; every other unlockable is locked until granted.
        user.userProfile.GrantUnlockable(flash);
        LocalUserManager.localUsersList.Clear();
        LocalUserManager.localUsersList.Add(user);
        ConsoleWindow.shown = false;
        // This fires after the strings, catalogs and user are in place, but before any
        // character-select object exists.
        RoR2Application.onLoad?.Invoke();

        characterSelect = new GameObject("CharacterSelect");
        // One MPEventSystem is at once EventSystem.current, the user's event system, and, through
        // the provider below, what MPEventSystemLocator finds.
        EventSystem.current = user.eventSystem = characterSelect.AddComponent<MPEventSystem>();
        user.eventSystem.localUser = user;
        characterSelect.AddComponent<MPEventSystemProvider>().eventSystem = user.eventSystem;
        foreach (var survivor in SurvivorCatalog.orderedSurvivorDefs)
        {
            var icon = Child(characterSelect, "Survivor_" + survivor.cachedName).AddComponent<SurvivorIconController>();
            icon.survivorDef = survivor;
            icon.tooltipProvider = icon.gameObject.AddComponent<TooltipProvider>();
            icon.Rebuild();
        }
        // The locator walks up from LoadoutPanel to CharacterSelect's provider to reach the user.
        // The panel is not rebuilt here, so it has no rows until Pick.
        Child(characterSelect, "LoadoutPanel").AddComponent<MPEventSystemLocator>().gameObject.AddComponent<LoadoutPanelController>();
        PlayerLoop.RunFrame(FrameTime);
    }

    static UnlockableDef Unlockable(string name, string howTo)
    {
        var def = new UnlockableDef { cachedName = name };
        if (howTo != null) def.getHowToUnlockString = () => howTo;
        return def;
    }

    static SkillFamily.Variant Skill(string name, string token, UnlockableDef unlockable = null)
        => new SkillFamily.Variant { skillDef = new SkillDef { skillName = name, skillNameToken = token, icon = new Sprite() }, unlockableDef = unlockable };

    static (string, SkillFamily) Slot(string slot, params SkillFamily.Variant[] variants) => (slot, new SkillFamily { variants = variants });

    static SkinDef Skin(string name, string token, UnlockableDef unlockable) => new SkinDef { name = name, nameToken = token, unlockableDef = unlockable, icon = new Sprite() };

    /// <summary>A body prefab; a slot named for a locator slot fills it, any other name is its loadout title token.</summary>
    static GameObject Body(string name, params (string slot, SkillFamily family)[] slots)
    {
        var body = Child(bodies, name);
        body.AddComponent<CharacterBody>();
        var locator = body.AddComponent<SkillLocator>();
        foreach (var (slot, family) in slots)
        {
            var skill = body.AddComponent<GenericSkill>();
            skill.skillFamily = family;
            switch (slot)
            {
                case "Primary": locator.primary = skill; break;
                case "Secondary": locator.secondary = skill; break;
                case "Utility": locator.utility = skill; break;
                case "Special": locator.special = skill; break;
                // A slot that lands in default fills no locator field, so
                // SkillLocator.FindSkillSlot returns SkillSlot.None for it.
                default: skill.loadoutTitleToken = slot; break;
            }
        }
        return body;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// <summary>Runs one typed line, then a frame; false at quit.</summary>
    public static bool Do(string line)
    {
        // The line is split at the first space only, dropping empty parts: "click left
        // Survivor_Ranger" gives "click" and "left Survivor_Ranger". A blank line gives no words,
        // so FirstOrDefault is null and only the frame runs.
        var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var arg = words.Length > 1 ? words[1].Trim() : string.Empty;
        // Command words match with exact case. "key" and "wait" fall through to default when their
        // argument does not parse, so "key Foo" goes to the game console as the command "key".
        switch (words.FirstOrDefault())
        {
            case null: break;
            case "quit": return false;
            // KeyCode names parse ignoring case, so "key f2" presses F2.
            case "key" when Enum.TryParse(arg, true, out KeyCode key): Input.Press(key); break;
            case "console": ConsoleWindow.shown = !ConsoleWindow.shown; Console.WriteLine(ConsoleWindow.shown ? "Console shown." : "Console hidden."); break;
            case "pick": Pick(arg); break;
            case "click": Click(arg); break;
            case "unlock": Unlock(arg); break;
            // An existing run is kept. Otherwise a new GameObject with a Run component is made,
            // and its OnEnable sets Run.instance.
            case "run": run = run ? run : new GameObject("Run", typeof(Run)); break;
            // Clearing the field lets the next "run" create a fresh Run.
            case "menu": Object.Destroy(run); run = null; break;
            case "wait" when float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds):
                // Frames are counted in steps of FrameTime, so "wait 1" runs about ten frames, and
                // the frame after the switch adds one more.
                for (var t = 0f; t < seconds; t += FrameTime) PlayerLoop.RunFrame(FrameTime);
                break;
            case "show": Show(); break;
            default: RoR2.Console.SubmitCmd(line); break;
        }
        // Every line, known or not, ends with one frame, so a command's effects are in place
        // before the next line.
        PlayerLoop.RunFrame(FrameTime);
        return true;
    }

    public static void Quit()
    {
        Object.Destroy(loader);
        Object.Destroy(characterSelect);
        Object.Destroy(run);
        Object.Destroy(bodies);
        // Object.Destroy takes effect at the end of a frame, so this last frame lets the destroyed
        // objects actually go.
        PlayerLoop.RunFrame(FrameTime);
    }

    static void Pick(string name)
    {
        // The name matches cachedName ignoring case, so "pick warden" picks Warden even while it
        // is still locked.
        var survivor = SurvivorCatalog.orderedSurvivorDefs.FirstOrDefault(s => string.Equals(s.cachedName, name, StringComparison.OrdinalIgnoreCase));
        if (survivor == null)
        {
            Console.WriteLine("No survivor named " + name + ".");
            return;
        }
        // After the preference changes, every icon and the panel are rebuilt, so tooltips and rows
        // follow the current profile.
        user.currentNetworkUser.bodyIndexPreference = survivor.bodyPrefab.GetComponent<CharacterBody>().bodyIndex;
        foreach (var icon in characterSelect.GetComponentsInChildren<SurvivorIconController>()) icon.Rebuild();
        // Single throws unless exactly one LoadoutPanelController exists under CharacterSelect.
        characterSelect.GetComponentsInChildren<LoadoutPanelController>().Single().Rebuild();
        Console.WriteLine("Picked " + survivor.cachedName + ".");
    }

    static void Click(string arg)
    {
        var words = arg.Split(' ', 2);
        // GameObject.Find takes the second word as a name or a path. "click left" with no target,
        // an unknown object, or a button other than left or right clicks nothing.
        var target = words.Length == 2 ? GameObject.Find(words[1].Trim()) : null;
        if (!target || words[0] != "left" && words[0] != "right")
        {
            Console.WriteLine("Nothing to click: " + arg);
            return;
        }
        EventSystem.Click(target, words[0] == "left" ? PointerEventData.InputButton.Left : PointerEventData.InputButton.Right);
    }

    static void Unlock(string name)
    {
        // The lookup is exact and case-sensitive, as in "unlock Skins.Ranger.Desert".
        var def = UnlockableCatalog.GetUnlockableDef(name);
        if (!def)
        {
            Console.WriteLine("No unlockable named " + name + ".");
            return;
        }
        user.userProfile.GrantUnlockable(def);
        Console.WriteLine("Unlocked " + name + ".");
    }

    /// <summary>What is on screen, as text: the checklist window if open, then the character select.</summary>
    static void Show()
    {
        // When this path finds no window, the checklist section is skipped and only the character
        // select is printed.
        var window = GameObject.Find("UnlockChecklistUI/Window");
        if (window)
        {
            Console.WriteLine("== " + Text(window, "Title"));
            var content = GameObject.Find("Viewport/Content").transform;
            for (var i = 0; i < content.childCount; i++)
            {
                var row = content.GetChild(i).gameObject;
                // A row named EmptyNote holds only a label, which is printed in parentheses.
                if (row.name == "EmptyNote")
                {
                    Console.WriteLine("   (" + Text(row, "Label") + ")");
                    continue;
                }
                var title = Find(row, "Title").GetComponent<TextMeshProUGUI>();
                // An active Badge marks the row done, and a struck-through title is wrapped in
                // tildes, giving lines such as "[DONE] ~Title~  --  Requirement
                // (RowName/Remove)".
                var done = Find(row, "Badge").activeSelf ? "[DONE] " : "[    ] ";
                var struck = title.fontStyle.HasFlag(FontStyles.Strikethrough) ? "~" : string.Empty;
                Console.WriteLine("   " + done + struck + title.text + struck + "  --  " + Text(row, "Requirement") + "   (" + row.name + "/Remove)");
            }
            Console.WriteLine("   " + Text(window, "Status"));
            // The window's sizeDelta.y is printed so that changes in its height show between
            // calls.
            Console.WriteLine("   [Button_Clear completed] [Button_Close]   height " + ((RectTransform)window.transform).sizeDelta.y);
        }
        Console.WriteLine("== Character select (" + (run ? "in a run" : "menu") + ")");
        foreach (var tooltip in characterSelect.GetComponentsInChildren<TooltipProvider>())
        {
            var pip = Find(tooltip.gameObject, "ChecklistPip");
            // A green channel above 0.7 counts as a green mark, anything lower as orange. A
            // missing or inactive pip prints "no mark".
            var mark = pip && pip.activeSelf ? (pip.GetComponent<Image>().color.g > 0.7f ? "green mark" : "orange mark") : "no mark";
            // Blank-line breaks in the tooltip become " / " so each icon prints on one line.
            Console.WriteLine("   " + tooltip.gameObject.name + ": " + mark + "  --  " + tooltip.overrideBodyText.Replace("\n\n", " / "));
        }
    }

    static GameObject Find(GameObject parent, string name)
    {
        // Only direct children are searched, and the first with the name wins. Null comes back
        // when none match, so Text throws on a missing child.
        for (var i = 0; i < parent.transform.childCount; i++)
        {
            if (parent.transform.GetChild(i).gameObject.name == name) return parent.transform.GetChild(i).gameObject;
        }
        return null;
    }

    static string Text(GameObject parent, string name) => Find(parent, name).GetComponent<TextMeshProUGUI>().text;
}
