/*
 * Starts the setup window. The optional first argument is the manifest URL, so a run can point at
 * a release server other than the default one.
 */
using System.Windows;

namespace GalnoMex;

internal static class Program
{
    [STAThread]
    static void Main(string[] args) => new Application().Run(new SetupWindow(args.FirstOrDefault()));
}
