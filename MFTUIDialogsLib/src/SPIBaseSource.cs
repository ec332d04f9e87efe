using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Reflection;
using System.Text;

using LandaRia;
using SPIStdEnumLib;
using SPIWPFLib;

using System.Security.Cryptography;


//<@SST><@114><@Note>Singleon object used as a common object in all classes</@Note></@SST><@114>
static internal class SPIBaseSource
{
    private static ResourceManager m_TextResourceMgr;

    // @SPIBase can be referenced via this object across all classes
    static internal SPIBase cSPI
    {
        get
        {
            if (_cSPI == null)
            {
                // Lazily creates a default SPIBase when none was supplied. Code that reads cSPI
                // before MFTUIDialogs is constructed therefore fixes the instance, and the host's
                // later assignment is ignored.
                _cSPI = new SPIBase("SPI", SPIBase.ProductIds.NoId, SPI_ProductVersion(), SPI_AssemblyFileVersion());
            }
            return _cSPI;
        }

        set
        {
            // Setting null, or setting the first instance, is accepted. Replacing a live instance
            // with a different one is only logged and ignored, so every dialog keeps writing to
            // the first SPIBase.
            if (value == null || (_cSPI == null))
            {
                _cSPI = value;
            }
            else if (!ReferenceEquals(value, _cSPI))
            {
                // HANDLE GRACEFULLY, WE WENT THROUGH LOG FILES WITH LOTS OF EXCEPTIONS DETECTED
                cSPI.cSPILog.InsertMsg($"Attempt to change instance of SPIBase from Instance={_cSPI.InstanceId.ToString()} to {value.InstanceId.ToString()} ignored. " + Environment.NewLine + SPIBase.StackTrace(true), true, true);
            }
        }
    }

    static internal bool IsSPICommonInitialized
    {
        get { return _cSPI != null; }
    }


    //***********************************************************************
    // Loads the *.spitext.resources string file of the calling assembly once.
    // ForceInit reloads it.  If no string file is found, SPI_MsgEnabled is disabled.
    //***********************************************************************
    static internal ResourceManager TextResourceMgr(bool ForceInit = false)
    {
        lock ((m_LockTextResourceMgr))
        {
            // After the first call the cached manager is returned, even when it is null. Only
            // ForceInit causes a rescan.
            if (m_MsgInit)
            {
                if (ForceInit)
                {
                    m_TextResourceMgr = null;
                }
                else
                {
                    return m_TextResourceMgr;
                }
            }

            // Set before the scan, so a concurrent or reentrant call gets the result of this one
            // instead of scanning again.
            m_MsgInit = true;

            if (m_TextResourceMgr == null)
            {
                foreach (string resourceName in System.Reflection.Assembly.GetCallingAssembly().GetManifestResourceNames())
                {
                    if (resourceName.ToLower().EndsWith(".spitext.resources"))
                    {
                        // Use the first resource with the matching extension to create a ResourceManager object
                        m_TextResourceMgr = new ResourceManager(resourceName.Substring(0, resourceName.Length - 10), Assembly.GetCallingAssembly());
                        break;
                    }
                }

            }
        }

        // Runs outside the lock. SPI_Msg calls TextResourceMgr again, which returns early because
        // m_MsgInit is already set, so this does not recurse.
        if (m_TextResourceMgr == null)
        {
            SPI_MsgEnabled = false;
        }
        else
        {
            // Looks up a throwaway key only so that SPI_Msg's catch blocks run once against the
            // new manager; a missing manifest resource turns SPI_MsgEnabled off there instead of
            // failing on a later real lookup.
            SPI_Msg("xlxll");  // To get the try/catch exception checking in SPI_Msg(string)
        }

        return m_TextResourceMgr;
    }


    private static readonly object m_LockTextResourceMgr = new object();


    // Allow a msg to be enabled or disabled.  It is disabled when no *.spitext.resources file is found.
    private static bool m_SPI_MsgEnabled = true;
    static internal bool SPI_MsgEnabled
    {
        get
        {
            // Reading this property triggers resource loading, and it reports false for good once
            // no string file was found, even if it was set to true.
            if (TextResourceMgr() == null)
            {
                m_SPI_MsgEnabled = false;
            }

            return m_SPI_MsgEnabled;
        }

        set
        {
            m_SPI_MsgEnabled = value;
        }
    }


