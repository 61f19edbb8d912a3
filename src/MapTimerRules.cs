/*
 * SharedEntrance gathers notes from several sources and keeps the first note only while all of
 * them agree on destination and session. Fits first checks that the timer lies inside the
 * viewport, then checks it against the name, chrome and label lists. Hidden rectangles in those
 * lists never block it.
 */
using System.Collections.Generic;

namespace CyriBex.Travel
{
    // A proposed timer rectangle fits when it stays inside the viewport and
    // does not intersect any visible name, chrome or label rectangle.
    public static class MapTimerRules
    {
        public struct SharedEntrance
        {
            (long destination, uint session, string note) _note;
            bool _mixed;
            // A mixed entrance does not present one destination's note.
            public (long destination, uint session, string note) Note => _mixed ? default : _note;
            // The first note is kept; a note for another destination or session
            // makes the entrance mixed.
            public void Add((long destination, uint session, string note) note)
            {
                // A note is ignored when both destination and session are 0 or when its text is
                // null.
                if ((note.destination == 0 && note.session == 0) || note.note == null) return;
                if (_note.note == null) { _note = note; return; }
                // Once mixed, the entrance stays mixed, and Note returns the default tuple from
                // then on.
                if (_note.destination != note.destination || _note.session != note.session) _mixed = true;
            }
        }
        public static bool Fits(MapRules.PinName timer, MapRules.PinName viewport,
            List<MapRules.PinName> names, List<MapRules.PinName> chrome, List<MapRules.PinName> labels)
        {
            // The checks use non-strict comparisons, so a timer that touches a viewport edge still
            // fits.
            if (timer.Left < viewport.Left || timer.Right > viewport.Right
                || timer.Bottom < viewport.Bottom || timer.Top > viewport.Top) return false;
            return Clear(timer, names) && Clear(timer, chrome) && Clear(timer, labels);
        }
        static bool Clear(MapRules.PinName timer, List<MapRules.PinName> labels)
        {
            foreach (var label in labels)
                if (!label.Hidden && timer.Overlaps(label)) return false;
            return true;
        }
    }
}
