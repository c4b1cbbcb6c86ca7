using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnlockChecklist {
  /// <summary>
  /// The checklist window: a centered panel of tagged unlockables with state, requirement text and an
  /// unlock-condition icon, pending ones listed first, plus a one-click Clear completed.
  ///
  /// Built as a plain runtime canvas, so it works both in menus and inside a run.
  /// </summary>
  public class ChecklistUI : MonoBehaviour {
    static readonly Color WindowColor = new Color(0.07f, 0.08f, 0.10f, 0.97f);
    static readonly Color PanelColor = new Color(0.12f, 0.13f, 0.16f, 0.90f);
    static readonly Color RowColor = new Color(0.16f, 0.17f, 0.21f, 0.85f);
    static readonly Color ButtonIdle = new Color(0.18f, 0.19f, 0.23f, 1f);
    static readonly Color ButtonActive = new Color(0.90f, 0.58f, 0.16f, 1f);
    static readonly Color DoneColor = new Color(0.38f, 0.8f, 0.42f, 1f);
    static readonly Color TextColor = new Color(0.90f, 0.91f, 0.94f, 1f);
    static readonly Color DimTextColor = new Color(0.55f, 0.56f, 0.6f, 1f);

    const float WindowWidth = 1020f;
    const float MaxWindowHeight = 1000f;
    const int WindowPadding = 24;
    const int ListPadding = 8;
    const float RowSpacing = 6f;
    const float RowHeight = 76f;
    /// <summary>
    /// Upper bound on rows visible at once; ApplyLayout may show fewer to keep the window under
    /// MaxWindowHeight.
    /// </summary>
    const int MaxRows = 8;
    const float IconSize = 56f;
    /// <summary>
    /// Seconds of unscaled time between unlock polls, so polling continues while the game is
    /// paused.
    /// </summary>
    const float StateCheckInterval = 1f;

    // Everything around the list: window padding top and bottom, title, gap, status line, the button row,
    // and the vertical spacing between them. Kept as one number so the sizing below stays in one place.
    const float Chrome = 196f;

    public static bool IsOpen { get { return instance != null; } }

    /// <summary>
    /// At most one window exists; Open closes any previous one before building.
    /// </summary>
    static ChecklistUI instance;

    RectTransform window;
    RectTransform content;
    LayoutElement listAreaElement;
    TextMeshProUGUI titleText;
    TextMeshProUGUI statusText;
    readonly List<RowEntry> rows = new List<RowEntry>();
    float nextStateCheck;

    struct RowEntry {
      public string unlockableName;
      public TextMeshProUGUI title;
      public TextMeshProUGUI requirement;
      public Image badge;
      public TextMeshProUGUI badgeLabel;
      /// <summary>
      /// Last state shown, compared on each poll so a row is only restyled when its unlock state
      /// flips.
      /// </summary>
      public bool wasUnlocked;
    }

    public static void Toggle() {
      if (IsOpen) Close();
      else Open();
    }

    public static void Open() {
      // Replaces an existing window instead of stacking a second canvas.
      Close();
      GameObject root = new GameObject("UnlockChecklistUI");
      // Kept inactive while components are added, so OnEnable, and with it the onChanged
      // subscription, runs only after Build has created the rows.
      root.SetActive(false);
      Canvas canvas = root.AddComponent<Canvas>();
      canvas.renderMode = RenderMode.ScreenSpaceOverlay;
      // High sorting order so the overlay draws above the game's own canvases.
      canvas.sortingOrder = 520;
      CanvasScaler scaler = root.AddComponent<CanvasScaler>();
      scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
      scaler.referenceResolution = new Vector2(1920, 1080);
      scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
      // Halfway between matching width and height, so the layout scales sensibly on non-16:9
      // screens.
      scaler.matchWidthOrHeight = 0.5f;
      root.AddComponent<GraphicRaycaster>();
      MPEventSystemProvider provider = root.AddComponent<MPEventSystemProvider>();
      // Without a local user's event system the provider uses the main one, keeping the buttons
      // clickable in menus.
      provider.fallBackToMainEventSystem = true;
      root.AddComponent<MPEventSystemLocator>();

      MPEventSystem localUserEventSystem = LocalUserManager.GetFirstLocalUser()?.eventSystem;
      // A cursor opener is added only during a run, where the cursor may otherwise be hidden.
      CursorOpener cursorOpener = Run.instance ? root.AddComponent<CursorOpener>() : null;
      ChecklistUI ui = root.AddComponent<ChecklistUI>();
      ui.Build(root);
      // Assigned before activation so IsOpen is already true when OnEnable runs.
      instance = ui;
      root.SetActive(true);

      // Set after activation, once the component is live.
      if (cursorOpener) cursorOpener.forceCursorForGamePad = true;
      if (localUserEventSystem) provider.eventSystem = localUserEventSystem;
    }

    public static void Close() {
      // Destroy is deferred to end of frame; clearing instance now makes IsOpen false immediately.
      if (instance) Destroy(instance.gameObject);
      instance = null;
    }

    void OnEnable() {
      ChecklistStore.onChanged += OnStoreChanged;
    }

    void OnDisable() {
      ChecklistStore.onChanged -= OnStoreChanged;
    }

    void OnDestroy() {
      // Guards against an old window, destroyed late, clearing a newer instance.
      if (instance == this) instance = null;
    }

    void OnStoreChanged() {
      RebuildRows();
    }

    void Build(GameObject root) {
      CreateStretched("Backdrop", root.transform, new Color(0f, 0f, 0f, 0.72f));

      window = CreatePanel("Window", root.transform, WindowColor);
      window.anchorMin = new Vector2(0.5f, 0.5f);
      window.anchorMax = new Vector2(0.5f, 0.5f);
      window.pivot = new Vector2(0.5f, 0.5f);
      window.anchoredPosition = Vector2.zero;
      // The height of 600 is provisional; ApplyLayout sets the real height after the rows are
      // built.
      window.sizeDelta = new Vector2(WindowWidth, 600f);
      VerticalLayoutGroup windowLayout = window.gameObject.AddComponent<VerticalLayoutGroup>();
      windowLayout.padding = new RectOffset(WindowPadding, WindowPadding, 20, 20);
      windowLayout.spacing = 10f;
      windowLayout.childControlWidth = true;
      windowLayout.childControlHeight = true;
      windowLayout.childForceExpandWidth = true;
      windowLayout.childForceExpandHeight = false;

      titleText = CreateLabel("Title", window, "UNLOCK CHECKLIST", 34f, FontStyles.Bold, 46f);

      // The scroll area takes whatever height the window settles on, never more than eight rows. Content
      // grows downward with ContentSizeFitter and anchors to the top, so the first row stays put.
      content = CreateScrollArea(window, "ListArea", out listAreaElement);
      VerticalLayoutGroup contentLayout = content.gameObject.AddComponent<VerticalLayoutGroup>();
      contentLayout.padding = new RectOffset(ListPadding, ListPadding, ListPadding, ListPadding);
      contentLayout.spacing = RowSpacing;
      contentLayout.childControlWidth = true;
      contentLayout.childControlHeight = true;
      contentLayout.childForceExpandWidth = true;
      contentLayout.childForceExpandHeight = false;

      // The status line starts with the tagging hint and is replaced by results of Clear
      // completed.
      statusText = CreateLabel("Status", window, HintLine(), 18f, FontStyles.Italic, 28f);
      statusText.color = DimTextColor;

      CreateButtonRow(window);
      RebuildRows();
    }

    static string HintLine() {
      bool onLeft = Plugin.TagOnLeftClickWhenLocked.Value;
      bool onRight = Plugin.TagOnRightClick.Value;
      // Matches the two click settings; if both are off, the right-click text is still shown.
      string gesture = onLeft && onRight ? "left-click a locked entry, or right-click any entry" : onLeft ? "left-click a locked entry" : "right-click an entry";
      return "In the character select loadout panel, " + gesture + " to add it here.";
    }

    /// <summary>
    /// A vertical scroll area whose content sizes itself. The area's own height is declared through a
    /// LayoutElement so the parent layout group sizes it.
    /// </summary>
    RectTransform CreateScrollArea(RectTransform parent, string name, out LayoutElement heightElement) {
      RectTransform root = CreateChildRect(name, parent);
      // The starting height of 200 is overwritten by ApplyLayout through the returned element.
      heightElement = AddFixedHeight(root, 200f);
      ScrollRect scroll = root.gameObject.AddComponent<ScrollRect>();
      scroll.horizontal = false;
      scroll.vertical = true;
      // Clamped so the list cannot be dragged past its ends.
      scroll.movementType = ScrollRect.MovementType.Clamped;
      scroll.scrollSensitivity = 30f;

      RectTransform viewport = CreatePanel("Viewport", root, PanelColor);
      viewport.anchorMin = Vector2.zero;
      viewport.anchorMax = Vector2.one;
      viewport.offsetMin = Vector2.zero;
      viewport.offsetMax = Vector2.zero;
      // Clips the rows to the viewport.
      viewport.gameObject.AddComponent<RectMask2D>();
      scroll.viewport = viewport;

      RectTransform contentRect = CreateChildRect("Content", viewport);
      // Top-stretched anchors with a top pivot make the content grow downward from the top edge.
      contentRect.anchorMin = new Vector2(0f, 1f);
      contentRect.anchorMax = new Vector2(1f, 1f);
      contentRect.pivot = new Vector2(0.5f, 1f);
      contentRect.sizeDelta = Vector2.zero;
      contentRect.anchoredPosition = Vector2.zero;
      scroll.content = contentRect;

      ContentSizeFitter fitter = contentRect.gameObject.AddComponent<ContentSizeFitter>();
      fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
      return contentRect;
    }

    void CreateButtonRow(RectTransform parent) {
      RectTransform row = CreateChildRect("Buttons", parent);
      AddFixedHeight(row, 52f);
      HorizontalLayoutGroup layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
      layout.spacing = 12f;
      layout.childControlWidth = true;
      layout.childControlHeight = true;
      layout.childForceExpandWidth = true;
      layout.childForceExpandHeight = true;

      CreateActionButton(row, "Clear completed", ButtonIdle, OnClearCompleted);
      CreateActionButton(row, "Close", ButtonActive, Close);
    }

    void RebuildRows() {
      // Cached rows are dropped with their objects, so polling never touches destroyed labels.
      rows.Clear();
      // Destroy is deferred, so DestroyChildren also detaches the old rows; childCount below then
      // counts only the new ones.
      DestroyChildren(content);

      List<UnlockEntry> pending = new List<UnlockEntry>();
      List<UnlockEntry> done = new List<UnlockEntry>();
      foreach (string name in ChecklistStore.Tags) {
        // Every tagged name yields an entry, including names that do not resolve, so nothing
        // disappears silently.
        UnlockEntry entry = UnlockIndex.GetEntry(name);
        (entry.unlocked ? done : pending).Add(entry);
      }

      // Unlocked entries go below the pending ones, visibly marked DONE, so progress reads as progress.
      // Whether they stay at all is a setting; "Clear completed" removes them either way.
      foreach (UnlockEntry entry in pending) CreateRow(entry);
      if (Plugin.ShowCompleted.Value) {
        foreach (UnlockEntry entry in done) CreateRow(entry);
      }

      // The empty note is shown both when nothing is tagged and when all done rows are hidden.
      if (content.childCount == 0) {
        RectTransform note = CreateChildRect("EmptyNote", content);
        AddFixedHeight(note, IconSize);
        CreateLabelIn(note, ChecklistStore.Count == 0
          ? "Nothing tagged yet."
          : "Everything you tagged is unlocked. Press Clear completed to empty the list.", 19f, FontStyles.Italic).color = DimTextColor;
      }

      if (titleText) {
        titleText.text = done.Count > 0
          ? "UNLOCK CHECKLIST    " + pending.Count + " to go, " + done.Count + " done"
          : "UNLOCK CHECKLIST    " + pending.Count + " to go";
      }

      ApplyLayout();
    }

    void CreateRow(UnlockEntry entry) {
      // The row name carries the unlockable name, which helps when inspecting the hierarchy.
      RectTransform row = CreatePanel("Row_" + entry.unlockableName, content, RowColor);
      AddFixedHeight(row, RowHeight);

      RectTransform iconRect = null;
      // With no icon, the left 80 units of the row stay empty so text lines up across rows.
      if (entry.icon) {
        iconRect = CreateChildRect("Icon", row);
        iconRect.anchorMin = new Vector2(0f, 0.5f);
        iconRect.anchorMax = new Vector2(0f, 0.5f);
        iconRect.pivot = new Vector2(0f, 0.5f);
        iconRect.sizeDelta = new Vector2(IconSize, IconSize);
        iconRect.anchoredPosition = new Vector2(12f, 0f);
        Image icon = iconRect.gameObject.AddComponent<Image>();
        icon.sprite = entry.icon;
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        icon.color = entry.unlocked ? Color.white : new Color(1f, 1f, 1f, 0.6f);
      }

      // Two stacked lines give the requirement text the full row width.
      RectTransform titleRect = CreateChildRect("Title", row);
      titleRect.anchorMin = new Vector2(0f, 0.5f);
      titleRect.anchorMax = new Vector2(1f, 1f);
      titleRect.offsetMin = new Vector2(80f, 0f);
      // The right inset of 190 leaves room for the badge (62 + 92 = 154) plus a margin.
      titleRect.offsetMax = new Vector2(-190f, -8f);
      TextMeshProUGUI title = ConfigureText(titleRect, entry.Title, 21f, FontStyles.Bold);
      title.alignment = TextAlignmentOptions.BottomLeft;
      // Autosize so a long title shrinks slightly instead of being cut.
      title.enableAutoSizing = true;
      title.fontSizeMin = 15f;
      title.fontSizeMax = 21f;

      RectTransform reqRect = CreateChildRect("Requirement", row);
      reqRect.anchorMin = new Vector2(0f, 0f);
      reqRect.anchorMax = new Vector2(1f, 0.5f);
      reqRect.offsetMin = new Vector2(80f, 8f);
      reqRect.offsetMax = new Vector2(-190f, 0f);
      TextMeshProUGUI req = ConfigureText(reqRect, entry.requirement, 17f, FontStyles.Normal);
      req.alignment = TextAlignmentOptions.TopLeft;
      req.color = DimTextColor;

      // Badge and remove sit at fixed widths on the right. The badge is always present but hidden until the
      // entry is met, so its width is reserved either way and locked rows stay aligned with unlocked ones.
      RectTransform badgeRect = CreatePanel("Badge", row, DoneColor);
      badgeRect.anchorMin = new Vector2(1f, 0.5f);
      badgeRect.anchorMax = new Vector2(1f, 0.5f);
      badgeRect.pivot = new Vector2(1f, 0.5f);
      badgeRect.sizeDelta = new Vector2(92f, 30f);
      badgeRect.anchoredPosition = new Vector2(-62f, 0f);
      TextMeshProUGUI badge = CreateLabelIn(badgeRect, "DONE", 16f, FontStyles.Bold);
      badge.color = new Color(0.05f, 0.09f, 0.06f, 1f);

      RectTransform removeRect = CreatePanel("Remove", row, ButtonIdle);
      removeRect.anchorMin = new Vector2(1f, 0.5f);
      removeRect.anchorMax = new Vector2(1f, 0.5f);
      removeRect.pivot = new Vector2(1f, 0.5f);
      removeRect.sizeDelta = new Vector2(40f, 40f);
      removeRect.anchoredPosition = new Vector2(-10f, 0f);
      Button removeButton = removeRect.gameObject.AddComponent<Button>();
      removeButton.targetGraphic = removeRect.GetComponent<Image>();
      CreateLabelIn(removeRect, "x", 22f, FontStyles.Bold);

      // Copied to a local so the listener captures the name rather than the entry.
      string captured = entry.unlockableName;
      // Removing goes through the store; its onChanged event rebuilds this list.
      removeButton.onClick.AddListener(() => ChecklistStore.Remove(captured));

      RowEntry rowEntry = new RowEntry {
        unlockableName = entry.unlockableName,
        title = title,
        requirement = req,
        badge = badgeRect.GetComponent<Image>(),
        badgeLabel = badge,
        wasUnlocked = entry.unlocked,
      };
      rows.Add(rowEntry);
      ApplyRowState(rowEntry, entry.unlocked);
    }

    /// <summary>Styles a row for its current state: unlocked rows show the badge and a dimmed, struck-through title.</summary>
    static void ApplyRowState(RowEntry row, bool unlocked) {
      // The badge is toggled rather than destroyed, keeping its width reserved.
      if (row.badge) row.badge.gameObject.SetActive(unlocked);
      if (!row.title) return;
      row.title.color = unlocked ? DimTextColor : TextColor;
      row.title.fontStyle = unlocked ? FontStyles.Strikethrough | FontStyles.Bold : FontStyles.Bold;
    }

    /// <summary>
    /// Fits the window around the window chrome plus the list, which is at least one row tall (so the empty
    /// note has somewhere to sit) and never taller than MaxWindowHeight. Called after every rebuild because
    /// adding or removing a row is the only thing that changes the window height.
    /// </summary>
    void ApplyLayout() {
      // If content is missing, this counts as one row. Example: 5 rows give 16 + 5*76 + 4*6 = 420
      // for the list, and 616 for the window.
      int visibleRows = Mathf.Clamp(content ? content.childCount : 1, 1, MaxRows);
      float listHeight = ListHeight(visibleRows);
      // With 8 rows the list is 16 + 608 + 42 = 666, and 196 + 666 = 862 fits under 1000; the loop
      // only trims when the constants make the window too tall.
      while (visibleRows > 1 && Chrome + listHeight > MaxWindowHeight) {
        visibleRows--;
        listHeight = ListHeight(visibleRows);
      }
      if (listAreaElement) {
        listAreaElement.preferredHeight = listHeight;
        // minHeight tracks the same value so the parent group cannot shrink the list below it.
        listAreaElement.minHeight = listHeight;
      }
      if (window) {
        window.sizeDelta = new Vector2(WindowWidth, Chrome + listHeight);
      }
    }

    static float ListHeight(int rowCount) {
      // At least one row is assumed; rowCount 0 would give a negative spacing term.
      return ListPadding * 2f + rowCount * RowHeight + (rowCount - 1) * RowSpacing;
    }

    void OnClearCompleted() {
      // No rebuild is needed here; the store's event rebuilds the list when anything was removed.
      int removed = ChecklistStore.ClearCompleted();
      SetStatus(removed == 0 ? "Nothing on the list is unlocked yet." : "Cleared " + removed + " completed " + (removed == 1 ? "entry." : "entries."));
    }

    void SetStatus(string message) {
      if (statusText) statusText.text = message;
    }

    void Update() {
      // Escape closes the window and skips this frame's poll, because the object is being
      // destroyed.
      if (Input.GetKeyDown(KeyCode.Escape)) {
        Close();
        return;
      }

      // Unlock state is polled once a second rather than hooked, which is cheap here.
      if (Time.unscaledTime < nextStateCheck) return;
      nextStateCheck = Time.unscaledTime + StateCheckInterval;
      RefreshUnlockState();
    }

    void RefreshUnlockState() {
      bool hideNewCompletions = !Plugin.ShowCompleted.Value;
      bool needsRebuild = false;
      for (int i = 0; i < rows.Count; i++) {
        RowEntry row = rows[i];
        bool unlocked = UnlockIndex.IsUnlocked(row.unlockableName);
        // wasUnlocked is cached per row, so each flip is handled once.
        if (unlocked == row.wasUnlocked) continue;
        // With ShowCompleted off, a freshly satisfied entry has to leave the list rather than restyle,
        // which means re-running the whole layout pass once instead of tweaking one row.
        if (unlocked && hideNewCompletions) {
          needsRebuild = true;
          break;
        }
        // RowEntry is a struct; the copy has to be written back into the list, or the flip is
        // detected again on every poll.
        row.wasUnlocked = unlocked;
        rows[i] = row;
        ApplyRowState(row, unlocked);
      }
      // Rebuilt after the loop, since RebuildRows clears the list being iterated.
      if (needsRebuild) RebuildRows();
    }

    // ---------- building helpers ----------

    static void DestroyChildren(RectTransform parent) {
      if (!parent) return;
      for (int i = parent.childCount - 1; i >= 0; i--) {
        // Iterates backwards to index children safely while queuing their destruction.
        Destroy(parent.GetChild(i).gameObject);
      }
      parent.DetachChildren();
    }

    static RectTransform CreateChildRect(string name, Transform parent) {
      RectTransform rt = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
      // worldPositionStays false keeps local coordinates instead of preserving world placement.
      rt.SetParent(parent, false);
      rt.sizeDelta = Vector2.zero;
      return rt;
    }

    static RectTransform CreatePanel(string name, Transform parent, Color color) {
      RectTransform rt = CreateChildRect(name, parent);
      rt.gameObject.AddComponent<Image>().color = color;
      return rt;
    }

    static void CreateStretched(string name, Transform parent, Color color) {
      RectTransform rt = CreatePanel(name, parent, color);
      rt.anchorMin = Vector2.zero;
      rt.anchorMax = Vector2.one;
      rt.offsetMin = Vector2.zero;
      rt.offsetMax = Vector2.zero;
    }

    static LayoutElement AddFixedHeight(RectTransform rect, float height) {
      LayoutElement element = rect.gameObject.AddComponent<LayoutElement>();
      element.preferredHeight = height;
      // minHeight matches preferredHeight so layout groups cannot shrink the element.
      element.minHeight = height;
      return element;
    }

    static TextMeshProUGUI CreateLabel(string name, RectTransform parent, string text, float size, FontStyles style, float height) {
      RectTransform rect = CreateChildRect(name, parent);
      AddFixedHeight(rect, height);
      return ConfigureText(rect, text, size, style);
    }

    static TextMeshProUGUI CreateLabelIn(RectTransform parent, string text, float size, FontStyles style) {
      RectTransform rect = CreateChildRect("Label", parent);
      rect.anchorMin = Vector2.zero;
      rect.anchorMax = Vector2.one;
      rect.offsetMin = new Vector2(6f, 2f);
      rect.offsetMax = new Vector2(-6f, -2f);
      return ConfigureText(rect, text, size, style);
    }

    static TextMeshProUGUI ConfigureText(RectTransform rect, string text, float size, FontStyles style) {
      TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
      label.text = text;
      label.fontSize = size;
      label.fontStyle = style;
      label.color = TextColor;
      label.alignment = TextAlignmentOptions.Center;
      // Labels do not capture clicks, so clicks reach the button or panel behind them.
      label.raycastTarget = false;
      label.enableWordWrapping = false;
      label.overflowMode = TextOverflowModes.Ellipsis;
      return label;
    }

    static void CreateActionButton(RectTransform parent, string text, Color color, UnityEngine.Events.UnityAction onClick) {
      RectTransform rect = CreatePanel("Button_" + text, parent, color);
      Button button = rect.gameObject.AddComponent<Button>();
      button.targetGraphic = rect.GetComponent<Image>();
      button.onClick.AddListener(onClick);
      CreateLabelIn(rect, text, 22f, FontStyles.Bold);
    }
  }
}
