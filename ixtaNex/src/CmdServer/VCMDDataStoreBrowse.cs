/*
 * Turns a datastore browser task result into a text report of files nobody claimed. Wildcards
 * compiles "*"/"?" patterns into anchored regular expressions. DatastoreBrowseReport normalizes
 * its filters once in the constructor; ToString then calls ParseTaskResult. That method drops
 * folders, names in the excluded set, and files matching a folder-path or file-name pattern,
 * counting the last two groups. ToString lists the remaining GarbageFileInfo entries, sorted by a
 * chain of comparisons, with aligned sizes and a total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VimApi60;

namespace ixtaNex.CmdServer
{
    #region Wildcard pattern filter support

    /// <summary>
    /// Wildcards filter helping class.
    /// Produce cached regular expression maching definitions from file name, or folder patterns.
    /// </summary>
    internal sealed class Wildcards
    {
        /// <summary>
        /// A null or empty pattern array leaves the regex array null, so IsMatch then returns false
        /// for every input.
        /// </summary>
        public Wildcards(string[] pattern)
        {
            this._compiledWildcardRegexArr = WildcardsToRegex(pattern);
            this.OriginalPattern = pattern;
        }

        /// <summary>
        /// Returns true as soon as any one pattern matches the whole input. For example, "*.log"
        /// matches "vm.log" but not "vm.log.1", because each regex is anchored at both ends.
        /// </summary>
        public bool IsMatch(string input)
        {
            if (_compiledWildcardRegexArr == null)
            {
                return false;
            }
            

            for (int i = 0; i < _compiledWildcardRegexArr.Length; i++)
            {
                if (_compiledWildcardRegexArr[i].IsMatch(input))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Regex.Escape turns "*" into "\*" and "?" into "\?", and the Replace calls turn those
        /// back into ".*" and ".". Every other character stays literal, and matching is
        /// case-sensitive. For example, "vm-?.vmdk" becomes "^vm-.\.vmdk$".
        /// </summary>
        private static System.Text.RegularExpressions.Regex[] WildcardsToRegex(string[] pattern)
        {
            if (pattern == null || pattern.Length == 0)
            {
                return null;
            }

            System.Text.RegularExpressions.Regex[] res = new System.Text.RegularExpressions.Regex[pattern.Length];

            for (int i = 0; i < res.Length; i++)
            {
                string regexPattern =
                System.Text.RegularExpressions.Regex.Escape(pattern[i]).
                Replace(@"\*", ".*").
                Replace(@"\?", ".");

                res[i] = new System.Text.RegularExpressions.Regex("^" + regexPattern + "$", System.Text.RegularExpressions.RegexOptions.Compiled);
            }

            return res;
        }

        /// <summary>
        /// Symbols to substring comparison
        /// </summary>
        internal static char[] WildcardsSimbols = new char[] { '*', '?' };
        /// <summary>
        /// Stays null when no patterns were given.
        /// </summary>
        private System.Text.RegularExpressions.Regex[] _compiledWildcardRegexArr;

        /// <summary>
        /// Keeps the array the caller passed, for printing the patterns in the report header.
        /// </summary>
        public readonly string[] OriginalPattern;
    }
    #endregion Wildcard pattern filter support


    /// <summary>
    /// Helper class.
    /// Used by DatastoreBrowse API call to clearly get unknown / garbage files information
    /// from vSphere datastore, browse task result as below:
    /// 
    /// - filter out known files and optionally by wildcard definition
    ///   for both file and folder path.
    /// - produce output in diagnostics stream
    /// - keep track if file sizes.
    /// 
    /// </summary>
    internal sealed class DatastoreBrowseReport
    {
        /// <summary>
        /// Separator used both when building full names and when normalizing folder paths and
        /// folder filters.
        /// </summary>
        private const string PathDelimeter = "/";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dsName">Optional: datastore name</param>
        /// <param name="excludedFiles">Set of full file names as "[DS01] Server1/Server1.nvram". Could be empty set or even null.</param>
        /// <param name="wcExcludeByFileNameFilter"></param>
        /// <param name="wcExcludeByFolderPathFilter"></param>
        public DatastoreBrowseReport(
            string dsName,
            HashSet<string> excludedFiles,
            string[] wcExcludeByFileNameFilter,
            string[] wcExcludeByFolderPathFilter
            )
        {
            //check arguments
            if (string.IsNullOrEmpty(dsName))
            {
                // With no name, the datastore prefix becomes "[]".
                dsName = string.Empty;
            }

            if (excludedFiles == null)
            {
                // Replaced by a shared empty set so that ParseTaskResult can call Contains without
                // a null check.
                excludedFiles = EmptySet;
            }

            // The bracketed form is the prefix that folder paths carry, and it is used both to
            // strip that prefix and to build full names.
            _datastoreName = "[" + dsName + "]";
            _excludedFilesSet = excludedFiles;

            // Null or empty patterns give the shared DummyWildcards, which ToString detects by
            // reference.
            _filterByFileNameWildcards = this.MakeWildcardsOrDummy(wcExcludeByFileNameFilter);

            //copy array in safe way
            wcExcludeByFolderPathFilter = 
                wcExcludeByFolderPathFilter == null ? 
                ixtaNex.CmdServer.EmptyArray<string>.Instance :
                wcExcludeByFolderPathFilter;

            // Works on a copy so that appending delimiters below leaves the caller's array
            // unchanged.
            var wcExcludeByFolderPathFilterCopy = new string[wcExcludeByFolderPathFilter.Length];
            wcExcludeByFolderPathFilter.CopyTo(wcExcludeByFolderPathFilterCopy, 0);

            //force append delimiter to the each folder filter.
            for (int i = 0; i < wcExcludeByFolderPathFilterCopy.Length; i++)
            {
                string filter = wcExcludeByFolderPathFilterCopy[i];
                // Only the last character is examined. "Server1" becomes "Server1/" so that it
                // matches folder paths, which are also normalized to end in "/". "logs*" and
                // "Server1/" are left as they are.
                int lastIndex = filter.Length - 1;
                if ((filter.IndexOfAny(Wildcards.WildcardsSimbols, lastIndex, 1) < 0) 
                    && (filter.IndexOf(PathDelimeter, lastIndex, 1) < 0)
                    )
                {
                    wcExcludeByFolderPathFilterCopy[i] = filter + PathDelimeter;
                }
            }
            // Folder filters are matched against paths with the datastore prefix stripped, so they
            // should be written relative to the datastore.
            _filterByFolderPathWildcards = MakeWildcardsOrDummy(wcExcludeByFolderPathFilterCopy);
        }

        /// <summary>
        /// Produce resulting report string from task result.
        /// </summary>
        /// <param name="taskInfo"></param>
        /// <returns>Diagnostic output</returns>
        public string ToString(TaskInfo taskInfo, Comparison<GarbageFileInfo>[] sortOrder)
        {
            //check arguments
            if (taskInfo == null)
            {
                throw new ArgumentNullException("taskInfo");
            }

            if (sortOrder == null)
            {
                throw new ArgumentNullException("sortOrder");
            }

            //parse task result
            List<GarbageFileInfo> foundGarbageFiles;
            int skippedFilesInFolders;
            long skippedFilesSizeInFolders;
            int skippedFiles;
            long skippedFilesSize;

            // Fills the list of unclaimed files and the counts and byte totals of files skipped by
            // the folder and file-name filters.
            this.ParseTaskResult(taskInfo, 
                out foundGarbageFiles,
                out skippedFilesInFolders,
                out skippedFilesSizeInFolders, 
                out skippedFiles,
                out skippedFilesSize);

            long foundGarbageFilesSummSize = foundGarbageFiles.Sum(f => f.Size);
            // Used to pad names into a column. It is guarded because Max throws on an empty
            // sequence.
            int foundGarbageFilesMaxNameLength = foundGarbageFiles.Count > 0 ? foundGarbageFiles.Max(file => file.FullName.Length) : 0;

            var outputBld = new StringBuilder(1024);
            outputBld.AppendLine()
                .Append("Starting diagnostic scan of Datastore ").Append(_datastoreName).AppendLine(" for unknown/garbage files")
                .AppendLine();

            // Filter headers and skipped counts are printed only when a real filter was given; the
            // DummyWildcards reference means none was.
            if(object.ReferenceEquals(_filterByFileNameWildcards, DummyWildcards) == false)
            {
                outputBld.Append("Exclude files by pattern: ").Append(string.Join(",", _filterByFileNameWildcards.OriginalPattern)).AppendLine();
                if (skippedFiles > 0)
                {
                    outputBld.Append("Skipped file(s): ").Append(skippedFiles.ToString()).Append(", total size ").AppendLine(FileSize2String(skippedFilesSize));
                }
            }

            // Files skipped by folder pattern are counted separately from those skipped by
            // file-name pattern, since ParseTaskResult counts each file under at most one of them.
            if(object.ReferenceEquals(_filterByFolderPathWildcards, DummyWildcards) == false)
            {
                outputBld
                    .AppendLine()
                    .Append("Exclude folders by pattern: ").Append(string.Join(",", _filterByFolderPathWildcards.OriginalPattern)).AppendLine();
                if (skippedFilesInFolders > 0)
                {
                    outputBld.Append("Skipped file(s): ").Append(skippedFilesInFolders.ToString()).Append(", total size ").AppendLine(FileSize2String(skippedFilesSizeInFolders));
                }
            }


            //sort output
            Comparison<GarbageFileInfo> sorting =
                delegate(GarbageFileInfo x, GarbageFileInfo y)
            {
                // Tries the comparisons in order and returns the first nonzero result, so later
                // ones only break ties. An empty sortOrder makes every pair compare equal.
                int retVal = 0;
                for (int i = 0; i < sortOrder.Length; i++)
                {
                    retVal = sortOrder[i](x, y);
                    if (retVal != 0)
                    {
                        return retVal;
                    }
                }
                return retVal;
            }; //sorting = delegate
            // List.Sort is not stable, so entries that compare equal under every comparison may
            // appear in any order.
            foundGarbageFiles.Sort(sorting);
            outputBld.AppendLine();
            foreach (var garbage in foundGarbageFiles)
            {
                outputBld.Append(garbage.FullName);
                // Pads each name to the longest name plus three spaces. With names of 10 and 14
                // characters, that adds 7 and 3 spaces, so both sizes start in column 18.
                outputBld.Append(' ', foundGarbageFilesMaxNameLength + 3 - garbage.FullName.Length);
                outputBld.AppendLine(FileSize2String(garbage.Size));
            }

            // The total line appears only when at least one unclaimed file was found.
            if(foundGarbageFiles.Count > 0)
            {
                outputBld.AppendLine().
                    AppendFormat(@"Total space used by above unknown files: {0}", FileSize2String(foundGarbageFilesSummSize));
            }

            return outputBld.ToString();
        }

        /// <summary>
        /// Returning a single shared instance lets ToString tell "no filter" apart from a real one
        /// by reference equality.
        /// </summary>
        private Wildcards MakeWildcardsOrDummy(string[] pattern)
        {
            if (pattern == null || pattern.Length == 0)
            {
                return DummyWildcards;
            }

            return new Wildcards(pattern);
        }

        private void ParseTaskResult(TaskInfo taskInfo,
            out List<GarbageFileInfo> garbageFiles,
            out int skippedFilesInFolders,
            out long skippedFilesInFoldersSize,
            out int skippedFiles,
            out long skippedFilesSize)
        {
            // Out parameters must be assigned before any return path, including the one where the
            // result is not a search-results array.
            skippedFilesInFolders = 0;
            skippedFilesInFoldersSize = 0;
            skippedFiles = 0;
            skippedFilesSize = 0;

            garbageFiles = new List<GarbageFileInfo>(100);

            // A result that is null or of any other type yields an empty list and zero counts.
            var results = taskInfo.result as HostDatastoreBrowserSearchResults[];
            if (results != null)
            {
                NTrace.post(4, "DSTR", "Unknown/garbage files:");
                for (int i = 0; i < results.Length; i++)
                {
                    HostDatastoreBrowserSearchResults dsResults = results[i];

                    // Null folder paths and file arrays become empty values so the loop needs no
                    // null checks.
                    string folderPath = dsResults.folderPath ?? string.Empty;
                    FileInfo[] fileGroup = dsResults.file ?? EmptyFileInfo;
                    foreach (FileInfo fInfo in fileGroup)
                    {
                        string filePath = fInfo.path ?? string.Empty;
                        // The full name is built before filtering because the excluded set is
                        // keyed by full names.
                        string fullName = NormalizeFilePath(folderPath, filePath);
                        long size = fInfo.fileSize;
                        
                        // Folder entries are never reported or counted.
                        if (fInfo is FolderFileInfo)
                        {
                            continue;
                        }

                        // The exclusion check comes first, so known files never add to the skipped
                        // counts. After it, the folder filter is tested before the file-name
                        // filter, so a file matching both counts only under folders.
                        if (_excludedFilesSet.Contains(fullName))
                        {
                            //skip known
                            continue;
                        }

                        //check wildcard filter
                        if (AcceptFolderPathFilter(folderPath))
                        {
                            // Counts the file and its bytes as skipped by a folder pattern instead
                            // of reporting it.
                            ++skippedFilesInFolders;
                            skippedFilesInFoldersSize += size;
                            continue;
                        }

                        if (AcceptFilePathFilter(filePath))
                        {
                            // Counts the file and its bytes as skipped by a file-name pattern
                            // instead of reporting it.
                            ++skippedFiles;
                            skippedFilesSize += size;
                            continue;
                        }

                        //unknown file
                        NTrace.post(4, "DSTR", "  " + fullName); //full path

                        //add to the resulting list
                        garbageFiles.Add(new GarbageFileInfo(fullName, size));
                    }
                }//for(int i = 0; i < results.Length; i++)
            }//if (results != null)
        }

        /// <summary>
        /// Folder path wildcards
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        private bool AcceptFolderPathFilter(string folderPath)
        {
            //check arguments
            if ((string.Empty == folderPath))
            {
                // An empty folder path never matches, so files with no folder can only be filtered
                // by name.
                return false;
            }

            //normalize last delimiter
            if (folderPath.EndsWith(PathDelimeter, StringComparison.Ordinal) == false)
            {
                // Adds a trailing "/" to match the delimiter the constructor appended to plain
                // folder filters.
                folderPath += PathDelimeter;
            }

            //remove datastore name part
            if (folderPath.StartsWith(_datastoreName, StringComparison.OrdinalIgnoreCase))
            {
                // Removes the datastore prefix and the spaces after it. For example, "[DS01]
                // Server1" becomes "[DS01] Server1/", then "Server1/", which matches the filter
                // "Server1/". The prefix check ignores case, but the regex match does not.
                folderPath = folderPath.Substring(_datastoreName.Length).TrimStart(new char[] { ' ' });
            }

            return _filterByFolderPathWildcards.IsMatch(folderPath);
        }

        private bool AcceptFilePathFilter(string filePath)
        {
            //check arguments
            if ((string.Empty == filePath))
            {
                return false;
            }

            // Matches only the file path as the browser reported it, not the full name with the
            // datastore and folder.
            return _filterByFileNameWildcards.IsMatch(filePath);
        }

        private string NormalizeFilePath(string folderPath, string filePath)
        {
            // A folder that is the datastore root, such as "[DS01]", is joined with a space,
            // giving "[DS01] file.vmx".
            if (folderPath.EndsWith(_datastoreName))
            {
                return folderPath + " " + filePath;
            }

            if (folderPath.EndsWith(PathDelimeter))
            {
                // The folder already ends with the delimiter, so no second one is added.
                return folderPath + filePath;
            }

            // For example, "[DS01] Server1" and "Server1.vmx" give "[DS01] Server1/Server1.vmx".
            return folderPath + PathDelimeter + filePath;
        }

        private static string FileSize2String(long filesize)
        {
            // Divides by 1024 until the value is below 1024 or the unit reaches GB, the last
            // postfix. For example, 3,000,000,000 bytes becomes about 2.79 GB. Larger sizes stay
            // in GB, so 2 TB prints as "2048 GB".
            int p = 0;

            decimal fileSizeDec = filesize;
            while ((fileSizeDec >= 1024) && (p + 1 < FileSizePostfixes.Length))
            {
                ++p;
                fileSizeDec = fileSizeDec / 1024;
            }

            // Index 0 or 1 (B or KB) means under 1 MB, so small sizes are never printed exactly.
            if (p <= 1)
            {
                return "< 1 MB";
            }

            // The "0.##" format shows at most two decimals, so 5,242,880 bytes prints "5 MB".
            return string.Format("{0:0.##} {1}", fileSizeDec, FileSizePostfixes[p]);
        }

        private static readonly FileInfo[] EmptyFileInfo = new FileInfo[0];
        private static readonly string[] FileSizePostfixes = { "B", "KB", "MB", "GB" };
        private static readonly HashSet<string> EmptySet = new HashSet<string>();
        /// <summary>
        /// Built from an empty array, so its IsMatch always returns false and a missing filter
        /// excludes nothing.
        /// </summary>
        private static readonly Wildcards DummyWildcards = new Wildcards(EmptyArray<string>.Instance);
        private string _datastoreName;


        /// <summary>
        /// Full names treated as known. Any file found here is neither reported nor counted as
        /// skipped.
        /// </summary>
        public HashSet<string> _excludedFilesSet;
        private Wildcards _filterByFileNameWildcards;
        private Wildcards _filterByFolderPathWildcards;
    }//internal sealed class DatastoreBrowseReport

    /// <summary>
    /// Shared zero-length array for each element type, used instead of null.
    /// </summary>
    internal static class EmptyArray<T>
    {
        public static readonly T[] Instance = new T[0];
    }
}//namespace ixtaNex.CmdServer


namespace ixtaNex.CmdServer
{
    /// <summary>
    /// One unclaimed file for the report: its full name with the datastore prefix, and its size in
    /// bytes. Equals compares the name ordinally and the size.
    /// </summary>
    internal struct GarbageFileInfo: IEquatable<GarbageFileInfo>
    {
        internal readonly string FullName;
        internal readonly long Size;

        internal GarbageFileInfo(string fillName, long size)
        {
            this.FullName = fillName;
            this.Size = size;
        }

        public bool Equals(GarbageFileInfo other)
        {
            return FullName.Equals(other.FullName) && Size == other.Size;
        }

        /// <summary>
        /// Each descending comparison reuses its ascending one with the arguments swapped.
        /// </summary>
        public static readonly Comparison<GarbageFileInfo> AscSizeComparison = (x, y) => x.Size.CompareTo(y.Size);
        public static readonly Comparison<GarbageFileInfo> DescSizeComparison = (x, y) => AscSizeComparison(y, x);
        /// <summary>
        /// string.CompareTo uses the current culture, so name order can differ from ordinal order.
        /// </summary>
        public static readonly Comparison<GarbageFileInfo> AscFileNameComparison = (x, y) => x.FullName.CompareTo(y.FullName);
        public static readonly Comparison<GarbageFileInfo> DescFileNameComparison = (x, y) => AscFileNameComparison(y, x);
    }

}
