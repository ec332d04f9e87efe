/*
 * Parses '|'-separated lists of file masks and directory masks into two 1-based arrays and then
 * tests file and folder names against them. A leading '-' on an entry marks an exclusion.
 * Initialize must run first: it resets all state, moves malformed or duplicate entries into the
 * BadFileMasks and BadDirMasks strings, and stores each accepted entry in a display form and a
 * lowercased matching form. TestFileMasks, TestSubFolder, MaskIncludesSubfolder and TestDirMasks
 * scan every entry in list order, so when several masks match a name the last one decides between
 * include and exclude. AddFolder, RemoveFolder and RemoveChildFolders edit the directory list
 * afterwards, and AllDirMasks and AllFileMasks rebuild list strings from it.
 */
using SPICryptoLib;
using LandaRia;
using SPIWPFLib;
using System;
using static SPIBaseSource;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop
{
    public class RuleMasks
    {
        private const string ModuleName = "RuleMasks";

        /// <summary>
        /// Set by Initialize from DoSubs and read later by AddFolder, SubDir and TestDirMasks, so
        /// changing it only affects masks added afterwards, the strings SubDir builds and
        /// TestDirMasks results.
        /// </summary>
        public bool ProcessSubDirs;

        /// <summary>
        /// Growth step for pFileMasks; DirChunks does the same for pDirMasks, and AddFolder grows
        /// by twice DirChunks.
        /// </summary>
        private const short MaskChunks = 10;
        private const short DirChunks = 5;

        /// <summary>
        /// 1-based: slot 0 is never used and entries live in 1..NumMasks, while slots above
        /// NumMasks may hold stale data left by a rejected entry.
        /// </summary>
        private TFileMask[] pFileMasks;
        private int NumMasks;

        /// <summary>
        /// DirPath keeps the entry as normalized for display, in its original case; SubDirMask is
        /// the lowercased matching form used with SPILike, with '*' appended when subfolders are
        /// processed.
        /// </summary>
        public struct TDirMask
        {
            public string SubDirMask;
            public string DirPath;
            public bool Exclude;
        }

        private TDirMask[] pDirMasks;
        private int NumDirMasks;

        /// <summary>
        /// Rejected entries joined with ' | ' in the order seen; a duplicate file mask is recorded
        /// in its display form, a duplicate directory in its matching form.
        /// </summary>
        private string pBadFileMasks;
        private int NumBadMasks;
        private string pBadDirMasks;
        private int NumBadDirMasks;
        /// <summary>
        /// True when the first accepted file mask matches everything or FolderForce was set;
        /// TestDirMasks then lets the rule decide about the directory itself.
        /// </summary>
        private bool ApplyToDir;

        /// <summary>
        /// mask is the entry without its '-' prefix, with '.' appended when it has neither a '.'
        /// nor a trailing '*'; MaskLowercase is the form TestFileMasks matches against.
        /// </summary>
        struct TFileMask
        {
            public string mask;
            public string MaskLowercase;
            public bool Exclude;
        }

        /// <summary>
        /// Replaces all previous state. Example: MaskList "*.txt | -temp" gives "*.txt" and an
        /// excluded "temp.", and DirList "docs | -\docs\old" gives "\docs\" and an excluded
        /// "\docs\old\".
        /// </summary>
        public void Initialize(string DirList, string MaskList, bool DoSubs = false, bool Expand = false, bool AllowEmptyList = false, bool FolderForce = false)
        {
            int hTrace = 0;
            string LeftChar = null;
            int i = 0;
            // Path separators, the drive colon and characters not allowed in names reject a file
            // mask; FileBadChars leaves out the separators because directory masks need them.
            char[] DirBadChars = new[] { '\\', '/', ':', '"', '<', '>', '|', '\n', '"' };
            char[] FileBadChars = new[] { ':', '"', '<', '>', '|', '\n', '"' };

            try
            {
                hTrace = cSPI.SPIEnter("RuleMasks.Initialize", SPIBase.EnterExitTraceLevels.Detailed);

                ProcessSubDirs = DoSubs;

                if (Expand)
                {
                    // Environment variables are expanded only when a '%' is present; a null list
                    // counts as empty here.
                    if (( MaskList??"" ).IndexOf("%") + 1 > 0)
                    {
                        MaskList = Environment.ExpandEnvironmentVariables(MaskList);
                    }

                    if (( DirList??"" ).IndexOf("%") + 1 > 0)
                    {
                        DirList = Environment.ExpandEnvironmentVariables(DirList);
                    }
                }

                // Allow room for 10 and 5 masks to start with.
                pFileMasks = new TFileMask[MaskChunks + 1];
                pDirMasks = new TDirMask[DirChunks + 1];
                // Counters and bad-mask strings are reset, so Initialize can be called again on
                // the same object.
                NumMasks = 0;
                NumDirMasks = 0;
                NumBadDirMasks = 0;
                NumBadMasks = 0;
                pBadDirMasks = "";
                pBadFileMasks = "";

                // Extract multiple masks from mask list string.

                while ((MaskList??"").Length > 0)
                {
                    // The next slot is reserved before parsing. The loop relies on the parse call
                    // shortening MaskList on each pass, and a rejected entry gives the slot back
                    // by decrementing NumMasks.
                    NumMasks = NumMasks + 1;
                    // Example: with 11 slots (upper bound 10), the 11th mask resizes the array to
                    // 11 + 10 + 1 = 22 slots.
                    if (NumMasks > pFileMasks.GetUpperBound(0))
                    {
                        Array.Resize(ref pFileMasks, NumMasks + MaskChunks + 1);
                    }

                    pFileMasks[NumMasks].mask = cSPI.SPI_ParseDelimitedString(ref MaskList, "|").Trim();
                    pFileMasks[NumMasks].Exclude = false;

                    // Mid(2) drops the '-' before trimming again, so '- *.bak' becomes an excluded
                    // '*.bak'.
                    if (pFileMasks[NumMasks].mask.Left(1) == "-")
                    {
                        pFileMasks[NumMasks].Exclude = true;
                        pFileMasks[NumMasks].mask = pFileMasks[NumMasks].mask.Mid(2).Trim();
                    }

                    // Backslash or Slash indicates they entered a directory in Files Section which is WRONG

                    if (pFileMasks[NumMasks].mask.IndexOfAny(DirBadChars) >= 0)
                    {
                        // The entry is recorded for BadFileMasks and its slot is reused by the
                        // next entry.
                        NumBadMasks = NumBadMasks + 1;
                        if (NumBadMasks == 1)
                        {
                            pBadFileMasks = pFileMasks[NumMasks].mask;
                        }
                        else
                        {
                            pBadFileMasks = pBadFileMasks + " | " + pFileMasks[NumMasks].mask;
                        }

                        --NumMasks;
                    }
                    else
                    {
                        // If Mask ends with * leave alone, so it will match files such as COMPFILENAME which
                        // don't have an extension.
                        if (pFileMasks[NumMasks].mask.Right(1) != "*")
                        {
                            // TestFileMasks tests names without an extension as 'name.', so a mask
                            // such as 'readme' is stored as 'readme.' to match them.
                            if ((pFileMasks[NumMasks].mask??"").IndexOf(".") + 1 == 0)
                            {
                                pFileMasks[NumMasks].mask = pFileMasks[NumMasks].mask + ".";
                            }
                        }

                        pFileMasks[NumMasks].MaskLowercase = cSPI.SPI_RemoveLikeCharacters(pFileMasks[NumMasks].mask.ToLower());

                        // Duplicates are found by comparing matching forms, so 'A.TXT' after
                        // 'a.txt' is rejected and only the earlier entry is kept.
                        for (i = 1; i <= NumMasks - 1; i++)
                        {
                            if (pFileMasks[i].MaskLowercase == pFileMasks[NumMasks].MaskLowercase)
                            {
                                NumBadMasks = NumBadMasks + 1;
                                if (NumBadMasks == 1)
                                {
                                    pBadFileMasks = pFileMasks[NumMasks].mask;
                                }
                                else
                                {
                                    pBadFileMasks = pBadFileMasks + " | " + pFileMasks[NumMasks].mask;
                                }

                                --NumMasks;
                                break;
                            }
                        }
                    }

                }
                
                // An empty directory list defaults to the root entry '\'. With AllowEmptyList no
                // directory masks exist, and MaskIncludesSubfolder, TestSubFolder and the return
                // value of TestDirMasks are then false.
                if ((DirList??"").Length == 0 && !AllowEmptyList)
                {
                    DirList = @"\";
                }

                // Extract multiple subdirs from dir list string.
                
                while ((DirList??"").Length > 0)
                {
                    // Same slot reservation and growth as for file masks, stepping by DirChunks.
                    NumDirMasks = NumDirMasks + 1;
                    if (NumDirMasks > pDirMasks.GetUpperBound(0))
                    {
                        Array.Resize(ref pDirMasks, NumDirMasks + DirChunks + 1);
                    }

                    pDirMasks[NumDirMasks].SubDirMask = cSPI.SPI_ParseDelimitedString(ref DirList, "|").Trim();
                    pDirMasks[NumDirMasks].Exclude = false;

                    // Unlike file masks, the text after '-' is not trimmed again.
                    if (pDirMasks[NumDirMasks].SubDirMask.Left(1) == "-")
                    {
                        pDirMasks[NumDirMasks].Exclude = true;
                        pDirMasks[NumDirMasks].SubDirMask = pDirMasks[NumDirMasks].SubDirMask.Mid(2);
                    }

                    // A colon, quote, angle bracket, pipe or newline rejects the entry.
                    if (pDirMasks[NumDirMasks].SubDirMask.IndexOfAny(FileBadChars) >= 0)
                    {
                        NumBadDirMasks = NumBadDirMasks + 1;
                        if (NumBadDirMasks == 1)
                        {
                            pBadDirMasks = pDirMasks[NumDirMasks].SubDirMask;
                        }
                        else
                        {
                            pBadDirMasks = pBadDirMasks + " | " + pDirMasks[NumDirMasks].SubDirMask;
                        }

                        --NumDirMasks;
                    }
                    else if (( pDirMasks[NumDirMasks].SubDirMask??"").IndexOf(":") + 1 + ( pDirMasks[NumDirMasks].SubDirMask??"").IndexOf(@"\\") + 1 + ( pDirMasks[NumDirMasks].SubDirMask??"").IndexOf("..") + 1 > 0)
                    {
                        // Each IndexOf + 1 is 0 when the text is absent, so the sum is positive
                        // when the entry holds a ':', a doubled backslash or '..'; such entries
                        // are rejected like bad characters.
                        NumBadDirMasks = NumBadDirMasks + 1;
                        if (NumBadDirMasks == 1)
                        {
                            pBadDirMasks = pDirMasks[NumDirMasks].SubDirMask;
                        }
                        else
                        {
                            pBadDirMasks = pBadDirMasks + " | " + pDirMasks[NumDirMasks].SubDirMask;
                        }

                        --NumDirMasks;
                    }
                    else
                    {
                        // Entries not starting with '\' or a wildcard get a leading '\', so 'temp'
                        // becomes '\temp', and after the trailing backslash below, '\temp\'.
                        LeftChar = pDirMasks[NumDirMasks].SubDirMask.Left(1);
                        if (LeftChar != @"\" && LeftChar != "*" && LeftChar != "?")
                        {
                            // Must not be an absolute or a wildcard path, so make it partial match.
                            pDirMasks[NumDirMasks].SubDirMask = @"\" + pDirMasks[NumDirMasks].SubDirMask;
                        }

                        // Backslash at end indicates it is not just a partial directory name.
                        pDirMasks[NumDirMasks].SubDirMask = cSPI.SPI_BackslashAtEnd(pDirMasks[NumDirMasks].SubDirMask, @"\");

                        // DirPath keeps the original case; only SubDirMask is lowercased and, with
                        // DoSubs, suffixed with '*', giving for example '\temp\*'.
                        pDirMasks[NumDirMasks].DirPath = pDirMasks[NumDirMasks].SubDirMask;
                        pDirMasks[NumDirMasks].SubDirMask = cSPI.SPI_RemoveLikeCharacters(pDirMasks[NumDirMasks].SubDirMask.ToLower());

                        if (DoSubs)
                        {
                            pDirMasks[NumDirMasks].SubDirMask = pDirMasks[NumDirMasks].SubDirMask + "*";
                        }

                        // Duplicates are judged on the final matching form, so the text recorded
                        // as bad is that lowercased form.
                        for (i = 1; i <= NumDirMasks - 1; i++)
                        {
                            if (pDirMasks[i].SubDirMask == pDirMasks[NumDirMasks].SubDirMask)
                            {
                                NumBadDirMasks = NumBadDirMasks + 1;
                                if (NumBadDirMasks == 1)
                                {
                                    pBadDirMasks = pDirMasks[NumDirMasks].SubDirMask;
                                }
                                else
                                {
                                    pBadDirMasks = pBadDirMasks + " | " + pDirMasks[NumDirMasks].SubDirMask;
                                }

                                --NumDirMasks;
                                break;
                            }
                        }
                    }
                }

                // Only slot 1 is checked: '*.*', '*' or '*.' there, or FolderForce, makes the rule
                // apply to directories. With no accepted file masks the result is false unless
                // FolderForce is set.
                ApplyToDir = (pFileMasks[1].mask == "*.*" || pFileMasks[1].mask == "*" || pFileMasks[1].mask == "*.") | FolderForce;
                
            }
            catch (Exception ex)
            {
                // Errors are reported and not rethrown, so after a failure the caller is left with
                // partly filled lists.
                Globals.g_WPFThemes.DebugNotify(ex, null, "", "");
            }
            finally
            {
                cSPI.SPIExit(hTrace);
            }
        }

        public bool ApplyRuleToDir
        {
            get
            {
                return ApplyToDir;
            }
        }

        public string BadFileMasks
        {
            get
            {
                return pBadFileMasks;
            }
        }

        public string BadDirMasks
        {
            get
            {
                return pBadDirMasks;
            }
        }

        public int FileMaskCount
        {
            get
            {
                return NumMasks;
            }
        }

        public int SubDirCount
        {
            get
            {
                return NumDirMasks;
            }
        }

        /// <summary>
        /// Rebuilds a DirList-style string from DirPath; '\temp\' and an excluded '\old\' give
        /// '\temp\ | -\old\', because Mid(4) drops the leading ' | '.
        /// </summary>
        public string AllDirMasks
        {
            get
            {
                int i = 0;
                string EWPath = "";

                for (i = 1; i <= NumDirMasks; i++)
                {
                    if (pDirMasks[i].Exclude)
                    {
                        EWPath = EWPath + " | -" + pDirMasks[i].DirPath;
                    }
                    else
                    {
                        EWPath = EWPath + " | " + pDirMasks[i].DirPath;
                    }

                    // Truncate null (undefined) top directory when creating path.
                    if (EWPath.Right(1) == ".")
                    {
                        // An entry ending in '.' loses that dot; the check runs after each append,
                        // so it only ever touches the entry just added.
                        EWPath = EWPath.Left((EWPath??"").Length - 1);
                    }
                }

                return EWPath.Mid(4).Trim();
            }
        }

        /// <summary>
        /// Same format for file masks, using the stored display mask including any appended '.'.
        /// </summary>
        public string AllFileMasks
        {
            get
            {
                int i = 0;
                string AllMasks = "";

                for (i = 1; i <= NumMasks; i++)
                {
                    if (pFileMasks[i].Exclude)
                    {
                        AllMasks = AllMasks + " | -" + pFileMasks[i].mask;
                    }
                    else
                    {
                        AllMasks = AllMasks + " | " + pFileMasks[i].mask;
                    }
                }

                return AllMasks.Mid(4).Trim();
            }
        }

        /// <summary>
        /// Index is 1-based (1..FileMaskCount) and is not range-checked here.
        /// </summary>
        public string FileMask(int Index)
        {
            string text = null;
            if (pFileMasks[Index].Exclude)
            {
                text = "-" + pFileMasks[Index].mask;
            }
            else
            {
                text = pFileMasks[Index].mask;
            }
            return text;
        }

        /// <summary>
        /// TDirMask is a struct, so the caller gets a copy and changing it does not alter the
        /// stored entry.
        /// </summary>
        public TDirMask DirMask(int Index)
        {
            return pDirMasks[Index];
        }

        #region SubDir Accessor Functions

        /// <summary>
        /// Keeps the wildcard suffix; only the exclusion prefix can be suppressed through Absolute.
        /// </summary>
        public string SubDir(int Index, ref bool Absolute)
        {
            bool StripWild = false;

            return SubDir(Index, ref Absolute, ref StripWild);
        }

        /// <summary>
        /// Default form: a '-' prefix for exclusions and a trailing '*' when ProcessSubDirs is set.
        /// </summary>
        public string SubDir(int Index)
        {
            bool Absolute = false;
            bool StripWild = false;

            return SubDir(Index, ref Absolute, ref StripWild);
        }

        /// <summary>
        /// Builds entry Index (1-based) as list text from DirPath: a '-' prefix for an exclusion
        /// unless Absolute, and a trailing '*' when ProcessSubDirs unless StripWildcards. For
        /// example, an excluded '\old\' with ProcessSubDirs gives '-\old\*'. Both ref flags are
        /// only read.
        /// </summary>
        public string SubDir(int Index, ref bool Absolute, ref bool StripWildcards)
        {
            string text = null;
            if (StripWildcards)
            {
                if (pDirMasks[Index].Exclude && !Absolute)
                {
                    text = "-" + pDirMasks[Index].DirPath;
                }
                else
                {
                    text = pDirMasks[Index].DirPath;
                }
            }
            else
                if (pDirMasks[Index].Exclude && !Absolute)
            {
                if (ProcessSubDirs)
                {
                    text = "-" + pDirMasks[Index].DirPath + '*';
                }
                else
                {
                    text = "-" + pDirMasks[Index].DirPath;
                }
            }
            else
                    if (ProcessSubDirs)
            {
                text = pDirMasks[Index].DirPath + '*';
            }
            else
            {
                text = pDirMasks[Index].DirPath;
            }
            return text;
        }

        #endregion

        /// <summary>
        /// A trailing backslash is added first, so '\temp' is tested as '\temp\' against masks
        /// ending in '\' or '\*'.
        /// </summary>
        public bool MaskIncludesSubfolder(string SubfolderToTest)
        {
            bool WeFoundIt = false;
            int i = 0;

            WeFoundIt = false;
            SubfolderToTest = cSPI.SPI_BackslashAtEnd(SubfolderToTest, @"\");
            for (i = 1; i <= NumDirMasks; i++)
            {
                if (SubfolderToTest.SPILike(( pDirMasks[i].SubDirMask)))
                {
                    // There is no break, so a later matching exclusion such as '\temp\old\*'
                    // overrides an earlier matching include such as '\temp\*'.
                    WeFoundIt = !pDirMasks[i].Exclude;
                }
            }
            return WeFoundIt;
        }

        /// <summary>
        /// Drops every directory entry whose lowercased DirPath matches the parent pattern. After
        /// each removal the scan restarts from entry 1, because the entries after it have shifted
        /// down.
        /// </summary>
        public void RemoveChildFolders(string ParentFolder)
        {
            int i = 0;
            int j2 = 0;
            int hTrace = 0;
            string TestSubFldr = null;
            bool Removal = false;

            hTrace = cSPI.SPIEnter("RuleMasks.RemoveChildFolders", SPIBase.EnterExitTraceLevels.Detailed);
            // The pattern is built like an Initialize matching form, plus '*' to cover everything
            // below the parent.
            ParentFolder = cSPI.SPI_RemoveLikeCharacters(ParentFolder.ToLower()) + '*';
            do
            {
                Removal = false;
                for (i = 1; i <= NumDirMasks; i++)
                {
                    TestSubFldr = pDirMasks[i].DirPath.ToLower();
                    // Entries holding a '%' reference that ExpandEnvironmentVariables would still
                    // change are never removed.
                    if (TestSubFldr.IndexOf("%") >= 0 && TestSubFldr != Environment.ExpandEnvironmentVariables(TestSubFldr))
                    {
                        // Subfolder contains an unexpanded environment variable (probably because it doesn't exist). Don't remove it.
                    }
                    else
                    {
                        if (TestSubFldr.SPILike(ParentFolder))
                        {
                            for (j2 = i + 1; j2 <= NumDirMasks; j2++)
                            {
                                // Shift-down removal; the old last slot keeps a stale copy beyond
                                // NumDirMasks.
                                pDirMasks[j2 - 1] = pDirMasks[j2];
                            }

                            NumDirMasks--;
                            Removal = true;
                            break;
                        }
                    }
                }
            }
            while (Removal);

            cSPI.SPIExit(hTrace);
        }

        /// <summary>
        /// Removes every entry whose DirPath equals SubFolder, ignoring case. SubFolder must match
        /// the stored form exactly, for example '\temp\' with both backslashes.
        /// </summary>
        public void RemoveFolder(string SubFolder)
        {
            int i = 0;
            int j2 = 0;
            int hTrace = 0;
            string TestSubFldr = null;
            bool Removal = false;

            hTrace = cSPI.SPIEnter("RuleMasks.RemoveFolder", SPIBase.EnterExitTraceLevels.Detailed);
            SubFolder = SubFolder.ToLower();
            do
            {
                Removal = false;
                for (i = 1; i <= NumDirMasks; i++)
                {
                    TestSubFldr = pDirMasks[i].DirPath.ToLower();
                    if (SubFolder == TestSubFldr)
                    {
                        for (j2 = i + 1; j2 <= NumDirMasks; j2++)
                        {
                            pDirMasks[j2 - 1] = pDirMasks[j2];
                        }

                        NumDirMasks--;
                        Removal = true;
                        break;
                    }
                }
            }
            while (Removal);

            cSPI.SPIExit(hTrace);
        }

        /// <summary>
        /// Appends the entry as given: unlike Initialize it adds no leading or trailing backslash
        /// and does no bad-character or duplicate check. Growth is DirChunks * 2, so slot 6 resizes
        /// the array to 6 + 10 + 1 = 17 slots. The '*' suffix follows the current ProcessSubDirs.
        /// </summary>
        public void AddFolder(string SubFolder, bool Exclude)
        {
            int hTrace = cSPI.SPIEnter("RuleMasks.AddFolder", SPIBase.EnterExitTraceLevels.Detailed);
            NumDirMasks = NumDirMasks + 1;
            if (NumDirMasks > pDirMasks.GetUpperBound(0))
            {
                Array.Resize(ref pDirMasks, NumDirMasks + DirChunks * 2 + 1);
            }

            pDirMasks[NumDirMasks].DirPath = SubFolder;
            pDirMasks[NumDirMasks].SubDirMask = SubFolder.ToLower();
            pDirMasks[NumDirMasks].SubDirMask = cSPI.SPI_RemoveLikeCharacters(pDirMasks[NumDirMasks].SubDirMask.ToLower());

            if (ProcessSubDirs)
            {
                pDirMasks[NumDirMasks].SubDirMask = pDirMasks[NumDirMasks].SubDirMask + "*";
            }

            pDirMasks[NumDirMasks].Exclude = Exclude;
            cSPI.SPIExit(hTrace);
        }

        /// <summary>
        /// Works like MaskIncludesSubfolder but tests NewDirectory as given, without adding a
        /// trailing backslash, so callers pass it in the masks' form. Errors are attached through
        /// SPI_AssertErrAttach and rethrown.
        /// </summary>
        public bool TestSubFolder(string NewDirectory)
        {
            bool WeAreInside = false;
            int i = 0;
            string IndexValue = null;

            WeAreInside = false;
            try
            {
                IndexValue = NewDirectory?.ToLower();
                for (i = 1; i <= NumDirMasks; i++)
                {
                    if (IndexValue.SPILike(pDirMasks[i].SubDirMask))
                    {
                        WeAreInside = !pDirMasks[i].Exclude;
                    }
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                throw;
            }

            return WeAreInside;
        }

        // Test to see if there is a subfolder inside this one that has been included
        public bool AnySubfolderMasks(string Folder)
        {
            // Prefix test that stops at the first hit: true when an include mask's matching form
            // starts with the lowercased Folder, for example Folder '\data\' and mask
            // '\data\reports\*'. Folder does not go through SPI_RemoveLikeCharacters as the masks
            // did.
            bool WeFoundIt = false;
            int i = 0;
            string IndexValue = null;

            WeFoundIt = false;
            IndexValue = Folder.ToLower();

            for (i = 1; i <= NumDirMasks; i++)
            {
                if (!(pDirMasks[i].Exclude) && pDirMasks[i].SubDirMask.Left(IndexValue.Length) == IndexValue)
                {
                    WeFoundIt = true;
                    break;
                }
            }

            return WeFoundIt;
        }

        // Test to see if there is a subfolder inside this one that has been excluded
        public bool AnySubfolderExclusions(string Folder)
        {
            // Same prefix test as AnySubfolderMasks, limited to exclusion entries.
            bool WeFoundIt = false;
            int i = 0;
            string IndexValue = null;

            WeFoundIt = false;
            IndexValue = Folder.ToLower();

            for (i = 1; i <= NumDirMasks; i++)
            {
                if (pDirMasks[i].Exclude && pDirMasks[i].SubDirMask.Left(IndexValue.Length) == IndexValue)
                {
                    WeFoundIt = true;
                    break;
                }
            }

            return WeFoundIt;
        }

        /// <summary>
        /// The return value says whether the directory matches the rule; IsParentDir says whether
        /// it lies on the way to an included folder, so traversal should continue. SubdirLower is
        /// used as given and must already be lowercase with a trailing '\'; for example
        /// '\projects\' and 'Bin' give '\projects\bin\'. IsParentDir keeps the caller's value
        /// unless something below assigns it.
        /// </summary>
        public bool TestDirMasks(ref string DirectoryName, ref bool IsParentDir, ref bool RuleIsSkip, string SubdirLower)
        {
            bool WeAreInside = false;
            int i = 0;
            string IndexValue = null;
            int WC = 0;

            IndexValue = SubdirLower + DirectoryName?.ToLower() + @"\";

            // If applying to the dir has not been selected (default behaviour), we must see if
            // a file mask has been supplied (e.g., Dir: *.tmp), but never apply the rule itself.
            // If there is a file mask, return TRUE if the mask includes the Subfolder.
            WeAreInside = MaskIncludesSubfolder(IndexValue) && (ProcessSubDirs || !RuleIsSkip) && ApplyToDir;

            // With ApplyToDir the last matching mask sets WeAreInside, and RuleIsSkip blocks
            // inclusion unless ProcessSubDirs is set.
            for (i = 1; i <= NumDirMasks; i++)
            {
                if (ApplyToDir)
                {
                    if (IndexValue.SPILike(pDirMasks[i].SubDirMask))
                    {
                        WeAreInside = !pDirMasks[i].Exclude && (ProcessSubDirs || !RuleIsSkip);
                    }
                }
                else
                if (IndexValue.SPILike(pDirMasks[i].SubDirMask) && !RuleIsSkip)
                {
                    // We are not applying to dir, only setting if parent dir (for traversing) regardless of ProcessSubDirs
                    IsParentDir = !pDirMasks[i].Exclude;
                }

                // Save us some busy work
                if (RuleIsSkip || pDirMasks[i].Exclude) continue;

                // Ancestor test on the text before the first wildcard. With no wildcard, DirPath
                // '\data\reports\' cut to the length of '\data\' equals it, so '\data\' is a
                // parent. With '*' at position 9 of '\data\rep*\', '\data\rep1\' cut to 9
                // characters gives '\data\rep', which matches.
                WC = pDirMasks[i].DirPath.IndexOfAny(new[] { '*', '?' });
                if (WC == -1)
                {
                    if (IndexValue.SPILike(pDirMasks[i].DirPath.Left((IndexValue??"").Length).ToLower()))
                    {
                        IsParentDir = true;
                    }
                }
                else
                if (IndexValue.Left(WC).SPILike(pDirMasks[i].DirPath.Left(WC).ToLower()))
                {
                    // If first chars up to the first WC match we must be above it! 
                    IsParentDir = true;
                }
            }

            // Only set to true of this subdir matches rule AND we will process subdirs
            // which means there is an included subdir here, which means yes, it is a parent dir
            if (ProcessSubDirs && WeAreInside && !RuleIsSkip)
            {
                IsParentDir = true;
            }

            return WeAreInside;
        }

        /// <summary>
        /// FileName is lowercased and gets a trailing '.' when it has none, matching how Initialize
        /// stores extension-less masks; a null FileName becomes '.'. The last matching mask wins,
        /// so with '*.txt | -secret.txt' the name 'Secret.TXT' is rejected.
        /// </summary>
        public bool TestFileMasks(ref string FileName)
        {
            bool WeMatch = false;
            int i = 0;
            string IndexValue = null;

            WeMatch = false;
            if ((FileName??"").IndexOf(".") + 1 == 0)
            {
                IndexValue = FileName?.ToLower() + '.';
            }
            else
            {
                IndexValue = FileName.ToLower();
            }

            for (i = 1; i <= NumMasks; i++)
            {
                string TestMask = pFileMasks[i].MaskLowercase;

                // Poorly formed masks below
                if (TestMask == "*.*")
                {
                    TestMask = "*";
                }

                if (IndexValue.SPILike(TestMask))
                {
                    WeMatch = !pFileMasks[i].Exclude;
                }
            }

            return WeMatch;
        }
    }

}
