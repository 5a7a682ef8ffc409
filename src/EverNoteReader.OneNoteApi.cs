/*
 * Sends notes to the OneNote REST API one page at a time. GetNotebookNameFromTags picks a note's
 * target name from its tags. The nested OneNoteApi finds a section by display name, creates it if
 * absent, then posts the page as multipart form data with each resource as an extra part. Every
 * request goes through SendAsync, which sets the bearer token and returns the success flag and
 * body without throwing on an error status. Refusals surface as an ApiBaseResponse whose Message
 * is the service's body.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using AuthLibrary;
using LoggingLibrary;
using OneNoteLibrary;

namespace Processor
{
    public partial class EverNoteReader
    {
        /// <summary>
        /// The text of the note's first tag; a note without one keeps originalParentNotebookName.
        /// </summary>
        private static string GetNotebookNameFromTags(XElement note, string originalParentNotebookName)
        {
            // Only the first tag element anywhere beneath the note counts, in document order. An
            // empty tag yields "" rather than the fallback, because ?? replaces only null.
            return note.Descendants("tag").FirstOrDefault()?.Value ?? originalParentNotebookName;
        }

        /// <summary>
        /// Posts pages through the OneNote API at authHelper.ApiUrl. Nested so that it can call BuildOnml.
        /// </summary>
        private static class OneNoteApi
        {
            /// <summary>
            /// One client is shared by every call. The token goes on each request rather than on
            /// the client, so calls with different AuthHelpers don't interfere.
            /// </summary>
            private static readonly HttpClient HttpClient = new HttpClient();

            /// <summary>
            /// Builds the note's page and posts it to the section parentSectionName, or notebookName
            /// where that is empty, in the notebook parentNotebookId; the section is made when the
            /// notebook has none of that name. A refusal returns IsSuccess false with the response
            /// body as Message. Exceptions reach the caller.
            /// </summary>
            public static async Task<ApiBaseResponse> PostModificationPage(string notebookName, XElement note,
                string title, NotebookStats nbStats, IDictionary<string, EnResource> resources,
                List<ErrorInfo> errorList, AuthHelper authHelper, string parentNotebookId,
                string parentSectionName, CancellationToken cancellationToken)
            {
                var html = BuildOnml(note, title, nbStats, resources, errorList, notebookName);
                // For example, parentSectionName "" or null with notebookName "Travel" targets the
                // section "Travel".
                var sectionName = string.IsNullOrEmpty(parentSectionName) ? notebookName : parentSectionName;
                var sectionsUrl = $"{authHelper.ApiUrl}notebooks/{parentNotebookId}/sections";

                // Sections are listed again for every page and nothing is cached, so a section
                // created for one note is found by name for the next.
                var (isSuccess, body) = await SendAsync(HttpMethod.Get, sectionsUrl, null, authHelper, cancellationToken);
                if (!isSuccess)
                {
                    return Refusal(body);
                }

                string sectionId;
                using (var sections = JsonDocument.Parse(body))
                {
                    // Expects the shape {"value":[{"id","displayName"}]}. Matching is exact and
                    // case-sensitive, and among duplicate names the first listed wins.
                    sectionId = sections.RootElement.GetProperty("value").EnumerateArray()
                        .Where(section => section.GetProperty("displayName").GetString() == sectionName)
                        .Select(section => section.GetProperty("id").GetString())
                        .FirstOrDefault();
                }

                if (sectionId == null)
                {
                    (isSuccess, body) = await SendAsync(HttpMethod.Post, sectionsUrl,
                        JsonContent.Create(new {displayName = sectionName}), authHelper, cancellationToken);
                    if (!isSuccess)
                    {
                        return Refusal(body);
                    }

                    using var section = JsonDocument.Parse(body);
                    sectionId = section.RootElement.GetProperty("id").GetString();
                }

                // The HTML part must be named "Presentation". The tests show the page HTML
                // referring to the other parts as name:<hash>.
                var page = new MultipartFormDataContent
                {
                    {new StringContent(html, Encoding.UTF8, "text/html"), "Presentation"}
                };
                foreach (var resource in resources.Values)
                {
                    var part = new ByteArrayContent(resource.Data);
                    part.Headers.ContentType = new MediaTypeHeaderValue(resource.Mime);
                    page.Add(part, resource.Hash);
                }

                (isSuccess, body) = await SendAsync(HttpMethod.Post, $"{authHelper.ApiUrl}sections/{sectionId}/pages",
                    page, authHelper, cancellationToken);
                // On success, Message holds the created page's JSON rather than a plain message.
                return isSuccess ? new ApiBaseResponse {IsSuccess = true, Message = body} : Refusal(body);
            }

            private static async Task<(bool IsSuccess, string Body)> SendAsync(HttpMethod method, string url,
                HttpContent content, AuthHelper authHelper, CancellationToken cancellationToken)
            {
                // Disposing the request also disposes its content, which here is the multipart
                // page and its parts.
                using var request = new HttpRequestMessage(method, url) {Content = content};
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authHelper.AccessToken);
                // Only transport errors and cancellation throw. An error status still has its body
                // read and returned with IsSuccess false.
                using var response = await HttpClient.SendAsync(request, cancellationToken);
                return (response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync(cancellationToken));
            }

            private static ApiBaseResponse Refusal(string body)
            {
                return new ApiBaseResponse {IsSuccess = false, Message = body};
            }
        }
    }
}
