using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AuthLibrary;
using LoggingLibrary;
using OneNoteLibrary;
using Xunit;

namespace Processor.Tests
{
    public class ImportTests : IClassFixture<OneNoteServiceFixture>
    {
        private const string ImageHash = "f829b914fc47cfc9c0747c119c27cf1b";
        private const string PdfHash = "1bbc324fd49ac1b6e692f4520dcc42d7";

        private readonly OneNoteServiceFixture _service;
        private readonly EverNoteReader _reader = new EverNoteReader();
        private readonly List<ErrorInfo> _errors = new List<ErrorInfo>();
        private readonly RecordingLog _log = new RecordingLog();

        public ImportTests(OneNoteServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task PlainImportPutsEveryNoteIntoTheNotebooksSection()
        {
            var attempts = new List<int>();
            // Records the attempt counter at each change event. The expected 1..5 means five
            // attempts, matching the five notes the stats report.
            _reader.PropertyChanged += (sender, e) => attempts.Add(_reader.PageCreateAttempted);

            await ImportSampleAsync("plain", "token", false);

            Assert.Equal(new[] {1, 2, 3, 4, 5}, attempts);
            // The second "Beach photo" is posted once after the first, as its same-title follower,
            // and once as itself.
            Assert.Equal(new[] {"Packing list", "Beach photo", "Beach photo", "Beach photo", "Itinerary", "Secrets"},
                Titles("plain", "Travel"));
            Assert.True(File.Exists(Path.Combine(_service.Folder, "plain", "Travel", ImageHash)));
            Assert.True(File.Exists(Path.Combine(_service.Folder, "plain", "Travel", PdfHash)));
            // The only error is code 102 for "Secrets", yet that title is still among the written
            // pages, so the error did not stop its post.
            var error = Assert.Single(_errors);
            Assert.Equal((102, "Secrets"), (error.ErrorDetails.Code, error.Title));
            Assert.Equal(5, Assert.Single(_log.Stats, stats => stats.Key == "Travel").Value.TotalNumberNotesCovered);
            // Six pages were written but four successes are counted, so PageCreatesSucceeded does
            // not equal the number of pages posted.
            Assert.Equal(4, _reader.PageCreatesSucceeded);
        }

        [Fact]
        public async Task TagsImportPutsEachNoteIntoTheSectionOfItsFirstTag()
        {
            await ImportSampleAsync("tags", "token", true);

            // Section names come from each note's first tag. Itinerary lands in Travel, the
            // notebookName, which is also GetNotebookNameFromTags' fallback.
            Assert.Equal(new[] {"Packing list", "Secrets"}, Titles("tags", "trips"));
            Assert.Equal(new[] {"Beach photo", "Beach photo"}, Titles("tags", "photos"));
            Assert.Equal(new[] {"Beach photo"}, Titles("tags", "Evernote Notebook Dupes"));
            Assert.Equal(new[] {"Itinerary"}, Titles("tags", "Travel"));
            Assert.Equal(4, _reader.PageCreatesSucceeded);
        }

        [Fact]
        public async Task PageHtmlFollowsTheEnmlRules()
        {
            await ImportSampleAsync("enml", "token", false);

            // Every page is concatenated so the checks don't depend on which page holds each
            // fragment.
            var html = string.Concat(Directory.GetFiles(Path.Combine(_service.Folder, "enml", "Travel"), "*.html")
                .Select(File.ReadAllText));
            // The exact strings pin attribute order and self-closing tags, so any change in page
            // serialization breaks these checks.
            Assert.Contains("<div><p data-tag=\"to-do:completed\">Passport</p></div><div><p data-tag=\"to-do\">Sunscreen</p></div>" +
                "<div><br />Pack light.</div>", html);
            Assert.Contains($"<img src=\"name:{ImageHash}\" />", html);
            // An attachment becomes an object naming its file, followed by an img rendering the
            // same part.
            Assert.Contains($"<object data=\"name:{PdfHash}\" data-attachment=\"itinerary.pdf\" />" +
                $"<img data-render-src=\"name:{PdfHash}\" />", html);
            Assert.Contains("<p><b>This portion contained encrypted text", html);
            Assert.DoesNotContain("en-crypt", html);
        }

        [Fact]
        public async Task RefusedPostsAreRecordedWithTheirTitles()
        {
            await ImportSampleAsync("refused", string.Empty, false);

            Assert.False(Directory.Exists(Path.Combine(_service.Folder, "refused")));
            // Code 102 entries are set aside. Every other entry must be a 401 for notebook Travel,
            // one for each title the plain import posts.
            var refusals = _errors.Where(error => error.ErrorDetails.Code != 102).ToList();
            Assert.All(refusals, error => Assert.Equal((401, "Travel"), (error.ErrorDetails.Code, error.NotebookName)));
            Assert.Equal(new[] {"Packing list", "Beach photo", "Beach photo", "Beach photo", "Itinerary", "Secrets"},
                refusals.Select(error => error.Title));
            Assert.Empty(_log.Stats);
        }

        [Fact]
        public async Task AFileThatIsNotAnExportIsOneCode600Entry()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // Same text for which NoteCountTests expects zero notes. The expected entry has code
            // 600 and holds the folder path, not "Travel", as NotebookName.
            File.WriteAllText(Path.Combine(folder, "notes.enex"), "<notes><note/></notes>");

            await _reader.ParseEnexFileAndSendNotesViaTags(folder, "notes.enex", "bad", "Travel",
                new AuthHelper("token") {ApiUrl = _service.ApiUrl}, _log, _errors, new CancellationTokenSource());

            var error = Assert.Single(_errors);
            Assert.Equal((600, folder), (error.ErrorDetails.Code, error.NotebookName));
        }

