/*
 * Turns one command-line verb into one WireGuardService call and prints what it returns. Any other
 * verb or argument count prints the usage line and exits with code 2.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using VelvaRel.Services;

namespace VelvaRel.Example;

/// <summary>Runs each job of WireGuardService by hand and prints what it returns.</summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        switch (args)
        {
            case ["install"]:
                Console.WriteLine(await WireGuardService.EnsureInstalledAsync(new ConsoleProgress()));
                break;
            // The list pattern only matches exactly two arguments. The file's whole text, not its
            // path, is passed to ActivateTunnelAsync.
            case ["activate", var configFile]:
                Console.WriteLine(await WireGuardService.ActivateTunnelAsync(File.ReadAllText(configFile)));
                break;
            case ["deactivate"]:
                Console.WriteLine(await WireGuardService.DeactivateTunnelAsync());
                break;
            case ["hide"]:
                WireGuardService.HideManagerGui();
                Console.WriteLine("done");
                break;
            default:
                Console.Error.WriteLine("usage: example install | activate <config-file> | deactivate | hide");
                return 2;
        }
        return 0;
    }

    /// <summary>Prints each progress message as it is reported (Progress&lt;T&gt; would post it later).</summary>
    private sealed class ConsoleProgress : IProgress<string>
    {
        /// <summary>
        /// Writes on the reporting thread, so progress lines come out before the awaited result.
        /// </summary>
        public void Report(string value) => Console.WriteLine(value);
    }
}
