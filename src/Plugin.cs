/*
 * BepInEx entry point. Awake binds config, loads the saved checklist, ties UnlockIndex
 * invalidation to the game's load event and applies the LoadoutTagger patches; OnDestroy removes
 * those patches and closes the window. Update polls the toggle key each frame and ignores it while
 * text input has focus. TagMarker, the component those patches attach, paints tagged entries and
 * toggles tags on click, reading the static config entries bound here. Because those entries are
 * static, BindConfig has to run before any patched rebuild or marker reads them.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnlockChecklist
{
    /// <summary>
    /// UnlockChecklist. Lets the player tag locked survivors, skills and skins into a checklist, marks
    /// tagged entries in the character select, and opens the checklist window on a hotkey.
    /// </summary>
    [BepInPlugin(Guid, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.quaritro.UnlockChecklist";
        public const string ModName = "UnlockChecklist";
        public const string ModVersion = "0.1.0";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<bool> TagOnLeftClickWhenLocked;
        internal static ConfigEntry<bool> TagOnRightClick;
        internal static ConfigEntry<bool> ShowCompleted;
        internal static ConfigEntry<bool> AppendTooltipHint;
        internal static ConfigEntry<bool> MarkTaggedInMenu;

        private Harmony harmony;

        private void Awake()
        {
            // Instance and Log are set first so that every later step in Awake can log.
            Instance = this;
            Log = Logger;

            BindConfig();
            // The checklist is loaded before the patches go in, so the first rebuild and the
            // logged tag count already reflect saved tags.
            ChecklistStore.Load();
            // UnlockIndex.Invalidate runs whenever RoR2Application raises onLoad, discarding
            // whatever the index held before then.
            RoR2Application.onLoad += UnlockIndex.Invalidate;

            harmony = new Harmony(Guid);
            // Only the annotated postfixes in LoadoutTagger are applied under this Harmony id.
            harmony.PatchAll(typeof(LoadoutTagger));

            Log.LogInfo($"{ModName} {ModVersion} loaded with {ChecklistStore.Count} tag(s).");
        }

        private void OnDestroy()
        {
            // UnpatchSelf removes only the patches made under this id. The null check covers an
            // Awake that never reached the Harmony setup.
            harmony?.UnpatchSelf();
            ChecklistUI.Close();
        }

        private void BindConfig()
        {
            // The default is K with no modifiers; players can rebind it in the config file.
            ToggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.K),
                "Opens and closes the checklist. Works in a run and on the character select screen.");
            TagOnLeftClickWhenLocked = Config.Bind("General", "TagOnLeftClickWhenLocked", true,
                "Left-clicking a LOCKED entry in the character select tags it. Vanilla ignores that click " +
                "entirely (locked buttons set disablePointerClick), so nothing is being overridden.");
            TagOnRightClick = Config.Bind("General", "TagOnRightClick", true,
                "Right-clicking any entry in the character select toggles its tag, locked or not. Vanilla " +
                "binds nothing to right click here.");
            ShowCompleted = Config.Bind("General", "ShowCompleted", true,
                "Keep tags you have since unlocked in the list, marked DONE. Off hides them, though they " +
                "stay in the file until you clear them.");
            MarkTaggedInMenu = Config.Bind("Display", "MarkTaggedInMenu", true,
                "Draw the orange corner pip and tint on tagged entries in the character select.");
            AppendTooltipHint = Config.Bind("Display", "AppendTooltipHint", true,
                "Add a 'click to add to checklist' line to the tooltip of locked entries. Only touches " +
                "tooltips the game has already filled in, and is rewritten from scratch on every rebuild.");
        }

        private void Update()
        {
            // IsDown is true only on the frame of the press, so the typing check runs once per
            // press rather than every frame.
            if (!ToggleKey.Value.IsDown() || IsTypingSomewhere())
            {
                return;
            }
            ChecklistUI.Toggle();
        }

        private static bool IsTypingSomewhere()
        {
            // The same key typed into the console or a text field must not also toggle the window.
            if (ConsoleWindow.IsShown())
            {
                return true;
            }

            // With no current EventSystem or no selection, nothing can be receiving text.
            var selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            if (!selected)
            {
                return false;
            }

            // The TMP input field is checked first, then the legacy UI one. Only actual focus
            // counts, not mere selection.
            var tmp = selected.GetComponent<TMPro.TMP_InputField>();
            if (tmp && tmp.isFocused)
            {
                return true;
            }

            var legacy = selected.GetComponent<InputField>();
            return legacy && legacy.isFocused;
        }
    }

    /// <summary>
    /// Puts an orange pip and a faint tint on a tagged entry and handles right-click / left-click-when-
    /// locked tagging. Attached two ways: Attach(go, unlockableName) for skill and skin entries with a
    /// fixed key, and AttachToSurvivor for survivor icons, whose key is read from the icon's current
    /// survivor each time.
    /// </summary>
    internal class TagMarker : MonoBehaviour, IPointerClickHandler, IPointerDownHandler
    {
        /// <summary>
        /// The pip uses these colours at full alpha, and the tint reuses the same RGB at alpha
        /// 0.18.
        /// </summary>
        private static readonly Color TaggedColor = new Color(0.95f, 0.62f, 0.18f, 1f);
        private static readonly Color DoneColor = new Color(0.38f, 0.8f, 0.42f, 1f);

        /// <summary>
        /// Exactly one of staticKey and survivorSource is set by each Attach method; Key reads
        /// whichever applies.
        /// </summary>
        private string staticKey;
        private SurvivorIconController survivorSource;
        private Image tint;
        private Image pip;
        /// <summary>
        /// These hold the last painted state. They start as null, false and false, so the first
        /// Refresh paints an entry only if it is already tagged.
        /// </summary>
        private string lastKey;
        private bool lastVisible;
        private bool lastDone;

        public string Key
        {
            get
            {
                // A destroyed or absent controller falls back to staticKey, which AttachToSurvivor
                // leaves null.
                if (!survivorSource)
                {
                    return staticKey;
                }
                var def = survivorSource.survivorDef;
                // Survivors without an unlockableDef have no key, so they cannot be tagged or
                // marked.
                return def && def.unlockableDef ? def.unlockableDef.cachedName : null;
            }
        }

        public static void Attach(GameObject target, string unlockableName)
        {
            if (!target || string.IsNullOrEmpty(unlockableName))
            {
                return;
            }
            // An existing marker is reused, so repeated rebuilds never stack components. Resetting
            // the other source switches the marker's mode.
            var marker = target.GetComponent<TagMarker>() ?? target.AddComponent<TagMarker>();
            marker.staticKey = unlockableName;
            marker.survivorSource = null;
            marker.Refresh();
        }

        public static void AttachToSurvivor(SurvivorIconController controller)
        {
            if (!controller)
            {
                return;
            }
            var marker = controller.GetComponent<TagMarker>() ?? controller.gameObject.AddComponent<TagMarker>();
            marker.staticKey = null;
            marker.survivorSource = controller;
            marker.Refresh();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            var key = Key;
            // A null or empty key means the entry is not an unlockable, so the click is ignored.
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // A right click toggles regardless of lock state. A left click acts only on a locked
            // entry, and on an already tagged locked entry it untags. Other buttons do nothing.
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                if (!Plugin.TagOnRightClick.Value) return;
            }
            else if (eventData.button == PointerEventData.InputButton.Left)
            {
                // Left click only tags what is still locked.
                if (!Plugin.TagOnLeftClickWhenLocked.Value || UnlockIndex.IsUnlocked(key)) return;
            }
            else
            {
                return;
            }

            var entry = UnlockIndex.GetEntry(key);
            // Toggle returns the new state, which picks the log word.
            var nowTagged = ChecklistStore.Toggle(key);
            Plugin.Log.LogInfo((nowTagged ? "Tagged " : "Untagged ") + entry.Title + "  [" + key + "]");
            // Refreshing here shows the change immediately instead of waiting for the next
            // LateUpdate.
            Refresh();
        }

        /// <summary>
        /// Badge and tint are repainted in LateUpdate. Values are cached so this stops doing anything
        /// once an icon is steady.
        /// </summary>
        private void LateUpdate()
        {
            Refresh();
        }

        private void Refresh()
        {
            var key = Key;
            // visible needs both the display option and a tag. When it is false, done is forced
            // false, so only three states are ever cached.
            var visible = Plugin.MarkTaggedInMenu.Value && ChecklistStore.IsTagged(key);
            var done = visible && UnlockIndex.IsUnlocked(key);
            // An unchanged state repaints nothing, which keeps the per-frame LateUpdate cheap.
            if (key == lastKey && visible == lastVisible && done == lastDone)
            {
                return;
            }
            lastKey = key;
            lastVisible = visible;
            lastDone = done;

            // Overlays are built lazily on first show, so entries that are never tagged get no
            // child objects.
            if (visible && !pip)
            {
                Build();
            }
            // Nothing is visible and nothing has been built, so there is nothing to hide.
            if (!pip)
            {
                return;
            }

            var color = done ? DoneColor : TaggedColor;
            pip.color = color;
            tint.color = new Color(color.r, color.g, color.b, 0.18f);
            // Once built, the overlays are shown and hidden with SetActive rather than destroyed
            // and rebuilt.
            pip.gameObject.SetActive(visible);
            tint.gameObject.SetActive(visible);
        }

        /// <summary>
        /// A tint over the whole entry and a pip in its top-right corner. Both ignore layout so the
        /// entry keeps its size.
        /// </summary>
        private void Build()
        {
            // The tint spans the whole entry. The pip spans anchors 0.64 to 0.96; for example, on
            // a 100 by 100 entry it is a 32 by 32 square ending 4 units in from the top-right
            // corner.
            tint = CreateOverlay("ChecklistTint", Vector2.zero, Vector2.one);
            pip = CreateOverlay("ChecklistPip", new Vector2(0.64f, 0.64f), new Vector2(0.96f, 0.96f));
        }

        private Image CreateOverlay(string name, Vector2 anchorMin, Vector2 anchorMax)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(transform, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            // ignoreLayout keeps layout groups from sizing or moving the overlay. raycastTarget
            // off lets clicks reach the entry underneath.
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            var image = go.AddComponent<Image>();
            image.raycastTarget = false;
            return image;
        }

        private void OnDestroy()
        {
            // Only the references are cleared here; the overlay objects are children of this
            // object.
            tint = null;
            pip = null;
        }
    }
}
