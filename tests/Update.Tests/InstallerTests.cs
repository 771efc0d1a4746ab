/*
 * Each test gets its own tree of folders under a new temporary directory, and a background thread
 * serves the repository folder over HTTP on a loopback port. Tests publish files and an XML
 * definition into that repository, then start Update.dll through dotnet with six arguments:
 * repository URL, app folder, definition name, install prefix, temp folder and log path. They then
 * check the exit code, the installed contents and the log lines. xUnit builds a new instance for
 * each test, so the constructor and Dispose set up and remove a separate tree and listener every
 * time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Update.Tests
{
    /* Runs the built Update program, one process a run as on the device,
     * against a temporary folder served over HTTP on 127.0.0.1
     */
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Every path below sits inside Root, so deleting Root in Dispose removes all of a test's
        /// files.
        /// </summary>
        string Root;
        string Repository;
        string App;
        string Temp;
        string LogFile;
        string Device;
        string Url;
        HttpListener Listener;

        public InstallerTests()
        {
            Root = Directory.CreateTempSubdirectory("update-tests").FullName;
            Repository = Path.Combine(Root, "repo");
            App = Path.Combine(Root, "app");
            Temp = Path.Combine(Root, "tmp");
            LogFile = Path.Combine(Root, "update.log");
            Device = Path.Combine(Root, "device");
            Directory.CreateDirectory(Repository);
            // Only App/bin is made here; Temp is not, and the first test expects it to be gone
            // again after a successful run.
            Directory.CreateDirectory(Path.Combine(App, "bin"));
            /* A free port for the repository */
            TcpListener Probe = new TcpListener(IPAddress.Loopback, 0);
            Probe.Start();
            // Port 0 lets the OS choose a free port, which is read before Stop releases it for the
            // HttpListener.
            Url = "http://127.0.0.1:" + ((IPEndPoint)Probe.LocalEndpoint).Port + "/";
            Probe.Stop();
            Listener = new HttpListener();
            // The prefix ends in "/", so the tests build file URLs by appending the relative name,
            // e.g. Url + "bin/tool.sh".
            Listener.Prefixes.Add(Url);
            Listener.Start();
            // As a background thread it cannot keep the test host alive, and it ends once Dispose
            // closes the listener.
            new Thread(ServeRepository) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // The listener is closed first so the serving loop's blocking GetContext throws and
            // the thread returns.
            Listener.Close();
            Directory.Delete(Root, true);
        }

        void ServeRepository()
        {
            /* Answers each request with the repository's file, or 404 */
            while (true)
            {
                HttpListenerContext Context;
                try
                {
                    Context = Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // The leading slash is trimmed because Path.Combine drops Repository when the
                // second part is rooted; "/bin/tool.sh" becomes repo/bin/tool.sh.
                string Name = Path.Combine(Repository, Context.Request.Url.LocalPath.TrimStart('/'));
                if (File.Exists(Name))
                    Context.Response.OutputStream.Write(File.ReadAllBytes(Name));
                else
                    Context.Response.StatusCode = 404;
                Context.Response.Close();
            }
        }

        void Publish(string Name, string Content)
        {
            string Dest = Path.Combine(Repository, Name);
            // Creates subfolders such as repo/bin for names with a folder part.
            Directory.CreateDirectory(Path.GetDirectoryName(Dest));
            File.WriteAllText(Dest, Content);
        }

        void PublishDefinition(params string[] Files)
        {
            Publish("defs.xml", "<files>" + string.Concat(Files) + "</files>");
        }

        int Run(params string[] Args)
        {
            ProcessStartInfo Start = new ProcessStartInfo("dotnet");
            // ArgumentList passes each argument separately, so paths containing spaces are not
            // split.
            Start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Update.dll"));
            foreach (string Arg in Args)
                Start.ArgumentList.Add(Arg);
            // Set only for the child process; the last test expects the %Windows% and
            // %ProgramFiles% folders to resolve under Device.
            Start.Environment["COREDLL_ROOT"] = Device;
            using (Process Update = Process.Start(Start))
            {
                Update.WaitForExit();
                return Update.ExitCode;
            }
        }

        int RunUpdate()
        {
            // The tests expect %ProgPath% to become the prefix App + "/", so "%ProgPath%bin"
            // installs into App/bin.
            return Run(Url, App, "defs.xml", App + "/", Temp, LogFile);
        }

        string Installed(string Name)
        {
            return File.ReadAllText(Path.Combine(App, Name));
        }

        const string Readme = "<file name=\"readme.txt\" installdir=\"%ProgPath%\" version=\"1\"/>";
        /// <summary>
        /// With location="bin" the download comes from Url + "bin/tool.sh" into Temp/bin/tool.sh,
        /// as the first test's log lines show.
        /// </summary>
        const string Tool = "<file name=\"tool.sh\" location=\"bin\" installdir=\"%ProgPath%bin\" version=\"1\"/>";

        [Fact]
        public void FirstInstallPutsEachFileInItsInstallFolder()
        {
            Publish("readme.txt", "read me");
            Publish("bin/tool.sh", "echo tool");
            PublishDefinition(Readme, Tool);

            Assert.Equal(0, RunUpdate());

            Assert.Equal("read me", Installed("readme.txt"));
            Assert.Equal("echo tool", Installed("bin/tool.sh"));
            // The definition file itself is copied into the app folder unchanged.
            Assert.Equal(File.ReadAllText(Path.Combine(Repository, "defs.xml")), Installed("defs.xml"));
            Assert.False(Directory.Exists(Temp));
            string Log = File.ReadAllText(LogFile);
            Assert.Contains("Download: Definition file", Log);
            Assert.Contains("Download: " + Url + "readme.txt -> " + Temp + "/readme.txt", Log);
            Assert.Contains("Download: " + Url + "bin/tool.sh -> " + Temp + "/bin/tool.sh", Log);
            Assert.Contains("Copy: " + Temp + "/readme.txt -> " + App + "/readme.txt", Log);
            Assert.Contains("Copy: " + Temp + "/bin/tool.sh -> " + App + "/bin/tool.sh", Log);
            Assert.Contains("Copy: Definition file", Log);
        }

        [Fact]
        public void OnlyNewerOrMissingFilesAreFetchedAgain()
        {
            Publish("readme.txt", "read me");
            Publish("bin/tool.sh", "echo tool");
            PublishDefinition(Readme, Tool);
            Assert.Equal(0, RunUpdate());

            /* Nothing new */
            Assert.Equal(1, RunUpdate());
            // This holds only if the log contains just the latest run, since the first run logged
            // downloads.
            Assert.DoesNotContain("Download: " + Url, File.ReadAllText(LogFile));

            /* Only the file whose version rose */
            Publish("readme.txt", "read me 2");
            Publish("bin/tool.sh", "echo tool 2");
            PublishDefinition(Readme.Replace("version=\"1\"", "version=\"2\""), Tool);
            Assert.Equal(0, RunUpdate());
            Assert.Equal("read me 2", Installed("readme.txt"));
            // tool.sh changed in the repository but kept version 1, so the old content stays.
            Assert.Equal("echo tool", Installed("bin/tool.sh"));

            /* Same version, but missing from its install folder */
            File.Delete(Path.Combine(App, "bin/tool.sh"));
            Assert.Equal(0, RunUpdate());
            // A missing file is fetched even at the same version, and gets the repository's
            // current content.
            Assert.Equal("echo tool 2", Installed("bin/tool.sh"));
            Assert.DoesNotContain("readme.txt", File.ReadAllText(LogFile));
        }

        [Fact]
        public void ErrorsGiveTheirExitCodesAndReasons()
        {
            /* -1, as a Linux process's exit code */
            Assert.Equal(255, Run(Url, App, "defs.xml", App + "/"));

            // No defs.xml is published yet, so the definition request gets 404 and the run exits
            // with 2.
            Assert.Equal(2, RunUpdate());
            Assert.Contains("Error: Unable to download the definition file", File.ReadAllText(LogFile));

            PublishDefinition(Readme);
            // The definition now exists but readme.txt does not, so the file download fails, also
            // with 2.
            Assert.Equal(2, RunUpdate());
            Assert.Contains("Error: Unable to download file " + Url + "readme.txt", File.ReadAllText(LogFile));
        }

        [Fact]
        public void SpecialFoldersAreTheDevicesFolders()
        {
            Directory.CreateDirectory(Path.Combine(Device, "Windows"));
            Directory.CreateDirectory(Path.Combine(Device, "Program Files", "MyApp"));
            Publish("readme.txt", "read me");
            Publish("bin/tool.sh", "echo tool");
            PublishDefinition(
                Readme.Replace("%ProgPath%", "%Windows%"),
                Tool.Replace("%ProgPath%bin", "%ProgramFiles%/MyApp"));

            Assert.Equal(0, RunUpdate());

            Assert.Equal("read me", File.ReadAllText(Path.Combine(Device, "Windows", "readme.txt")));
            Assert.Equal("echo tool", File.ReadAllText(Path.Combine(Device, "Program Files", "MyApp", "tool.sh")));
        }
    }
}
