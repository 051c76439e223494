using System.IO.Pipes;

namespace Onyx.Desktop;

/// <summary>
/// What net48 lacks and Polyfill does not give: the .NET 6 application bootstrap and the
/// current-user pipe option, which Mono's runtime honours under this value.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class PipeOptionsExtensions
{
    extension(PipeOptions)
    {
        public static PipeOptions CurrentUserOnly => (PipeOptions)0x20000000;
    }
}
