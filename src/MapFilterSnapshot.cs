/*
 * Capture clones the live array for one owner. Capturing again with the same owner and array does
 * nothing, while any other call restores the earlier snapshot first. A null array leaves no owner.
 */
using System;

namespace CyriBex.Travel
{
    // Owns the single map instance currently allowed to borrow the live
    // native filter array. It restores only the array it captured and clears
    // ownership at once, so two maps can never both restore the same snapshot.
    public sealed class MapFilterSnapshot
    {
        bool[] _native, _saved;
        public object Owner { get; private set; }
        public void Capture(object owner, bool[] native)
        {
            if (Owner == owner && ReferenceEquals(_native, native)) return;
            Restore();
            if (native == null) return;
            Owner = owner;
            _native = native;
            _saved = (bool[])native.Clone();
        }
        // Returns the instance that owned the snapshot, or null when the
        // snapshot was already finished.
        public object Restore()
        {
            var previous = Owner;
            // The saved values are copied into the captured array object itself, so anyone holding
            // that array sees them.
            if (_native != null && _saved != null) Array.Copy(_saved, _native, _saved.Length);
            Owner = null; _native = null; _saved = null;
            return previous;
        }
    }
}
