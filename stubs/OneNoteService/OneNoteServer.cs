// Stand-in for the OneNote service (the OneNote API of Microsoft Graph), which cannot be reached from
// here. On the framework's HttpListener it serves only the three calls that EverNoteReader makes:
// list a notebook's sections, make a section, and post a multipart page to a section. A notebook is
// any id that a caller names; its sections live in memory. Each page is written to
// <folder>/<notebook id>/<section name>/<n>.html, with each of its binary parts beside it under the
// part's name. Refusals carry the body {"error":{"code":"…","message":"…"}}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace OneNoteService
{
    public sealed class OneNoteServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _basePath;
        private readonly string _folder;
        private readonly Dictionary<string, (string NotebookId, string DisplayName)> _sections =
            new Dictionary<string, (string NotebookId, string DisplayName)>();

        public OneNoteServer(string prefix, string folder)
        {
            _listener.Prefixes.Add(prefix);
            _basePath = new Uri(prefix).AbsolutePath;
            _folder = folder;
        }

        /// <summary>
        /// Starts listening; the task ends when the server is disposed.
        /// </summary>
        public Task Start()
        {
            _listener.Start();
            return ServeAsync();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                // Requests are handled one at a time, each awaited before the next is accepted,
                // whereas the real service serves requests concurrently.
                await HandleAsync(context.Request, context.Response);
            }
        }

        private async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
        {
            var authorization = request.Headers["Authorization"] ?? string.Empty;
            // Any non-empty bearer token is accepted here, whereas the real service validates the
            // token and refuses invalid ones.
            if (!authorization.StartsWith("Bearer ") || authorization.Substring(7).Trim().Length == 0)
            {
                Refuse(response, 401, "401", "No access token was sent.");
                return;
            }

            var route = request.Url.AbsolutePath.Substring(_basePath.Length).Split('/')
                .Select(Uri.UnescapeDataString).ToArray();
            var notebookSections = route.Length == 3 && route[0] == "notebooks" && route[2] == "sections";
            if (notebookSections && request.HttpMethod == "GET")
            {
                var sections = _sections.Where(section => section.Value.NotebookId == route[1])
                    .Select(section => new {id = section.Key, displayName = section.Value.DisplayName});
                Respond(response, 200, new {value = sections});
            }
            else if (notebookSections && request.HttpMethod == "POST")
            {
                using var body = await JsonDocument.ParseAsync(request.InputStream);
                var displayName = body.RootElement.GetProperty("displayName").GetString();
                // Ids are sequential "section-n" strings, unlike the opaque ids the real service
                // issues.
                var id = $"section-{_sections.Count + 1}";
                _sections.Add(id, (route[1], displayName));
                Respond(response, 201, new {id, displayName});
            }
            else if (route.Length == 3 && route[0] == "sections" && route[2] == "pages" && request.HttpMethod == "POST")
            {
                await PostPageAsync(request, response, route[1]);
            }
            else
            {
                Refuse(response, 404, "404", "No such call.");
            }
        }

        private async Task PostPageAsync(HttpListenerRequest request, HttpListenerResponse response, string sectionId)
        {
            if (!_sections.TryGetValue(sectionId, out var section))
            {
                Refuse(response, 404, "20102", "The specified resource ID does not exist.");
                return;
            }

            var parts = new Dictionary<string, byte[]>();
            if (MediaTypeHeaderValue.TryParse(request.ContentType, out var contentType) && contentType.Boundary.HasValue)
            {
                var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(contentType.Boundary).Value, request.InputStream);
                for (var part = await reader.ReadNextSectionAsync(); part != null; part = await reader.ReadNextSectionAsync())
                {
                    var name = HeaderUtilities.RemoveQuotes(part.GetContentDispositionHeader().Name).Value;
                    using var data = new MemoryStream();
                    await part.Body.CopyToAsync(data);
                    parts[name] = data.ToArray();
                }
            }

            if (!parts.Remove("Presentation", out var html))
            {
                Refuse(response, 400, "400", "The page has no Presentation part.");
                return;
            }

            var folder = Path.Combine(_folder, section.NotebookId, section.DisplayName);
            Directory.CreateDirectory(folder);
            var number = Directory.GetFiles(folder, "*.html").Length + 1;
            File.WriteAllBytes(Path.Combine(folder, $"{number}.html"), html);
            foreach (var part in parts)
            {
                File.WriteAllBytes(Path.Combine(folder, part.Key), part.Value);
            }

            var title = Regex.Match(System.Text.Encoding.UTF8.GetString(html), "<title>(.*?)</title>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value;
            Respond(response, 201, new {id = $"{sectionId}-page-{number}", title});
        }

        private static void Refuse(HttpListenerResponse response, int status, string code, string message)
        {
            Respond(response, status, new {error = new {code, message}});
        }

        private static void Respond(HttpListenerResponse response, int status, object body)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
