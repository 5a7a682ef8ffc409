// Stand-in for the PCLExt.FileStorage package, which the NuGet registry does not serve.
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PCLExt.FileStorage
{
    public interface IFile
    {
        Task<Stream> OpenAsync(FileAccess fileAccess, CancellationToken cancellationToken = default);
    }
}
