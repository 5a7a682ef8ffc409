/*
 * Looks up a named file inside a folder path through PCLExt.FileStorage's FolderFromPath.
 */
using System.Threading.Tasks;
using PCLExt.FileStorage;
using PCLExt.FileStorage.Folders;

namespace UtilitiesLibrary
{
    public static class GenericHelper
    {
        public static Task<IFile> GetFileAsync(string path, string fileName)
        {
            return new FolderFromPath(path).GetFileAsync(fileName);
        }
    }
}
