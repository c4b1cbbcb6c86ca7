using RoR2;
using UnityEngine;

namespace UnlockChecklist
{
    /// <summary>
    /// One unlockable as this mod sees it: where it comes from, what it is called, and what it will take
    /// to get.
    /// </summary>
    internal struct UnlockEntry
    {
        /// <summary>The unlockable's cached name - the key everything is saved and matched under.</summary>
        public string unlockableName;

        public UnlockKind kind;

        /// <summary>'Commando', 'Artificer', ... - empty for kinds that are not character-bound.</summary>
        public string owner;

        /// <summary>The entry's display name.</summary>
        public string label;

        /// <summary>'Skin 2' for a skin, otherwise empty.</summary>
        public string slotLabel;

        public string requirement;
        public Sprite icon;

        /// <summary>Already granted in the current profile.</summary>
        public bool unlocked;

        public string Title
        {
            get
            {
                // For example, owner Commando, label Skin and slot Skin 2 give "Commando - Skin
                // (Skin 2)"; an empty owner drops the prefix.
                var core = string.IsNullOrEmpty(owner) ? label : owner + " - " + label;
                return string.IsNullOrEmpty(slotLabel) ? core : core + "  (" + slotLabel + ")";
            }
        }
    }
}
