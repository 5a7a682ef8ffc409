/*
 * Numeric code of a recorded error, or 0 when a refusal body held none.
 */
namespace OneNoteLibrary
{
    public class ErrorDetails
    {
        public int Code { get; set; }
    }
}
