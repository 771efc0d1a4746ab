using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace Update
{
    /// <summary>
    /// Entries are kept in document order; EnumNewFiles walks them by index, so a caller's cursor
    /// stays valid only while Lines is unchanged.
    /// </summary>
    class DefinitionFile
    {
        /* Parses a definition file (xml)
         * All path names can include environment variables
         * e.g. %ProgPath%file.dat
         * Paths are translated using the db provided
         * and "special" folders translated through CE specific API
         */

        public class Line
        {
            public string FileName;
            /// <summary>
            /// Folder of the file under the repository root and under the temporary directory; null
            /// when the attribute is absent.
            /// </summary>
            public string FileLocation;
            /// <summary>
            /// Placeholders are already expanded here, and a separator is appended, so
            /// FileInstallDir + FileName is the target path.
            /// </summary>
            public string FileInstallDir;
            /// <summary>
            /// Compared only with "&lt;" in IsValidLine; equal versions count as up to date.
            /// </summary>
            public int FileVersion;
        }

        ArrayList Lines;

        string ProgPath; 

        /* Uses library coredll.dll, present in every CE device... */
        [DllImport("coredll.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SHGetSpecialFolderPath(int hwndOwner, char[] lpszPath, int nFolder, bool fCreate);

        /// <summary>
        /// Text between a pair of '%' is a placeholder name, matched without regard to case; other
        /// text is copied as is. With ProgPath "/app/", "%ProgPath%bin" gives "/app/bin".
        /// </summary>
        private String ParseString(string Source)
        {
            /* Romeve placeholders from the definition file paths */
            string Result = "";
            string Placeholder = "";
            bool Expand = false;
            for (int i = 0; i < Source.Length; i++)
            {
                char Char = Source[i];
                if (Char == '%')
                {
                    /* Swap placeholder mode */
                    if (Expand)
                    {
                        /* A complete placeholder was found */

                        /* Alloc 260 chars for a path */
                        char[] buffer = new char[260];

                        /* Parse it
                         * Maybe not all CSIDLs are ok for Windows CE...
                         */
                        switch (Placeholder.ToLower())
                        {
                            case "appdata":
                                SHGetSpecialFolderPath(0, buffer, 26, false);
                                break;
                            case "desktop":
                                SHGetSpecialFolderPath(0, buffer, 0, false);
                                break;
                            case "favorities":
                                SHGetSpecialFolderPath(0, buffer, 6, false);
                                break;
                            case "fonts":
                                SHGetSpecialFolderPath(0, buffer, 20, false);
                                break;
                            case "personal":
                                SHGetSpecialFolderPath(0, buffer, 5, false);
                                break;
                            case "programfiles":
                                SHGetSpecialFolderPath(0, buffer, 38, false);
                                break;
                            case "programs":
                                SHGetSpecialFolderPath(0, buffer, 2, false);
                                break;
                            case "startup":
                                SHGetSpecialFolderPath(0, buffer, 7, false);
                                break;
                            case "windows":
                                SHGetSpecialFolderPath(0, buffer, 36, false);
                                break;
                            case "progpath":
                                // The whole buffer is replaced, so a ProgPath value is not limited
                                // to the 260 chars allocated above.
                                buffer = ProgPath.ToCharArray();
                                break;
                        }
                        /* Append the result to the translated path */
                        Result += new String(buffer, 0, CharArray.strlen(buffer));
                    }
                    /* Starts to count a new placeholder */
                    Placeholder = "";
                    /* Swaps Expand mode */
                    Expand = !Expand;
                }
                /* Parsing a placeholder... */
                else if (Expand)
                    Placeholder += Char;
                else /* Or just a path? */
                    Result += Char;
            }
            return Result;
        }

        /// <summary>
        /// Only "file" elements are read, at any depth. If "version" is missing or not an integer,
        /// int.Parse throws and the exception leaves the constructor.
        /// </summary>
        public DefinitionFile(string File, string pProgPath)
        {
            /* Load and parse a definition file */
            XmlTextReader Reader = new XmlTextReader(File);
            Lines = new ArrayList();
            // This must be set before the loop, because ParseString reads it for %ProgPath%.
            ProgPath = pProgPath;
            while (Reader.Read())
            {
                if (Reader.NodeType == XmlNodeType.Element)
                    if (Reader.Name == "file")
                    {
                        Line NewLine = new Line();
                        NewLine.FileName = Reader.GetAttribute("name");
                        NewLine.FileLocation = Reader.GetAttribute("location");
                        NewLine.FileInstallDir = ParseString(Reader.GetAttribute("installdir"));
                        if (NewLine.FileInstallDir != null)
                            if (!NewLine.FileInstallDir.EndsWith(Path.DirectorySeparatorChar))
                                NewLine.FileInstallDir += Path.DirectorySeparatorChar;
                        NewLine.FileVersion = int.Parse(Reader.GetAttribute("version"));
                        Lines.Add(NewLine);
                    }
            }
            Reader.Close();
        }

        /// <summary>
        /// Called on the installed list with an entry from the newer list. Only the first entry
        /// with the same name and install dir is compared: installed 1 and remote 2 gives true, 2
        /// and 2 gives false. No match gives true.
        /// </summary>
        bool IsValidLine(Line line)
        {
            /* This file entry would be already placed with the right version?
             * Has a installdir such that another file with this name on Windows?
             */
            for (int i = 0; i < Lines.Count; i++)
                if (((Line)Lines[i]).FileName == line.FileName)
                    if (((Line)Lines[i]).FileInstallDir == line.FileInstallDir)
                    {
                        if (((Line)Lines[i]).FileVersion < line.FileVersion)
                            return true;
                        else
                            return false;
                    }
            /* This file entry didn't existed on older file definition version */
            return true;
        }

        /// <summary>
        /// "at" is a cursor that moves past every entry it examines. Start at 0 and call until
        /// null. With no local list every entry is returned.
        /// </summary>
        public Line EnumNewFiles(ref int at, DefinitionFile local)
        {
            /* Search for the next file to be updated, based on the current installed
             * version of the program
             */
            if (local == null)
            {
                if (at < this.Lines.Count)
                    return (Line)Lines[at++];
                else
                    return null;
            }
            else
            {
                while (at < this.Lines.Count)
                {
                    // An entry that is up to date but absent from FileInstallDir is still
                    // returned, so deleted files are fetched again.
                    Line Result = (Line)Lines[at++];
                    if (local.IsValidLine(Result))
                        return Result;
                    else if (!File.Exists(Result.FileInstallDir+Result.FileName))
                        return Result;
                }
                return null;
            }
        }
    }
}
