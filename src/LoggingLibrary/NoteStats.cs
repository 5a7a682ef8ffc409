/*
 * Per-note counters that ConsoleLog totals into a notebook summary line.
 */
namespace LoggingLibrary
{
    public class NoteStats
    {
        public int TagCount { get; set; }

        public bool HasReminder { get; set; }

        public bool HasBizCard { get; set; }

        public bool NoteFromEmail { get; set; }
    }
}
