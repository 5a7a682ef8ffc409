/*
 * Outcome of a page post: success flag and the service's response body.
 */
namespace OneNoteLibrary
{
    public class ApiBaseResponse
    {
        public bool IsSuccess { get; set; }

        public string Message { get; set; }
    }
}