        [Fact]
        public async Task CancellationReachesTheCaller()
        {
            var cancellationTokenSource = new CancellationTokenSource();
            // The token is cancelled before the call, so the import must throw and record nothing
            // in errors.
            cancellationTokenSource.Cancel();

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _reader.ParseEnexFileAndSendNotes(
                AppContext.BaseDirectory, "sample.enex", "cancelled", "Travel",
                new AuthHelper("token") {ApiUrl = _service.ApiUrl}, _log, _errors, cancellationTokenSource));
            Assert.Empty(_errors);
        }

        private Task ImportSampleAsync(string notebookId, string accessToken, bool viaTags)
        {
            var authHelper = new AuthHelper(accessToken) {ApiUrl = _service.ApiUrl};
            return viaTags
                ? _reader.ParseEnexFileAndSendNotesViaTags(AppContext.BaseDirectory, "sample.enex", notebookId, "Travel",
                    authHelper, _log, _errors, new CancellationTokenSource())
                : _reader.ParseEnexFileAndSendNotes(AppContext.BaseDirectory, "sample.enex", notebookId, "Travel",
                    authHelper, _log, _errors, new CancellationTokenSource());
        }

        /// <summary>
        /// The titles of a section's pages, in the order they were posted.
        /// </summary>
        private IEnumerable<string> Titles(string notebookId, string sectionName)
        {
            var folder = Path.Combine(_service.Folder, notebookId, sectionName);
            return Enumerable.Range(1, Directory.GetFiles(folder, "*.html").Length)
                .Select(n => Regex.Match(File.ReadAllText(Path.Combine(folder, $"{n}.html")), "<title>(.*?)</title>").Groups[1].Value);
        }

        private sealed class RecordingLog : ILogUtilities
        {
            /// <summary>
            /// Keyed by notebook name, so Add throws if a name is logged twice, which would fail
            /// the test.
            /// </summary>
            public Dictionary<string, NotebookStats> Stats { get; } = new Dictionary<string, NotebookStats>();

            public Task LogMessageAsync(string notebookName, NotebookStats stats)
            {
                Stats.Add(notebookName, stats);
                return Task.CompletedTask;
            }

            /// <summary>
            /// Errors are checked through the errors list, so the messages are discarded.
            /// </summary>
            public void LogError(string message, Exception exception)
            {
            }
        }
    }
}
