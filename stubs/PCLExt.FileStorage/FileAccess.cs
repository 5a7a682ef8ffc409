// Stand-in for the PCLExt.FileStorage package, which the NuGet registry does not serve.
namespace PCLExt.FileStorage
{
    public enum FileAccess
    {
        Read,
        ReadAndWrite
    }
}
