/*
 * Capture switches owners by first running Restore for the old one. Restore calls the undo actions
 * newest first and ignores any exception, so one failing action does not stop the rest. Afterwards
 * the list and the owner are cleared.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Travel
{
    // Runs the undo actions registered for one map instance and releases its
    // ownership.
    public sealed class MapSceneRules
    {
        public readonly List<Action> Undo = new List<Action>();
        public object Owner { get; private set; }
        /// <summary>
        /// True when anything is still held (owner, overlay or popover) and the current map is null
        /// or a different object.
        /// </summary>
        public bool NeedsRestore(object current, bool hasOverlay, bool hasPopover)
            => (Owner != null || hasOverlay || hasPopover) && (current == null || Owner != current);
        public void Capture(object owner)
        {
            if (Owner == owner) return;
            Restore();
            Owner = owner;
        }
        public void Restore()
        {
            for (int i = Undo.Count - 1; i >= 0; i--)
                try { Undo[i](); } catch { }
            Undo.Clear();
            Owner = null;
        }
    }
}
