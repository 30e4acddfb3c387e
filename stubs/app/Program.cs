// Stand-in for the program that the wizard installs (AppExe in InstallForm), which is a separate
// program and not part of this project. It only records where it was started, then exits.
namespace BradeTix.App;

internal static class Program
{
    private static void Main()
    {
        System.IO.File.AppendAllText("started.log", Environment.CurrentDirectory + Environment.NewLine);
    }
}
