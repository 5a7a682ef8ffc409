/*
 * Notebook totals: covered-note count and a per-note stats list, never null.
 */
using System.Collections.Generic;

namespace LoggingLibrary
{
    public class NotebookStats
    {
        public int TotalNumberNotesCovered { get; set; }

        public List<NoteStats> NoteStats { get; } = new List<NoteStats>();
    }
}
