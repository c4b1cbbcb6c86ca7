using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;

namespace UnlockChecklist {
  /// <summary>
  /// The tag list: which unlockables the player has marked, in the order they were marked.
  ///
  /// Persisted as plain text under BepInEx/config, one name per line, so the list can be edited by hand
  /// or carried between installs without touching the GUI.
  /// </summary>
  internal static class ChecklistStore {
    /// <summary>
    /// List order is the display and file order; the HashSet beside it gives constant-time
    /// membership. Every mutation must update both, or IsTagged and Tags disagree.
    /// </summary>
    static readonly List<string> order = new List<string>();
    static readonly HashSet<string> tagged = new HashSet<string>(StringComparer.Ordinal);
    static bool loaded;

    /// <summary>Raised after any change, so the open panel (if any) can rebuild itself.</summary>
    public static event Action onChanged;

    public static IReadOnlyList<string> Tags => order;
    public static int Count => order.Count;

    static string FilePath => Path.Combine(Paths.ConfigPath, "com.quaritro.UnlockChecklist.tags.txt");

    public static bool IsTagged(string unlockableName) =>
      !string.IsNullOrEmpty(unlockableName) && tagged.Contains(unlockableName);

    /// <summary>Toggles membership. Returns true when the entry is now tagged, so callers can log honestly.</summary>
    public static bool Toggle(string unlockableName) {
      // Null or empty names are never stored, so this reports "not tagged" without raising
      // onChanged.
      if (string.IsNullOrEmpty(unlockableName)) return false;
      // HashSet.Remove doubles as the membership test: true means the name was present and this
      // call untags it.
      if (tagged.Remove(unlockableName)) {
        order.Remove(unlockableName);
        Changed();
        return false;
      }
      tagged.Add(unlockableName);
      order.Add(unlockableName);
      Changed();
      return true;
    }

    public static bool Add(string unlockableName) {
      // HashSet.Add returning false means a duplicate, which leaves the list unchanged and fires
      // no event.
      if (string.IsNullOrEmpty(unlockableName) || !tagged.Add(unlockableName)) return false;
      order.Add(unlockableName);
      Changed();
      return true;
    }

    public static bool Remove(string unlockableName) {
      if (string.IsNullOrEmpty(unlockableName) || !tagged.Remove(unlockableName)) return false;
      order.Remove(unlockableName);
      Changed();
      return true;
    }

    /// <summary>Untags every entry that is currently satisfied. Returns the number removed.</summary>
    public static int ClearCompleted() {
      int removed = 0;
      // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
      for (int i = order.Count - 1; i >= 0; i--) {
        if (!UnlockIndex.IsUnlocked(order[i])) continue;
        tagged.Remove(order[i]);
        order.RemoveAt(i);
        removed++;
      }
      // One save and one event for the whole batch, and none when nothing was removed.
      if (removed > 0) Changed();
      return removed;
    }

    public static int Clear() {
      int removed = order.Count;
      if (removed == 0) return 0;
      order.Clear();
      tagged.Clear();
      Changed();
      return removed;
    }

    /// <summary>
    /// Reads the save file. Blank lines and lines starting with # are ignored; duplicates collapse to one
    /// entry (first occurrence keeps its position).
    /// </summary>
    public static void Load() {
      // Clearing first makes Load a full replace, so calling it twice does not duplicate entries.
      order.Clear();
      tagged.Clear();
      try {
        if (File.Exists(FilePath)) {
          foreach (string raw in File.ReadAllLines(FilePath)) {
            string name = raw.Trim();
            if (name.Length == 0 || name[0] == '#') continue;
            // The set decides first, so a repeated line keeps the first position only; names
            // compare ordinally after trimming, so case differences count as distinct entries.
            if (tagged.Add(name)) order.Add(name);
          }
        }
      } catch (Exception e) {
        Plugin.Log.LogError("Could not read " + FilePath + ": " + e.Message);
      }
      // Set even when reading failed, so later edits will still write the file.
      loaded = true;
      // Raised directly rather than through Changed, so loading never writes back what it just
      // read.
      onChanged?.Invoke();
    }

    static void Changed() {
      Save();
      onChanged?.Invoke();
    }

    /// <summary>
    /// Writes the file, but only once Load() has run, so an empty in-memory list never overwrites the file
    /// before it has been read.
    /// </summary>
    static void Save() {
      // Any change made before Load is kept in memory but not written.
      if (!loaded) return;
      StringBuilder sb = new StringBuilder();
      sb.AppendLine("# UnlockChecklist tags - one UnlockableDef name per line, in list order.");
      sb.AppendLine("# Safe to edit by hand; lines starting with # are ignored.");
      sb.AppendLine("# Names that do not resolve are kept and shown as unresolved, not dropped.");
      foreach (string name in order) sb.AppendLine(name);
      try {
        // Write failures are logged and swallowed; the in-memory list stays as changed.
        File.WriteAllText(FilePath, sb.ToString());
      } catch (Exception e) {
        Plugin.Log.LogError("Could not write " + FilePath + ": " + e.Message);
      }
    }
  }
}
