/*
 * Streams an Evernote ENEX export (an en-export root holding note elements) through one
 * forward-only XmlReader and sends each note to OneNote through OneNoteApi.PostModificationPage.
 * The class also keeps a progress counter that raises change notifications, and per-notebook
 * statistics. Each parse method resets the progress state and then calls a convert method once per
 * note. That method loads the current note as an XDocument, parses its resources, and reads one
 * note ahead to compare titles. It stores the read-ahead document in _followingNote, and the next
 * call starts from that document instead of the reader. Failures other than cancellation go into
 * the caller's errorList as codes: 600 for the whole file, 601 for bad note XML and 102 for
 * unsupported content. The static helpers below turn ENML content into HTML by regex replacement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using LoggingLibrary;
using OneNoteLibrary;
using PCLExt.FileStorage;
using UtilitiesLibrary;
using PCLExt.FileStorage.Folders;
using AuthLibrary;
using System.ComponentModel;

namespace Processor
{
    public partial class EverNoteReader : INotifyPropertyChanged
    {
        /// <summary>
        /// Static and assigned in the constructor. It guards only the PageCreateAttempted setter,
        /// while the getter reads the volatile field without locking.
        /// </summary>
        private static object _lock;

        /// <summary>
        /// Volatile because the getter reads it without taking _lock.
        /// </summary>
        private volatile int _pageCreateAttempted;

        // The following note read for the same-title check; the next call handles it.
        private XDocument _followingNote;

        public EverNoteReader()
        {
            _lock = new object();

        }

        public int PageCreateAttempted { get { return _pageCreateAttempted; }
            // Raises PropertyChanged only when the value actually changes, and raises it while
            // still holding _lock, so handlers run inside the lock. Setting 4 twice in a row
            // notifies once.
            set
            {
                lock (_lock) {
                    if (value != _pageCreateAttempted)
                    {
                        _pageCreateAttempted = value;
                        NotifyPropertyChanged("PageCreateAttempted");
                    }
                }
            }
        }

        private void NotifyPropertyChanged(String propertyName)
        {
            // With no subscribers the event is null, so this check avoids a
            // NullReferenceException.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Covered notes minus every errorList entry, refreshed after each note by the parse loops.
        /// </summary>
        public int PageCreatesSucceeded { get; set; }

        private static readonly XmlReaderSettings XmlReaderSettings = new XmlReaderSettings
        {
            IgnoreWhitespace = true,
            IgnoreComments = true,
            CheckCharacters = false,
            IgnoreProcessingInstructions = true,
            MaxCharactersFromEntities = 1000,
            DtdProcessing = DtdProcessing.Ignore
        };

        /// <summary>
        /// Counts note elements directly under en-export without loading their content. Returns 0
        /// when the root is not en-export or the export is empty. Any other failure, such as a
        /// missing file or XML broken midway, is swallowed and the count reached so far is
        /// returned.
        /// </summary>
        public static async Task<int> GetEnexNoteCountAsync(string enexFileName, string path)
        {
            int noteCount = 0;
            try
            {
                var enexFile = await GenericHelper.GetFileAsync(path, enexFileName);
                using (var stream = await enexFile.OpenAsync(PCLExt.FileStorage.FileAccess.Read))
                {
                    using XmlReader reader = XmlReader.Create(stream, XmlReaderSettings);
                    try
                    {
                        // With whitespace ignored, this leaves the reader on the first child of
                        // en-export, which is the first note in a well-formed export.
                        reader.ReadStartElement("en-export");
                    }
                    catch (XmlException)
                    {
                        return 0;
                    }

                    if (reader.Name.Equals("note"))
                    {
                        ++noteCount;
                    }

                    // ReadToNextSibling skips the whole body of the current note, so note content
                    // is never materialised here.
                    while (reader.ReadToNextSibling("note"))
                    {
                        ++noteCount;
                    }
                }
            }
            catch (Exception)
            {

            }
            return noteCount;
        }

        /// <summary>
        /// Tag-routed import. It resets progress and the read-ahead note so that state from a
        /// previous file cannot leak into this one, then converts notes until the reader is no
        /// longer on a note element.
        /// </summary>
        public async Task ParseEnexFileAndSendNotesViaTags(string path, string enexFileName,
            string parentNotebookId, string originalParentNotebookName,
            AuthHelper authHelper, ILogUtilities logger, List<ErrorInfo> errorList, CancellationTokenSource cancellationTokenSource)
        {
            PageCreateAttempted = 0;
            _followingNote = null;
            var nbStats = new NotebookStats();
            try
            {
                var enexFile = await GenericHelper.GetFileAsync(path, enexFileName);
                using (var stream = await enexFile.OpenAsync(PCLExt.FileStorage.FileAccess.Read, cancellationTokenSource.Token))
                {
                    using XmlReader reader = XmlReader.Create(stream, XmlReaderSettings);
                    // Throws XmlException if the root is not en-export. The general catch below
                    // records that as a code 600 entry, and no notes are sent.
                    reader.ReadStartElement("en-export");
                    // Relies on the convert call to advance the reader. The loop ends once that
                    // call's ReadToNextSibling finds no further note and the reader leaves the
                    // note element.
                    while (reader.Name.Equals("note"))
                    {
                        // Shows the 1-based number of the note being tried. Only successes raise
                        // TotalNumberNotesCovered, so after 3 successes and one failure the next
                        // attempt still reports 4.
                        PageCreateAttempted = nbStats.TotalNumberNotesCovered + 1;
                        bool currentSuccess = await ConvertSingleNoteAndSaveToOneNoteViaTags(
                            parentNotebookId, originalParentNotebookName, reader, authHelper,
                            logger, nbStats, errorList, cancellationTokenSource);
                        if (currentSuccess)
                        {
                            nbStats.TotalNumberNotesCovered++;
                        }
                        // This is computed after the current note's success is counted. errorList
                        // is not cleared and also collects code 102 notices, and each entry lowers
                        // the figure: 5 covered with 2 entries gives 3.
                        PageCreatesSucceeded = nbStats.TotalNumberNotesCovered - errorList.Count;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it, instead of being recorded as a
                // code 600 error like other failures.
                throw;
            }
            catch (Exception ex)
            {
                var message = $"Overall exception when processing {enexFileName}";
                // Anything else thrown out of the convert call ends processing of the rest of the
                // file. Notes already sent stay counted in nbStats.
                OneNoteLibrary.ErrorHelper.AddErrorInfo(600, errorList, path, logger, message, ex);
            }

            // Statistics are logged only when a notebook name was supplied and at least one note
            // succeeded. This also runs after a code 600 failure.
            if (!string.IsNullOrEmpty(originalParentNotebookName) && nbStats?.TotalNumberNotesCovered > 0)
            {
                await logger.LogMessageAsync(originalParentNotebookName, nbStats);
            }
        }

        /// <summary>
        /// Same loop as the tag-routed variant, but it passes the original notebook name as the
        /// section name too, and forwards only the token rather than the token source.
        /// </summary>
        public async Task ParseEnexFileAndSendNotes(string path, string enexFileName, string parentNotebookId, string originalParentNotebookName,
            AuthHelper authHelper, ILogUtilities logger,
            List<ErrorInfo> errorList, CancellationTokenSource cancellationTokenSource)
        {
            PageCreateAttempted = 0;
            _followingNote = null;
            var nbStats = new NotebookStats();
            bool currentNoteConvertedSuccessfully = false;
            try
            {
                var enexFile = await GenericHelper.GetFileAsync(path, enexFileName);
                using (var stream = await enexFile.OpenAsync(PCLExt.FileStorage.FileAccess.Read, cancellationTokenSource.Token))
                {
                    using XmlReader reader = XmlReader.Create(stream, XmlReaderSettings);
                    reader.ReadStartElement("en-export");
                    while (reader.Name.Equals("note"))
                    {
                        PageCreateAttempted = nbStats.TotalNumberNotesCovered + 1;
                        currentNoteConvertedSuccessfully = await ConvertSingleNoteAndSaveToOneNote(
                            parentNotebookId, originalParentNotebookName, originalParentNotebookName, reader, authHelper,
                            logger, nbStats, errorList, cancellationTokenSource.Token);
                        if (currentNoteConvertedSuccessfully)
                        {
                            nbStats.TotalNumberNotesCovered++;
                        }
                        // Can drop below zero: 0 notes covered with one 601 entry in errorList
                        // gives -1.
                        PageCreatesSucceeded = nbStats.TotalNumberNotesCovered - errorList.Count;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var message = $"Overall exception when processing {enexFileName}";
                OneNoteLibrary.ErrorHelper.AddErrorInfo(600, errorList, path, logger, message, ex);
            }

            if (!string.IsNullOrEmpty(originalParentNotebookName) && nbStats?.TotalNumberNotesCovered > 0)
            {
                await logger.LogMessageAsync(originalParentNotebookName, nbStats);
            }
        }

        /// <summary>
        /// Posts the current note to the notebook named by GetNotebookNameFromTags, with an empty
        /// section name. A following note with the same title is posted under the original notebook
        /// name into the Evernote Notebook Dupes section. Returns false when the note cannot be
        /// parsed or either post fails.
        /// </summary>
        private async Task<bool> ConvertSingleNoteAndSaveToOneNoteViaTags(string parentNotebookId,
            string originalParentNotebookName, XmlReader reader, AuthHelper authHelper,
            ILogUtilities logger, NotebookStats nbStats, List<ErrorInfo> errorList, CancellationTokenSource cancellationTokenSource)
        {
            bool success = true;
            XDocument doc;
            XElement xEle;
            try
            {
                // A document stored by the previous call's read-ahead is used first, because the
                // reader has already moved past that note. Otherwise the note under the reader is
                // loaded whole.
                doc = _followingNote ?? XDocument.Load(reader.ReadSubtree());
                // Cleared at once so a stored document is reused at most once, even if this call
                // later fails.
                _followingNote = null;
                xEle = doc.Descendants("note").FirstOrDefault();
            }
            catch (XmlException ex)
            {
                OneNoteLibrary.ErrorHelper.AddErrorInfo(601, errorList, originalParentNotebookName, logger, "XML Exception", ex);
                // Moves to the next note so the caller's loop can continue past the broken one.
                reader.ReadToNextSibling("note");
                return false;
            }

            if (xEle == null)
            {
                // A loaded subtree without a note element is skipped without adding an error
                // entry.
                return false;
            }

            //set up resources
            IDictionary<string, EnResource> resourceDict = ParseResources(xEle, errorList, originalParentNotebookName, string.Empty);

            //read the note title
            var title = xEle.Descendants("title").FirstOrDefault()?.Value;

            // Reads one note ahead to compare titles. When no sibling note exists, only the
            // current note is posted.
            if (reader.ReadToNextSibling("note"))
            {
                XmlReader subtreeReader = reader.ReadSubtree();
                XDocument subDoc;
                try
                {
                    subDoc = XDocument.Load(subtreeReader);
                    // Stored before any post, so the next call converts this note from the
                    // document rather than the reader.
                    _followingNote = subDoc;
                }
                catch (XmlException ex)
                {
                    OneNoteLibrary.ErrorHelper.AddErrorInfo(601, errorList, originalParentNotebookName, logger, "XML Exception", ex);
                    reader.ReadToNextSibling("note");
                    // A broken following note ends this call before the current note is posted.
                    // The reader is moved on to the note after it.
                    return false;
                }

                XElement xEle2 = subDoc.Descendants("note").FirstOrDefault();
                if(xEle2 != null)
                { 
                    string title2 = xEle2.Descendants("title").FirstOrDefault()?.Value;
                    // Ordinal string equality: titles differing only in case count as different,
                    // while two notes without a title element (both null) count as the same.
                    if(title2 == title)
                    {
                        var parentSectionName = "Evernote Notebook Dupes";
                        // The following note is sent with the resource dictionary built from the
                        // current note, not from its own resources.
                        ApiBaseResponse apiBaseResponse2 = await OneNoteApi.PostModificationPage(originalParentNotebookName,
                            xEle2, title2, nbStats, resourceDict, errorList,
                            authHelper, parentNotebookId, parentSectionName, cancellationTokenSource.Token);


                        if (!apiBaseResponse2.IsSuccess)
                        {
                            success = false;
                            OneNoteLibrary.ErrorHelper.ProcessServerResponseNotebookBook(apiBaseResponse2.Message, errorList,
                                originalParentNotebookName, logger,
                                "Exception Happened During 2nd BuildOnml(). " + apiBaseResponse2.Message, title2);
                        }
                    }
                }
            }

            string notebookNameUse = GetNotebookNameFromTags(xEle, originalParentNotebookName);
            ApiBaseResponse apiBaseResponse = await OneNoteApi.PostModificationPage(notebookNameUse,
                xEle, title, nbStats, resourceDict, errorList,
                authHelper, parentNotebookId, string.Empty, cancellationTokenSource.Token);
            if (!apiBaseResponse.IsSuccess)
            {
                success = false;
                // The two posts can fail independently. Each failure adds its own entry, and
                // either one makes the method return false.
                OneNoteLibrary.ErrorHelper.ProcessServerResponseNotebookBook(apiBaseResponse.Message, errorList,
                    originalParentNotebookName, logger, "Exception Happened During 2nd BuildOnml(). " + apiBaseResponse.Message, title);
            }

            return success;
        }

        /// <summary>
        /// Same flow as the tag variant, except that the following note is routed by its own tags
        /// and both posts use the caller's section name.
        /// </summary>
        private async Task<bool> ConvertSingleNoteAndSaveToOneNote(string parentNotebookId,
            string originalParentNotebookName, string parentSectionName, XmlReader reader, AuthHelper authHelper,  
            ILogUtilities logger, NotebookStats nbStats, List<ErrorInfo> errorList, CancellationToken cancellationToken)
        {
            bool success = true;
            XDocument doc;
            XElement xEle;
            try
            {
                doc = _followingNote ?? XDocument.Load(reader.ReadSubtree());
                _followingNote = null;
                xEle = doc.Descendants("note").FirstOrDefault();
            }
            catch (XmlException ex)
            {
                // Parse errors here are recorded against parentSectionName, while the
                // server-response entries below use originalParentNotebookName.
                OneNoteLibrary.ErrorHelper.AddErrorInfo(601, errorList, parentSectionName, logger, "XML Exception", ex);
                reader.ReadToNextSibling("note");
                return false;
            }

            if (xEle == null)
            {
                return false;
            }

            //set up resources
            IDictionary<string, EnResource> resourceDict = ParseResources(xEle, errorList, originalParentNotebookName, string.Empty);

            //read the note title
            var title = xEle.Descendants("title").FirstOrDefault()?.Value;

            if (reader.ReadToNextSibling("note"))
            {
                XmlReader subtreeReader = reader.ReadSubtree();
                XDocument subDoc;
                try
                {
                    subDoc = XDocument.Load(subtreeReader);
                    _followingNote = subDoc;
                }
                catch (XmlException ex)
                {
                    OneNoteLibrary.ErrorHelper.AddErrorInfo(601, errorList, parentSectionName, logger, "XML Exception", ex);
                    reader.ReadToNextSibling("note");
                    return false;
                }

                XElement xEle2 = subDoc.Descendants("note").FirstOrDefault();
                if (xEle2 != null)
                {
                    string title2 = xEle2.Descendants("title").FirstOrDefault()?.Value;
                    if (title2 == title)
                    {
                        // Routed by the following note's own tags, unlike the tag variant, which
                        // sends it to a fixed dupes section.
                        string notebookNameUse2 = GetNotebookNameFromTags(xEle2, originalParentNotebookName);
                        ApiBaseResponse apiBaseResponse2 = await OneNoteApi.PostModificationPage(notebookNameUse2,
                            xEle2, title2, nbStats, resourceDict, errorList,
                            authHelper, parentNotebookId, parentSectionName, cancellationToken);


                        if (!apiBaseResponse2.IsSuccess)
                        {
                            success = false;
                            OneNoteLibrary.ErrorHelper.ProcessServerResponseNotebookBook(apiBaseResponse2.Message, errorList,
                                originalParentNotebookName, logger,
                                "Exception Happened During 2nd BuildOnml(). " + apiBaseResponse2.Message, title2);
                        }
                    }
                }
            }

            var notebookNameUse = GetNotebookNameFromTags(xEle, originalParentNotebookName);
            ApiBaseResponse apiBaseResponse = await OneNoteApi.PostModificationPage(notebookNameUse,
                xEle, title, nbStats, resourceDict, errorList,
                authHelper, parentNotebookId, parentSectionName, cancellationToken);
            if (!apiBaseResponse.IsSuccess)
            {
                success = false;
                OneNoteLibrary.ErrorHelper.ProcessServerResponseNotebookBook(apiBaseResponse.Message, errorList, 
                    originalParentNotebookName, logger, "Exception Happened During 2nd BuildOnml(). " + apiBaseResponse.Message, title);
            }

            return success;
        }

        /// <summary>
        /// Builds the HTML body for one note and records statistics as side effects. Each call adds
        /// one NoteStats to nbStats, and adds a code 102 entry to errorList when the note has a
        /// reminder or encrypted text.
        /// </summary>
        private static string BuildOnml(XElement xElement, string title,
            NotebookStats nbStats, IDictionary<string, EnResource> resourceDictionary, List<ErrorInfo> errorList, string originalNotebookName)
        {
            var content = xElement.Descendants("content").FirstOrDefault().Value;
            var createdString = xElement.Descendants("created").FirstOrDefault()?.Value;
            DateTime created;
            // Expects the yyyyMMddTHHmmssK layout ending in an offset or Z. When the value is
            // missing or differs, TryParseExact fails and created stays default(DateTime).
            DateTime.TryParseExact(createdString, "yyyyMMddTHHmmssK", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out created);

            //check for various details that currently aren't supported
            var noteStats = new NoteStats();
            var tags = new List<string>();
            // Collects every tag element under the note in document order, duplicates included, so
            // TagCount equals the list length.
            var tagElements = xElement.Descendants("tag").ToList();
            foreach (var tagElement in tagElements)
            {
                tags.Add(tagElement.Value);
                noteStats.TagCount++;
            }

            //check note attributes
            var noteAttributeElement = xElement.Descendants("note-attributes").FirstOrDefault();
            if (noteAttributeElement != null)
            {
                var reminderOrderElement = noteAttributeElement.Descendants("reminder-order").FirstOrDefault();
                // An absent element or the exact text 0 means no reminder; any other text sets
                // HasReminder.
                noteStats.HasReminder = reminderOrderElement != null && !reminderOrderElement.Value.Equals("0");

                var sourceApplicationElement = noteAttributeElement.Descendants("source-application").FirstOrDefault();
                if (sourceApplicationElement != null)
                {
                    // Case-insensitive match on businesscard.
                    noteStats.HasBizCard = !string.IsNullOrEmpty(sourceApplicationElement.Value) && sourceApplicationElement.Value.Equals("businesscard", StringComparison.OrdinalIgnoreCase);
                }

                var sourceElement = noteAttributeElement.Descendants("source").FirstOrDefault();
                if (sourceElement != null)
                {
                    // A source of mail.smtp, in any case, marks the note as coming from email.
                    noteStats.NoteFromEmail = !string.IsNullOrEmpty(sourceElement.Value) && sourceElement.Value.Equals("mail.smtp", StringComparison.OrdinalIgnoreCase);
                }
            }

            
            //transform body
            var bodyString = ConvertEnmltoHtml(content, title, created, tags, resourceDictionary, out bool hasEncryptedData);

            //if there are unsupported features, record an error for the note
            if (noteStats.HasReminder || hasEncryptedData)
            {
                // Code 102 flags a reminder or encrypted text that is not reproduced in the HTML.
                // The note itself is still converted and returned.
                var errorDetails = new ErrorDetails {Code = 102};
                errorList.Add(new ErrorInfo(errorDetails, originalNotebookName, title));
            }

            nbStats.NoteStats.Add(noteStats);

            return bodyString;
        }

        /// <summary>
        /// Maps the lowercase MD5 hex digest of each resource's decoded bytes to an EnResource.
        /// ReplaceEnMediaTags looks up en-media hash attributes in this dictionary, so the keys
        /// must keep that form. Resources without a data element are skipped. A later resource with
        /// identical bytes is dropped, so the first one's mime type and file name win.
        /// </summary>
        private static IDictionary<string, EnResource> ParseResources(XElement xElement, 
            List<ErrorInfo> errorList, string originalNotebookName, string title)
        {
            var resourceElements = xElement.Descendants("resource");
            IDictionary<string, EnResource> results = new Dictionary<string, EnResource>();
            foreach (var element in resourceElements)
            {
                var dataElement = element.Descendants("data").FirstOrDefault();
                if (dataElement == null)
                {
                    continue;
                }
                // Malformed base64 throws FormatException, which is not caught here and propagates
                // to the caller.
                var data = Convert.FromBase64String(dataElement.Value);
                var hash = GetMd5Hash(data);

                if (results.ContainsKey(hash))
                {
                    continue;
                }

                // Used when the resource has no mime element.
                var mime = "application/octet-stream"; //set this to binary as default

                var fileName = string.Empty;

                var mimeElement = element.Descendants("mime").FirstOrDefault();
                if (mimeElement != null)
                {
                    mime = mimeElement.Value;
                }

                // Ink resources are sent as plain binary under a fixed file name and flagged with
                // code 102. A file-name attribute read below still replaces that name. The entry
                // carries the title parameter, which both convert methods pass as empty.
                if (mime.Equals("application/vnd.evernote.ink"))
                {
                    mime = "application/octet-stream";
                    fileName = "EvernoteInk.vnd.evernote.ink";
                    var errorDetails = new ErrorDetails {Code = 102};
                    errorList.Add(new ErrorInfo(errorDetails, originalNotebookName, title));
                }

                var resourceAttributes = element.Descendants("resource-attributes").FirstOrDefault();
                var fileNameElement = resourceAttributes?.Descendants("file-name").FirstOrDefault();
                if (fileNameElement != null)
                {
                    fileName = fileNameElement.Value;
                }

                var enResource = new EnResource(mime, data, hash) { FileName = fileName };
                results.Add(hash, enResource);
            }

            return results;
        }

        /// <summary>
        /// Rewrites ENML into an HTML page through a fixed series of regex replacements on the raw
        /// string. Order matters: the checkbox pattern, for example, stops at a &lt;/div&gt;, and
        /// the header opens the div that ends the body. Title and tag text are concatenated into
        /// the markup as they are.
        /// </summary>
        private static string ConvertEnmltoHtml(string enContent, string title, DateTime created, List<string> tags, 
            IDictionary<string, EnResource> resources, out bool hasEncryptedData)
        {
            hasEncryptedData = false;
            // created goes into a meta element in the round-trip o format.
            var head = "<html><head><title>" + title +
                       "</title><basefont face=\"Tahoma\" size=\"2\" /><meta http-equiv=\"Content-Type\" content=\"text/html;charset=utf-8\" /><meta name=\"created\" content=\"" + created.ToString("o") + "\" /><style>body, td {font-family: Tahoma;font-size: 10pt;}</style></head><body data-absolute-enabled=\"true\"><div>";
            
            // Each tag becomes #name followed by a space in one table cell, so tags a and b give
            // #a #b.
            if (tags.Count > 0)
            {
                var tagSection = "<table style=\"border:1px solid;border-collapse:collapse\"><tr><td style=\"background-color:#d0cece;border:1px solid\"><span style=\"font-weight:bold\">Tags: </span>";

                foreach (var tag in tags)
                {
                    tagSection += "#" + tag + " ";
                }

                tagSection += "</td></tr></table>";
                head += tagSection;
            }
            // Matches from a leading XML declaration through the en-note start tag, including
            // anything between such as a DOCTYPE, and the whole span is replaced by the head.
            // Content that does not start with <?xml version gets no head and no tag table.
            var regexTag =
                "^<" + Regex.Escape("?") + "xml version.*" + Regex.Escape("?") +
                @">.*<en-note((?!>).)*>";
            // Null or empty content is returned as it is, without head or tags.
            if (!string.IsNullOrEmpty(enContent))
            {
                var matchTag = new Regex(regexTag, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                enContent = matchTag.Replace(enContent, head).Trim();

                // Singleline lets this run from the first </en-note to the final >, so anything
                // after the closing tag is absorbed into the replacement.
                var regexEndTag = "</en-note.*>$";
                if (Regex.IsMatch(enContent, regexEndTag))
                {
                    enContent = new Regex(regexEndTag, RegexOptions.IgnoreCase | RegexOptions.Singleline).Replace(enContent,
                        "</div></body></html>");
                }

                // Self-closing and paired en-media forms need separate patterns. ((?!>).)* keeps
                // each match inside a single tag so it cannot run into the next element.
                var enMediaOneLineRegex = "<en-media((?!>).)*/>";
                var enMediaTwoLinesRegex = "<en-media((?!>).)*></en-media>";
                if (Regex.IsMatch(enContent, enMediaOneLineRegex, RegexOptions.IgnoreCase))
                {
                    enContent = ReplaceEnMediaTags(enMediaOneLineRegex, enContent, resources);
                }

                if (Regex.IsMatch(enContent, enMediaTwoLinesRegex, RegexOptions.IgnoreCase))
                {
                    enContent = ReplaceEnMediaTags(enMediaTwoLinesRegex, enContent, resources);
                }

                var regexCheckboxLine = "(<en-todo checked=((?!>).)*/>)(((?!</div>).)*)";
                if (Regex.IsMatch(enContent, regexCheckboxLine, RegexOptions.IgnoreCase))
                {
                    enContent = ReplaceEnTodoTags(regexCheckboxLine, enContent);
                }

                //replace encrypted portions
                var regexEncryptedTag = "<en-crypt((?!en-crypt).)*</en-crypt>";
                // The tempered pattern stops at the first closing tag, so two encrypted blocks
                // become two notices rather than one span.
                if (Regex.IsMatch(enContent, regexEncryptedTag, RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    enContent = ReplaceEncryptedData(regexEncryptedTag, enContent);
                    // Reported back so BuildOnml adds a code 102 entry.
                    hasEncryptedData = true;
                }

                //replace empty divs that break Onenote
                var regexEmptyDivs = @"<div><br/></div><div>";
                // Example: <div><br/></div><div>Text becomes <div><br />Text, merging the empty
                // line into the following div.
                if (Regex.IsMatch(enContent, regexEmptyDivs, RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    enContent = ReplaceEmptyBrTagData(regexEmptyDivs, enContent);
                }
            }
            return enContent;
        }

        /// <summary>
        /// Parses each matched en-media tag as XML and swaps it for an img (image types) or an
        /// object (everything else) whose src or data is name: plus the hash, copying the remaining
        /// attributes. Non-image objects also get data-attachment when the hash is in the
        /// dictionary with a non-empty file name. PDFs get an extra img with data-render-src after
        /// the object. A match that fails to parse or lacks hash or type stays in the text
        /// unchanged, because the catch swallows the error.
        /// </summary>
        private static string ReplaceEnMediaTags(string regexTag, string noteBody, IDictionary<string, EnResource> resourceDict)
        {
            var matchEnMedia = new Regex(regexTag, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var matchResultsList = matchEnMedia.Matches(noteBody);
            foreach (Match m in matchResultsList)
            {
                var groupsEnMediaXml = m.Groups;
                var enMediaXml = groupsEnMediaXml[0].Value;
                try
                {
                    using (StringReader reader = new StringReader(enMediaXml))
                    {
                        XElement enMediaEle = XElement.Load(reader);
                        if (enMediaEle != null)
                        {
                            var hash = enMediaEle.Attribute("hash").Value;
                            var type = enMediaEle.Attribute("type").Value;
                            // Removed before the attributes are copied, so hash and type are not
                            // repeated on the new element.
                            enMediaEle.Attribute("hash").Remove();
                            enMediaEle.Attribute("type").Remove();
                            var attributes = enMediaEle.Attributes();
                            var objectHtmlTag = "object";
                            var dataTag = "data";
                            var dataAttachmentTag = "data-attachment";
                            var fileName = string.Empty;
                            if (type.StartsWith("image", StringComparison.OrdinalIgnoreCase)) //IMAGE CASE
                            {
                                objectHtmlTag = "img";
                                dataTag = "src";
                            }
                            else //NON-IMAGE CASE
                            {
                                if (resourceDict.ContainsKey(hash))
                                {
                                    fileName = resourceDict[hash].FileName;
                                }
                            }

                            var objHtml = new XElement(objectHtmlTag);
                            objHtml.Add(new XAttribute(dataTag, "name:" + hash));
                            foreach (var attrib in attributes)
                            {
                                objHtml.Add(new XAttribute(attrib.Name, attrib.Value));
                            }
                            if (objectHtmlTag.Equals("object") && !string.IsNullOrEmpty(fileName))
                            {
                                objHtml.Add(new XAttribute(dataAttachmentTag, fileName));
                            }

                            enMediaEle.Add(objHtml);

                            if (type.Equals("application/pdf", StringComparison.OrdinalIgnoreCase)) //PDF RENDER CASE
                            {
                                var imgEle = new XElement("img");
                                enMediaEle.Add(imgEle);
                                imgEle.Add(new XAttribute("data-render-src", "name:" + hash));
                                // string.Replace swaps every identical occurrence at once, so
                                // repeated identical tags are all converted by the first match.
                                noteBody = noteBody.Replace(enMediaXml, objHtml + imgEle.ToString());
                            }
                            else
                            {
                                noteBody = noteBody.Replace(enMediaXml, objHtml.ToString());
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }

            }
            return noteBody;
        }

        private static string ReplaceEnTodoTags(string regexTag, string noteBody)
        {
            var matchEnTodo = new Regex(regexTag, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var matchResultsList = matchEnTodo.Matches(noteBody);
            foreach (Match m in matchResultsList)
            {
                var groups = m.Groups;
                if (groups.Count >= 4)
                {
                    var enTodoWholeLine = groups[0].Value;
                    var enTodoXml = groups[1].Value;
                    var enTodoRestOfLine = groups[3].Value;
                    try
                    {
                        using (TextReader reader = new StringReader(enTodoXml))
                        {
                            var innerReader = XmlReader.Create(reader, XmlReaderSettings);
                            XDocument doc = XDocument.Load(innerReader);
                            var ele = doc.Element("en-todo");
                            if (ele != null)
                            {
                                var donetodo = ele.Attribute("checked").Value;
                                // bool.TryParse accepts true or false in any case. Any other text
                                // leaves done false, which gives an unchecked to-do.
                                bool.TryParse(donetodo, out var done);
                                var tagType = "<p data-tag=\"to-do";
                                if (done)
                                {
                                    tagType += ":completed";
                                }

                                tagType = tagType + "\">" + enTodoRestOfLine + "</p>";
                                noteBody = noteBody.Replace(enTodoWholeLine, tagType);
                            }

                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            return noteBody;
        }

        /// <summary>
        /// Each en-crypt block, including its ciphertext, is replaced by a fixed notice paragraph.
        /// </summary>
        private static string ReplaceEncryptedData(string regexTag, string enContent)
        {
            var matchEnEncrypted = new Regex(regexTag, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var matchResultsList = matchEnEncrypted.Matches(enContent);
            foreach (Match m in matchResultsList)
            {
                var groups = m.Groups;
                var encryptedXml = groups[0].Value;
                enContent = enContent.Replace(encryptedXml, "<p><b>This portion contained encrypted text that we could not import from Evernote. Try copy and pasting the content manually.</b></p>");
            }
            return enContent;
        }

        //removes errant <div><br/></div> after a <div>
        private static string ReplaceEmptyBrTagData(string regexTag, string enContent)
        {
            var matchBrTag = new Regex(regexTag, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var matchResultsList = matchBrTag.Matches(enContent);
            foreach (Match m in matchResultsList)
            {
                var groups = m.Groups;
                var brTagData = groups[0].Value;
                enContent = enContent.Replace(brTagData, "<div><br />");
            }
            return enContent;
        }

        /// <summary>
        /// Lowercase hex digest with no separators: BitConverter yields pairs such as AB-CD, which
        /// become abcd, giving 32 characters for the 16-byte MD5 result.
        /// </summary>
        private static string GetMd5Hash(byte[] data)
        {
            using var md5 = new MD5CryptoServiceProvider();

            return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", string.Empty).ToLower();
        }

    }
}
