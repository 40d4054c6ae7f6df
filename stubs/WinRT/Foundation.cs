// Stand-in for the parts of WinRT's Windows.Foundation, its async surface and the Windows version
// check that the focus helper calls, for builds off Windows. WinRT's async operations are plain
// Tasks here, so `await` and `.AsTask()` compile unchanged.
namespace Windows.Foundation
{
    public enum PropertyType { Single }

    /// <summary>A size in points, as PdfPage.Size reports it.</summary>
    public readonly record struct Size(double Width, double Height);
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this Task<TResult> operation) => operation;
    }
}

namespace Obritix.WinFocus
{
    /// <summary>
    /// The stand-in Windows answers the version question for the focus helper's own code: it
    /// provides the media-session API of Windows 10 1809 (build 17763), through the stand-in in
    /// MediaControl.cs.
    /// </summary>
    static class OperatingSystem
    {
        static readonly Version StandIn = new(10, 0, 17763, 0);

        public static bool IsWindowsVersionAtLeast(int major, int minor = 0, int build = 0, int revision = 0) =>
            StandIn >= new Version(major, minor, build, revision);
    }
}
