// Imports an Evernote export into a OneNote notebook:
// dotnet run --project examples/ImportEnex -- <api url> <access token> <folder> <file.enex> <notebook id> <notebook name> [--tags]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AuthLibrary;
using OneNoteLibrary;
using Processor;

namespace ImportEnex
{
    public static class Program
    {
        /// <summary>
        /// Arguments are positional and not checked, so fewer than six throws
        /// IndexOutOfRangeException. "--tags" is found at any position, because Contains searches
        /// every argument.
        /// </summary>
        public static async Task Main(string[] args)
        {
            string apiUrl = args[0], accessToken = args[1], folder = args[2], enexFileName = args[3];
            string notebookId = args[4], notebookName = args[5];

            // Takes the file name first and the folder second, the reverse of the import calls
            // below.
            var noteCount = await EverNoteReader.GetEnexNoteCountAsync(enexFileName, folder);
            Console.WriteLine($"{noteCount} notes in {enexFileName}");

            var reader = new EverNoteReader();
            // e.PropertyName is ignored, so a change to any property prints the current attempt
            // number.
            reader.PropertyChanged += (sender, e) => Console.WriteLine($"page {reader.PageCreateAttempted} of {noteCount}");
            var authHelper = new AuthHelper(accessToken) {ApiUrl = apiUrl};
            var errors = new List<ErrorInfo>();
            using var cancellationTokenSource = new CancellationTokenSource();
            // The tags variant files each note under the section of its first tag. The plain
            // variant uses notebookName for every note, and ImportTests checks both layouts.
            if (args.Contains("--tags"))
            {
                await reader.ParseEnexFileAndSendNotesViaTags(folder, enexFileName, notebookId, notebookName,
                    authHelper, new ConsoleLog(), errors, cancellationTokenSource);
            }
            else
            {
                await reader.ParseEnexFileAndSendNotes(folder, enexFileName, notebookId, notebookName,
                    authHelper, new ConsoleLog(), errors, cancellationTokenSource);
            }

            // Entries were appended to errors by the import. Title can be empty, because
            // ErrorHelper.AddErrorInfo records entries with no title.
            Console.WriteLine($"{reader.PageCreatesSucceeded} pages created");
            foreach (var error in errors)
            {
                Console.WriteLine($"error {error.ErrorDetails.Code}: notebook {error.NotebookName}, note {error.Title}");
            }
        }
    }
}
