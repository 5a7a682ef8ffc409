/*
 * Writes the importer's progress and errors to the console. Each notebook summary line totals tag
 * counts and counts reminders, business cards and email notes over the stats' per-note entries.
 * Each error line adds the exception's message when one is given.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LoggingLibrary;

namespace ImportEnex
{
    public class ConsoleLog : ILogUtilities
    {
        public Task LogMessageAsync(string notebookName, NotebookStats stats)
        {
            Console.WriteLine($"notebook {notebookName}: {stats.TotalNumberNotesCovered} notes, " +
                $"{stats.NoteStats.Sum(note => note.TagCount)} tags, {stats.NoteStats.Count(note => note.HasReminder)} reminders, " +
                $"{stats.NoteStats.Count(note => note.HasBizCard)} business cards, {stats.NoteStats.Count(note => note.NoteFromEmail)} from email");
            return Task.CompletedTask;
        }

        public void LogError(string message, Exception exception)
        {
            Console.WriteLine(exception == null ? message : $"{message}: {exception.Message}");
        }
    }
}
