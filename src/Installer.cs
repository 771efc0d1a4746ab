using System;
using System.IO;
using System.Collections;

namespace Update
{
    /// <summary>
    /// All state is static. Each call to InstallNewFilesTest overwrites it, and ListLocal keeps any
    /// earlier value.
    /// </summary>
    class Installer
    {
        /* Object to synchronize a local copy of a HTTP repository of files */
        /* Remember: All path names are relative to the root of the repository */
        static DefinitionFile ListLocal;
        static DefinitionFile ListRemote;
        /// <summary>
        /// Holds only entries downloaded in this run. UpdateFiles copies exactly these, and a count
        /// of 0 gives the result 1.
        /// </summary>
        static ArrayList ListCopy;
        /* File repository HTTP root */
        static string RemoteRoot;
        /* Location of the local definition file */
        static string LocalDefPath;
        /* File name of definition file, should be the same at the remote end */
        static string DefFileName;
        /* Program installation directory, point here to point to the program directory */
        static string ProgPath;
        /* Path to local temporary directory */
        static string Temp;
        /* Log file for update operation */
        static string LogFile;
        static StreamWriter LogWriter;

        static void LogLine(string s)
        {
            /* Log to the log file if one is active */
            if (LogWriter != null)
                LogWriter.WriteLine(s);
        }

        /// <summary>
        /// Appends end unless it is already there. null gives "" and "" stays "". For example,
        /// "bin" with "/" gives "bin/", and a null location adds nothing, so the URL is root +
        /// name.
        /// </summary>
        static string AddString(string s, string end)
        {
            if ((s != null) && (s != "") && !s.EndsWith(end))
                return s + end;
            else if (s == null)
                return "";
            else return s;
        }

        static void DownloadFiles()
        {
            /* Download files from repository to temporary directory */
            /* Opens a HTTP Client */
            LogLine("Update "
                + DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day
                + " " + DateTime.Now.Hour + ":" + DateTime.Now.Minute + ":" + DateTime.Now.Second);
            HttpGetFile File = new HttpGetFile();
            /* Download the definition file to the local temporary directory */
            try
            {
                Directory.CreateDirectory(Temp);
            }
            catch (Exception e)
            {
                throw new Exception("Unable to create temporary directory ("+e.Message+")");
            }
            try
            {
                // The new definition goes to Temp, not over the installed one. The installed one
                // is replaced only after every file has been copied.
                File.DownloadFile(Temp + DefFileName, RemoteRoot + DefFileName);
            }
            catch(Exception e)
            {
                throw new Exception("Unable to download the definition file ("+e.Message+")");
            }
            LogLine("Download: Definition file");
            /* Try to open the new (downloaded) version file */
            try
            {
                ListRemote = new DefinitionFile(Temp + DefFileName, ProgPath);
            }
            catch (Exception e)
            {
                throw new Exception("Unable to open the definition file ("+e.Message+")");
            }
            /* Try to open the current version file */
            try
            {
                // On failure ListLocal keeps its previous value, which is null on the first run in
                // a process. EnumNewFiles then returns every remote entry.
                ListLocal = new DefinitionFile(LocalDefPath + DefFileName, ProgPath);
            }
            catch (Exception)
            {
                /* Skip if failed */
            }
            int EnumAt = 0;
            DefinitionFile.Line currentline;
            ListCopy = new ArrayList();
            /* Enumerate remote files, download new versions to the temp directory */
            while ((currentline = ListRemote.EnumNewFiles(ref EnumAt, ListLocal)) != null)
            {
                string url_source = RemoteRoot + AddString(currentline.FileLocation, "/") + currentline.FileName;
                string file_dest = Temp + AddString(currentline.FileLocation, Path.DirectorySeparatorChar.ToString()) + currentline.FileName;
                try
                {
                    // With a null location this creates Temp itself, which already exists.
                    Directory.CreateDirectory(Temp + currentline.FileLocation);
                    File.DownloadFile(file_dest, url_source);
                    LogLine("Download: " + url_source + " -> " + file_dest);
                    // Added only after its download succeeded. Any failure aborts the whole run
                    // before anything is installed.
                    ListCopy.Add(currentline);
                }
                catch (Exception e)
                {
                    throw new Exception("Unable to download file " + url_source + " ("+e.Message+")");
                }
            }
        }

        /// <summary>
        /// Files are copied first and the definition last. If a copy fails, the old definition
        /// stays, and the next run offers the same entries again.
        /// </summary>
        static void UpdateFiles()
        {
            for (int i = 0; i < ListCopy.Count; i++)
            {
                DefinitionFile.Line currentline = ((DefinitionFile.Line)ListCopy[i]);
                string file_source = Temp + AddString(currentline.FileLocation, Path.DirectorySeparatorChar.ToString()) + currentline.FileName;
                string file_dest = currentline.FileInstallDir + currentline.FileName;
                try
                {
                    // File.Copy without overwrite throws if the target exists, so it is deleted
                    // first. Delete does nothing for a missing file. The install folder must
                    // already exist, because nothing here creates it.
                    File.Delete(file_dest);
                    File.Copy(file_source, file_dest);
                    LogLine("Copy: " + file_source + " -> " + file_dest);
                }
                catch (Exception e)
                {
                    throw new Exception("Unable to copy file " + file_source + " (" + e.Message + ")");
                }
            }
            try
            {
                File.Delete(LocalDefPath + DefFileName);
                File.Copy(Temp + DefFileName, LocalDefPath + DefFileName);
                LogLine("Copy: Definition file");
            }
            catch (Exception e)
            {
                throw new Exception("Unable to copy the definition file (" + e.Message + ")");
            }
        }

        /// <summary>
        /// A failure here is only logged and does not change the result code.
        /// </summary>
        static void ReleaseFiles()
        {
            try
            {
                Directory.Delete(Temp, true);
                LogLine("Delete: Temporary directory " + Temp);
            }
            catch (Exception e)
            {
                LogLine("Warning: Unable to delete temporary directory " + Temp + " (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Returns 0 when files were installed, 1 when nothing was newer, and 2 on any error, whose
        /// message is logged. The log file is recreated on every call.
        /// </summary>
        static public int InstallNewFilesTest(
            string pRemoteRoot,
            string pLocalDefPath,
            string pDefFileName,
            string pProgPath,
            string pTemp,
            string pLogFile)
        {
            RemoteRoot = pRemoteRoot;
            LocalDefPath = pLocalDefPath;
            DefFileName = pDefFileName;
            ProgPath = pProgPath;
            Temp = pTemp;
            LogFile = pLogFile;
            if ((LogFile != null) && (LogFile != ""))
                LogWriter = new StreamWriter(new FileStream(LogFile, FileMode.Create));
            /* The last character is always one for adequate concatenation */
            RemoteRoot = AddString(RemoteRoot, "/");
            LocalDefPath = AddString(LocalDefPath, Path.DirectorySeparatorChar.ToString());
            Temp = AddString(Temp, Path.DirectorySeparatorChar.ToString());
            int Result = 0;
            try
            {
                DownloadFiles();
                UpdateFiles();
                ReleaseFiles();
                // Checked after the definition file was copied, so even a run with nothing new
                // refreshes the installed definition.
                if (ListCopy.Count == 0)
                    Result = 1;
            }
            catch (Exception e)
            {
                LogLine("Error: " + e.Message);
                Result = 2;
            }
            if (LogWriter != null)
                LogWriter.Close();
            return Result;
        }
    }
}
