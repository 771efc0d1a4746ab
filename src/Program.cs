/*
 * Passes the first five arguments to the installer and returns its code, or -1 when fewer are
 * given.
 */
namespace Update
{
    class Program
    {
        static int Main(string[] args)
        {
            string LogFile = null;
            if (args.Length < 5)
                return -1;
            // With more than six arguments, no log file is used.
            if (args.Length == 6)
                LogFile = args[5];
            return Installer.InstallNewFilesTest(args[0], args[1], args[2], args[3], args[4],LogFile);
        }
    }
}
