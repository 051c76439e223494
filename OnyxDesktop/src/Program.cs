/*
 * Routes command-line modes and keeps one running instance per user session. Test switches run
 * their own checks or window and then exit. Otherwise, a named mutex decides the outcome: the
 * first process hosts the desktop window, and any later process forwards its start address over a
 * named pipe to it.
 */
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Velopack;

namespace Onyx.Desktop;

internal static class Program
{
    /// <summary>
    /// The mutex name and the pipe both use this value, so every instance must agree on it.
    /// </summary>
    public const string PipeName = "ONYX.Desktop.v1";

    [DllImport("kernel32.dll")]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint processId);

    [STAThread]
    private static void Main(string[] args)
    {
        VelopackApp.Build().Run();

        if (args is ["--policy-check"])
        {
            PolicyChecks.Run();
            return;
        }

        if (args is ["--smoke-test"])
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new SmokeChecks());
            return;
        }

        if (args is ["--shell-test"])
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new DesktopWindow(DesktopPolicy.Home, synthetic: true));
            return;
        }

        // The fixture path is made absolute before the window receives it.
        if (args is ["--production-style-test", var fixtureDirectory])
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new DesktopWindow(DesktopPolicy.Home, synthetic: true, fixtureDirectory: Path.GetFullPath(fixtureDirectory)));
            return;
        }

        if (args is ["--wait-for-parent", var parentProcessIdText])
        {
            if (int.TryParse(parentProcessIdText, out var parentProcessId))
            {
                try
                {
                    using var parent = Process.GetProcessById(parentProcessId);
                    // Startup stops if the parent runs a different executable or is still alive
                    // after ten seconds; an ArgumentException, meaning that process id is gone,
                    // falls through to a normal start.
                    if (parent.MainModule?.FileName != Environment.ProcessPath || !parent.WaitForExit(10_000))
                        return;
                }
                catch (ArgumentException)
                {
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    return;
                }

                // Clearing args makes the relaunched instance open the default address instead of
                // treating the process id as input.
                args = [];
            }
        }

        var activation = new Mutex(initiallyOwned: true, @"Local\" + PipeName, out var firstInstance);
        try
        {
            if (!firstInstance)
            {
                try
                {
                    using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
                    client.Connect(timeout: 1500);
                    if (GetNamedPipeServerProcessId(client.SafePipeHandle, out var serverProcessId))
                    {
                        // Lets the running instance bring its window to the foreground when it
                        // handles the forwarded address.
                        AllowSetForegroundWindow(serverProcessId);
                    }

                    using var writer = new StreamWriter(client, System.Text.Encoding.UTF8) { AutoFlush = true };
                    // With no arguments, the trusted origin plus "/" is sent.
                    writer.WriteLine(args.Length == 0 ? DesktopPolicy.TrustedOrigin + "/" : DesktopPolicy.StartAddress(args));
                }
                catch (IOException)
                {
                }
                catch (TimeoutException)
                {
                }

                // Pipe failures are ignored, and this process exits either way.
                return;
            }

            ApplicationConfiguration.Initialize();
            Application.Run(new DesktopWindow(DesktopPolicy.StartAddress(args)));
        }
        finally
        {
            // The mutex is disposed only after the window closes, so it stays held for the
            // window's lifetime.
            activation.Dispose();
        }
    }
}
