/*
 * Checks GetEnexNoteCountAsync on small exports written to a fresh temp folder. Three note
 * elements under en-export count 3, including an empty one. A root other than en-export counts 0,
 * and a missing file (the null case writes nothing) also counts 0 rather than throwing.
 */
using System.IO;
using System.Threading.Tasks;
using Processor;
using Xunit;

namespace Processor.Tests
{
    public class NoteCountTests
    {
        [Theory]
        [InlineData("<en-export><note><title>A</title></note><note><title>B</title><tag>x</tag></note><note/></en-export>", 3)]
        [InlineData("<notes><note/></notes>", 0)]
        [InlineData(null, 0)]
        public async Task CountsTheTopLevelNotesOfAnExport(string enex, int expected)
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            if (enex != null)
            {
                File.WriteAllText(Path.Combine(folder, "export.enex"), enex);
            }

            Assert.Equal(expected, await EverNoteReader.GetEnexNoteCountAsync("export.enex", folder));
        }
    }
}
