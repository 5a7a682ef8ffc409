using System;
using System.Collections.Generic;
using System.Text.Json;
using LoggingLibrary;

namespace OneNoteLibrary
{
    public static class ErrorHelper
    {
        public static void AddErrorInfo(int code, List<ErrorInfo> errorList, string notebookName,
            ILogUtilities logger, string message, Exception exception)
        {
            errorList.Add(new ErrorInfo(new ErrorDetails {Code = code}, notebookName, string.Empty));
            logger.LogError(message, exception);
        }

        /// <summary>
        /// serverMessage is the body of the service's refusal, {"error":{"code":"20102","message":"..."}}.
        /// The entry's code is that numeric error code, or 0 where the body holds none.
        /// </summary>
        public static void ProcessServerResponseNotebookBook(string serverMessage, List<ErrorInfo> errorList,
            string notebookName, ILogUtilities logger, string message, string title = "")
        {
            errorList.Add(new ErrorInfo(new ErrorDetails {Code = GetErrorCode(serverMessage)}, notebookName, title));
            logger.LogError(message, null);
        }

        private static int GetErrorCode(string serverMessage)
        {
            try
            {
                using var document = JsonDocument.Parse(serverMessage);
                var code = document.RootElement.GetProperty("error").GetProperty("code").GetString();
                return int.TryParse(code, out var number) ? number : 0;
            }
            catch (Exception)
            {
                // A body that is not in the error shape holds no code.
                return 0;
            }
        }
    }
}
