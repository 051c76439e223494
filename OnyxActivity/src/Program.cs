/*
 * Runs ActivityWindow's message loop on an STA thread after setup.
 */
namespace Onyx.Activity;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new ActivityWindow());
    }
}
