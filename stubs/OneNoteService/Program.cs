// Runs the OneNote stand-in (see OneNoteServer.cs):
// dotnet run --project stubs/OneNoteService -- http://127.0.0.1:5080/ <folder>
using System;
using System.Threading.Tasks;

namespace OneNoteService
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            using var server = new OneNoteServer(args[0], args[1]);
            var serving = server.Start();
            Console.WriteLine($"OneNote stand-in listening on {args[0]}, writing pages under {args[1]}");
            await serving;
        }
    }
}
