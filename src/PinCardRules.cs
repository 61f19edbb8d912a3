/*
 * Decides which pins can be edited or tracked, and cleans and packages an edit. It also manages
 * the tracked destination together with an undo window for a removed pin. Course is a struct that
 * each method takes and returns as a changed copy, so callers must store the result. Remember
 * opens an undo window of UndoSeconds. ExpireUndo and Take close it, and Clear resets everything
 * except Grave.
 */
namespace CyriBex.Travel
{
    // Pure rules behind the pin card: which pins are editable, how an edit is
    // committed, and the tracked destination with its undo window.
    public static class PinCardRules
    {
        public struct Edit
        {
            public bool Ok;          // false = nothing to do (not editable)
            public string Name;
            public int Type;
            public bool Checked;
            public long Owner;
            public string Author;
        }
        public struct Removed { public string Name; public int Type; public float X, Y, Z; public bool Checked, Save; public long Owner; public string Author; }
        public struct Course
        {
            public object Destination;
            public bool Grave;
            public Removed? Undo;
            public float UndoUntil;
        }
        public const float UndoSeconds = 8f;
        /// <summary>
        /// Only saved pins of a PlaceableTypes type qualify.
        /// </summary>
        public static bool CanEdit(int type, bool save)
        {
            if (!save) return false;
            foreach (int placeable in MapRules.PlaceableTypes) if (placeable == type) return true;
            return false;
        }
        /// <summary>
        /// Unlisted types and Players pins (type 10) cannot be tracked.
        /// </summary>
        public static bool CanTrack(int type) => MapRules.IsListed(type) && MapRules.ToFilter(type) != MapRules.PinFilter.Players;
        public static string CleanName(string name, int limit)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // $ and angle brackets become spaces before truncation. A limit of 0 or less keeps the
            // full length.
            string cleaned = name.Replace('$', ' ').Replace('<', ' ').Replace('>', ' ');
            if (limit > 0 && cleaned.Length > limit) cleaned = cleaned.Substring(0, limit);
            return cleaned;
        }
        public static Edit Apply(bool editable, string name, int type, int limit, bool checkedPin, long owner, string author)
        {
            // Checked, owner and author are always carried over, with a null author turned into
            // ""; Name and Type are set only when Ok is true.
            var edit = new Edit { Checked = checkedPin, Owner = owner, Author = author ?? "" };
            if (!editable || !CanEdit(type, true)) return edit;
            edit.Ok = true;
            edit.Name = CleanName(name, limit);
            edit.Type = type;
            return edit;
        }
        public static Course Track(Course course, object pin)
        {
            // Tracking the pin already tracked, compared by reference, clears it; so does a null
            // pin.
            course.Destination = pin == null || course.Destination == pin ? null : pin;
            return course;
        }
        public static Course Remember(Course course, Removed removed, float now)
        {
            course.Undo = removed;
            // A newer removal replaces any earlier undo. Example: now 100 gives UndoUntil 108.
            course.UndoUntil = now + UndoSeconds;
            return course;
        }
        /// <summary>
        /// A closed map drops the undo at once, even before it expires. With the map open, the undo
        /// is dropped when now reaches UndoUntil; Take keeps Destination.
        /// </summary>
        public static Course ExpireUndo(Course course, float now, bool mapOpen)
            => !mapOpen || (course.Undo != null && now >= course.UndoUntil) ? Take(course) : course;
        public static Course Take(Course course)
        {
            course.Undo = null;
            course.UndoUntil = 0f;
            return course;
        }
        public static Course DropMissing(Course course, bool present)
        {
            if (!present) course.Destination = null;
            return course;
        }
        /// <summary>
        /// Only Grave survives; destination and undo are reset.
        /// </summary>
        public static Course Clear(Course course) => Take(new Course { Grave = course.Grave });
    }
}
