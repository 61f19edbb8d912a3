namespace CyriBex.Travel
{
    /// <summary>
    /// Course is a struct, and every method here returns a changed copy, so callers must store the
    /// result or the change is lost.
    /// </summary>
    public static class PinCardRules
    {
        public const float UndoSeconds = 8f;

        public struct Edit
        {
            public bool Ok;
            public string Name;
            public int Type;
            public bool Checked;
            public long Owner;
            public string Author;
        }

        public struct Removed
        {
            public string Name;
            public int Type;
            public float X, Y, Z;
            public bool Checked, Save;
            public long Owner;
            public string Author;
        }

        public struct Course
        {
            public object Destination;
            public bool Grave;
            public Removed? Undo;
            public float UndoUntil;
        }

        public static bool CanEdit(int type, bool save)
        {
            if (!save) return false;
            foreach (var t in MapRules.PlaceableTypes) if (t == type) return true;
            return false;
        }

        public static bool CanTrack(int type)
        {
            return MapRules.IsListed(type) && MapRules.ToFilter(type) != MapRules.PinFilter.Players;
        }

        public static string CleanName(string name, int limit)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // Each marker character becomes a space, so the length does not change and the cut
            // below counts the same characters. A limit of zero or less means no cap.
            var s = name.Replace('$', ' ').Replace('<', ' ').Replace('>', ' ');
            if (limit > 0 && s.Length > limit) s = s.Substring(0, limit);
            return s;
        }

        public static Edit Apply(bool editable, string name, int type, int limit, bool checkedPin, long owner, string author)
        {
            var e = new Edit { Checked = checkedPin, Owner = owner, Author = author ?? "" };
            // Passing save as true means only the type list decides here. On refusal, Checked,
            // Owner and Author are still filled, Name stays null and Type stays 0.
            if (!editable || !CanEdit(type, true)) return e;
            e.Ok = true;
            e.Name = CleanName(name, limit);
            e.Type = type;
            return e;
        }

        public static Course Track(Course course, object pin)
        {
            // Tracking the pin that is already tracked turns tracking off. A null pin always
            // clears it.
            course.Destination = pin == null || course.Destination == pin ? null : pin;
            return course;
        }

        public static Course Remember(Course course, Removed removed, float now)
        {
            course.Undo = removed;
            // Example: a removal at now 100 keeps its undo until 108.
            course.UndoUntil = now + UndoSeconds;
            return course;
        }

        public static Course ExpireUndo(Course course, float now, bool mapOpen)
        {
            // Undo lives only while the map is open and before the deadline. Closing the map drops
            // it at once.
            return mapOpen && (course.Undo == null || now < course.UndoUntil) ? course : Take(course);
        }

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

        public static Course Clear(Course course)
        {
            course.Destination = null;
            return Take(course);
        }
    }
}
