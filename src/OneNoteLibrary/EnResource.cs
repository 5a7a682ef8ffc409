/*
 * A note's binary resource, posted as a multipart part named by Hash, with Mime as its content
 * type.
 */
namespace OneNoteLibrary
{
    public class EnResource
    {
        public EnResource(string mime, byte[] data, string hash)
        {
            Mime = mime;
            Data = data;
            Hash = hash;
        }

        public string Mime { get; }

        public byte[] Data { get; }

        public string Hash { get; }

        public string FileName { get; set; }
    }
}