    //<@SST><@114><@Parm Name="Key">Case-sensitive unique name identifier that exists in *.spitext.resources.</@Parm>
    //<@Returns>The identified string resource.  If not found, return "Undefined Msg".</@Returns></@SST><@114>
    static internal string SPI_Msg(string Key)
    {
        string Result = null;           // Default to check for no text and return "Undefined Msg" at end

        try
        {
            ResourceManager ry = TextResourceMgr();
            if (ry != null)
            {
                Result = TextResourceMgr().GetString(Key);
            }

            if (Result == null)
            {
                Result = "Undefined Msg: " + Key;
            }
            else if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-") && (_cSPI != null) && (cSPI.cSPILog.LogIsActive))
            {
                string Result_EN = ry.GetString(Key, m_EnglishCultureInfo);

                if (Result_EN != Result)
                {
                    _cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + Result_EN.ToString(), true, true);
                }
            }
        }
        catch (MissingManifestResourceException msgEx)
        {
            // Handle the 1st request for a string message missing manifest resource and turn off any subsequent attempts
            if (IsSPICommonInitialized)
            {
                SPI_AssertErrAttach(msgEx);
            }
            // Disables further message lookups after a missing manifest. The key is still echoed
            // to the caller.
            SPI_MsgEnabled = false;
            Result = "Undefined Msg: " + Key;
        }
        catch (Exception ex)
        {
            if (IsSPICommonInitialized)
            {
                SPI_AssertErrAttach(ex);
            }
            Result = "Undefined Msg: " + Key;
        }

