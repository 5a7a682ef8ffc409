using System;
using System.Threading.Tasks;

namespace LoggingLibrary
{
    /// <summary>
    /// The library's caller hands in the implementation.
    /// </summary>
    public interface ILogUtilities
    {
        Task LogMessageAsync(string notebookName, NotebookStats stats);

        void LogError(string message, Exception exception);
    }
}
