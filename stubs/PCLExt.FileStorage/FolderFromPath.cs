// Stand-in for the PCLExt.FileStorage package, which the NuGet registry does not serve:
// a folder of the local file system and the files in it.
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PCLExt.FileStorage.Folders
{
    public class FolderFromPath
    {
        private readonly string _path;

        public FolderFromPath(string path)
        {
            _path = path;
        }

        public Task<IFile> GetFileAsync(string name)
        {
            var filePath = Path.Combine(_path, name);
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("File not found", filePath);
            }

            return Task.FromResult<IFile>(new LocalFile(filePath));
        }

        private sealed class LocalFile : IFile
        {
            private readonly string _filePath;

            public LocalFile(string filePath)
            {
                _filePath = filePath;
            }

            public Task<Stream> OpenAsync(FileAccess fileAccess, CancellationToken cancellationToken = default)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var access = fileAccess == FileAccess.Read ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite;
                return Task.FromResult<Stream>(new FileStream(_filePath, FileMode.Open, access));
            }
        }
    }
}