        return Result;
    }

    //<@SST><@114>
    //<@Parm Name="CultureInfo">Specify a CultureInfo that will override default language. E.g. (new CultureInfo("en-US"))</@Parm></@SST><@114>
    static internal string SPI_Msg(string Key, CultureInfo CultureInfo)
    {
        string Result = null;           // Default to check for no text and return "Undefined Msg" at end

        try
        {
            ResourceManager ry = TextResourceMgr();
            if (ry != null)
            {
                Result = TextResourceMgr().GetString(Key, CultureInfo);
            }

            if (Result == null)
            {
                Result = "Undefined Msg: " + Key;
            }
            else if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-") && (_cSPI != null) && (_cSPI.cSPILog.LogIsActive))
            {
                string Result_EN = ry.GetString(Key, m_EnglishCultureInfo);

                if (Result_EN != Result)
                {
                    _cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + Result_EN.ToString(), true, true);
                }
            }
        }
        catch (MissingManifestResourceException msgEx)
        {
            // Handle the 1st request for a string message missing manifest resource and turn off any subsequent attempts
            if (IsSPICommonInitialized)
            {
                SPI_AssertErrAttach(msgEx);
            }
            SPI_MsgEnabled = false;
            Result = "Undefined Msg: " + Key;
        }
        catch (Exception ex)
        {
            if (IsSPICommonInitialized)
            {
                SPI_AssertErrAttach(ex);
            }
            Result = "Undefined Msg: " + Key;
        }

        return Result;
    }

    //<@SST><@114>
    //<@Parm Name="MsgNumber">Integer identifier of a string that exists in *.spitext.resources.</@Parm>
    //<@Returns>The identified string resource with the inserts applied.  If not found, return a message "Undefined Msg".</@Returns></@SST><@114>
    static internal string SPI_Msg(int MsgNumber, params string[] Inserts)
    {
        string Result_EN = "";              // We will only log English Text if we are not running on English
        string Result = null;               // Default to check for no text and return "Undefined Msg" at end

        try
        {
            {
                ResourceManager ry = TextResourceMgr();
                if (ry != null)
                {
                    Result = TextResourceMgr().GetString(MsgNumber.ToString());
                }
            }

            if (Result == null)
            {
                Result = "Undefined Msg: " + MsgNumber.ToString();
            }
            else if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-") && (_cSPI != null) && (_cSPI.cSPILog.LogIsActive))
            {
                Result_EN = TextResourceMgr().GetString(MsgNumber.ToString(), m_EnglishCultureInfo);
            }

            // With no inserts the text is returned unformatted, so literal braces in it are not
            // treated as format items.
            if (Inserts.Length != 0)
            {
                // string.Format is used only when the text has a brace. Otherwise the inserts are
                // appended, separated by spaces.
                if (Result.IndexOf('{') >= 0)
                {
                    Result = string.Format(Result, Inserts);
                    if (!string.IsNullOrWhiteSpace(Result_EN))
                    {
                        Result_EN = string.Format(Result_EN, Inserts);
                    }
                }
                else
                {
                    // THIS IS JUST A SAFETY FOR BACKWARD COMPATIBILITY (IE IF TEXT DIDN'T HAVE INSERT ITEMS BUILT-IN)
                    Result = Result + " " + string.Join(" ", Inserts);
                    if (!string.IsNullOrWhiteSpace(Result_EN))
                    {
                        Result_EN = Result_EN + " " + string.Join(" ", Inserts);
                    }
                }
            }
        }
        catch (System.FormatException)
        {
            // THIS IS JUST A SAFETY SO THAT LOGGING DOESN'T FAIL UPON EXCEPTION DUE TO MISMATCH OF NAME1 WITH VAR PARAMS, ETC
            int i = 0;
            string ExtraParams = "";
            string ExtraParams_EN = "";
            string Test = null;

            // Falls back to replacing "{0}", "{1}" and so on one at a time, so that a text whose
            // placeholders do not match the insert count still yields a message. Each insert with
            // no marker is appended at the end instead.
            foreach (string Insert in Inserts)
            {
                // SEE IF EXPANDING THE CURLY BRACED MARKERS #0 #1 #2 ETC WORKS TO EXPAND ALL ITEMS
                Test = Result.Replace("{" + i.ToString() + "}", Insert);

                // IF TEST RESULT DIDN'T GET EXPANDED WE ADD THE ITEM TO THE END OF THE TEXT
                if (Test == Result)
                {
                    ExtraParams = ExtraParams + " " + Insert;
                }
                else
                {
                    Result = Test;
                }

                if (!string.IsNullOrWhiteSpace(Result_EN))
                {
                    // SEE IF EXPANDING THE CURLY BRACED MARKERS #0 #1 #2 ETC WORKS TO EXPAND ALL ITEMS
                    Test = Result_EN.Replace("{" + i.ToString() + "}", Insert);

                    // IF TEST RESULT DIDN'T GET EXPANDED WE ADD THE ITEM TO THE END OF THE TEXT
                    if (Test == Result_EN)
                    {
                        ExtraParams_EN = ExtraParams_EN + " " + Insert;
                    }
                    else
                    {
                        Result_EN = Test;
                    }
                }

                i += 1;
            }

            Result += ExtraParams;
            if (!string.IsNullOrWhiteSpace(Result_EN))
            {
                Result_EN += ExtraParams_EN;
            }
        }
        catch (MissingManifestResourceException msgEx)
        {
            // Handle the 1st request for a string message missing manifest resource and turn off any subsequent attempts
            if (IsSPICommonInitialized)
            {
                SPI_AssertErrAttach(msgEx);
            }
            SPI_MsgEnabled = false;
            Result = "Undefined Msg: " + MsgNumber.ToString();
        }
        catch (Exception ex)
        {
            if (IsSPICommonInitialized)
            {
                SPI_AssertErrAttach(ex);
            }
            Result = "Undefined Msg: " + MsgNumber.ToString();
        }
        finally
        {
            // The English text is logged only when it was looked up, that is, when the UI culture
            // is not "en-" and logging is active. Both branches log the same thing.
            if (!string.IsNullOrWhiteSpace(Result_EN) && (_cSPI != null) && (_cSPI.cSPILog.LogIsActive))
            {
                if (string.IsNullOrWhiteSpace(Result))
                {
                    _cSPI.cSPILog.InsertMsg(Result_EN, true, true);
                }
                else
                {
                    _cSPI.cSPILog.InsertMsg(Result_EN, true, true);
                }
            }
        }

        return Result;
    }

    // Compares the public key token of the executing assembly with the given token
    static internal bool SPI_MsgToken(ulong Token, bool RaiseError = true)
    {
        byte[] keyToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
        ulong keyTokenNumval;
        keyTokenNumval = 0;

        for (int i = 0; i <= 7; i++)
        {
            // Folds the 8-byte public key token into one ulong, first byte highest. For example,
            // bytes 01 02 .. 08 give 0x0102030405060708. An assembly without a strong-name token
            // has fewer than 8 bytes, and the indexing then throws.
            keyTokenNumval = keyTokenNumval << 8 | ((byte)keyToken[i]);
        }

        // RaiseError selects between throwing ApplicationException and returning false on a token
        // mismatch.
        if (keyTokenNumval != Token)
        {
            if (RaiseError)
            {
                throw new ApplicationException("Assembly has invalid signature. ");
            }
            else
            {
                return false;
            }
        }
        else
        {
            return true;
        }
    }

    // Returns the product version of the calling assembly without any text after the last "+".
    // If it can't be read, return "(Unknown)".
    static internal string SPI_ProductVersion()
    {
        string Result;
        try
        {
            Result = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;
            // Drops build metadata after the last "+", e.g. "9.1.2+abc123" becomes "9.1.2". A "+"
            // at index 0 is kept.
            int trunc = Result.LastIndexOf("+");
            if (trunc > 0)
            {
                Result = Result.Substring(0, trunc);
            }
        }
        catch (Exception ex)
        {
            // Uses the _cSPI field rather than cSPI because this runs during cSPI's own lazy
            // creation, and reading cSPI would recurse.
            _cSPI?.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.NoError, SPIBase.EventCategory.NoCategory, ex);
            Result = "(Unknown)";
        }

        return Result;
    }

    // get the file version
    static internal string SPI_AssemblyFileVersion()
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }
        catch (Exception ex)
        {
            _cSPI?.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.NoError, SPIBase.EventCategory.NoCategory, ex);
            return "";
        }
    }

    static internal SPIException SPI_AssertErrAttach(Exception Exception, string Desc = "", string Suffix = "")
    {
        cSPI.SPI_ErrAttach(0, Desc, false, -1, false, SPIBase.EventSeverity.NoError, SPIBase.EventCategory.NoCategory, Exception, Suffix);
        SPIException ex1 = cSPI.SPI_ThreadException;

        // Buffered log lines of all threads are flushed only for Fatal severity or higher, so they
        // are not lost if the process ends.
        if (ex1.EventSeverity >= SPIBase.EventSeverity.Fatal)
        {
            cSPI.cSPILog.FlushBufferedLinesAllThreads();
        }

        return ex1;
    }

    private static bool m_MsgInit;

    static private string _AppPath = null;
    static public string AppPath
    {
        get
        {
            // Cached after the first non-blank result. In DebugMode, known product ids override
            // the path with a fixed install folder.
            if (string.IsNullOrWhiteSpace(_AppPath))
            {
                _AppPath = cSPI.SPI_GetAppPath();

                if (cSPI.DebugMode)
                {
                    switch (cSPI.SPI_ProductId)
                    {
                        case SPIBase.ProductIds.TrakV2:
                        case SPIBase.ProductIds.MFT:
                        case SPIBase.ProductIds.MFTHub:
                        case SPIBase.ProductIds.MFTAgent:
                            _AppPath = "C:\\Program Files (x86)\\BravaDor\\SureSync MFT\\";
                            break;

                        case SPIBase.ProductIds.SureSync:
                        case SPIBase.ProductIds.SSync:
                        case SPIBase.ProductIds.SSyncWin:
                        case SPIBase.ProductIds.SSyncMac:
                        case SPIBase.ProductIds.SSyncLinux:
                            _AppPath = "C:\\Program Files (x86)\\BravaDor\\SureSync 9\\";
                            break;
                    }
                }
            }

            return _AppPath;
        }
    }

    // English culture used to log the English text of a message when running on another language
    private static readonly CultureInfo m_EnglishCultureInfo = new CultureInfo("en-US");

    private static SPIBase _cSPI = null;
}
