/*
 * One recorded failure: its code, the notebook name it concerns, and the note title, which is
 * empty when no single note applies.
 */
namespace OneNoteLibrary
{
    public class ErrorInfo
    {
        public ErrorInfo(ErrorDetails errorDetails, string notebookName, string title)
        {
            ErrorDetails = errorDetails;
            NotebookName = notebookName;
            Title = title;
        }

        public ErrorDetails ErrorDetails { get; }

        public string NotebookName { get; }

        public string Title { get; }
    }
}
