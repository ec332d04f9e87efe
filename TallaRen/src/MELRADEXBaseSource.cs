using System;
using System.Linq;
using System.Text;
using System.Reflection;
using SPIStdBaseWLib;
using System.IO;
using LandaRia;
using System.Diagnostics;
using System.Resources;
using System.Globalization;

/// <summary> This is the common source code section that is shared between MELRADEX dlls.
/// To use, define the base class with it's specific interface.
/// </summary>
internal static class SPIBaseSource
{
    /// <summary>
    /// Shared by every caller in the process; the getter creates it on first use and the setter
    /// refuses to replace it once it is set.
    /// </summary>
    private static SPIBase _cSPI = null;

    /// <summary> Make Wrapper class to contain all module-specific variables and methods. </summary>
    internal static SPIBase cSPI
    {
        get
        {
            // The check and create are not locked, so two threads arriving together can each build
            // an instance and the last write wins.
            if ((_cSPI == null))
            {
                _cSPI = new SPIBase("MELRADEX", default(SPIBase.ProductIds), SPI_ProductVersion(), SPI_AssemblyFileVersion());
            }
            return _cSPI;
        }
        set
        {
            // Null is always accepted, which lets a caller clear the instance so the next get
            // builds a fresh one. A non-null value is only stored while nothing is set.
            if (((value == null)
                        || (_cSPI == null)))
            {
                _cSPI = value;
            }
            else
            {
                // Setting the same instance again is silent. Only a different one is logged, with
                // the caller's stack, and then ignored.
                if ((value != _cSPI))
                {
                    _cSPI.cSPILog.InsertMsg(string.Format("Attempt to change instance of MELRADEXBase from Instance={0} to {1} ignored. ", _cSPI.InstanceId.ToString(), value.InstanceId.ToString()) + System.Environment.NewLine + SPIBase.StackTrace(true, 1));
                }
            }
        }
    }

    /// <summary> Flag to see if MELRADEXBase was initialized. </summary>
    internal static bool IsSPICommonInitialized
    {
        get
        {
            return _cSPI != null;
        }
    }

    private static System.Resources.ResourceManager m_TextResourceMgr;
    private static bool m_MsgInit;
    private static readonly object m_LockTextResourceMgr = new object();

    /// <summary> Message Key to Message translation table.
    /// Key should be the same as ResourceManager.BaseResourceString.
    /// Table comes from a text file added as a resource I.E. The referenced file should have "Build Action" = "Embedded Resource".
    ///   Rename the file extension from .Txt to Message File Suffix, which default is ".MELRADEXText",
    ///   The file name is "<Class>.<Culture>.MELRADEXText". The <Class> is used as the base search pattern.
    /// The default file name in english could be : "MELRADEXBase.en-US.MELRADEXText".
    ///   Example file name for french Canada would be: MELRADEXBase.fr-CA.MELRADEXText".
    ///   Warning if the phrase should contain '{' you have to use another '{' for an escape.
    /// Message file format:
    ///    Alpha numeric message code (case must match), followed by '=' or ':' separator, 
    ///    followed by optional tab, followed by a case-sensitive message string using {1} to substitute values.
    /// Example messate text:
    ///    DontKnow=Blah Blah Blah
    ///    DontKnow Blah Blah Blah
    ///    DontKnow:    Blah Blah Blah
    /// Use only tabs or spaces after the '=' or ':' delimiter. 
    /// A ':' is only used on the first delimiter between the key and the value. 
    /// Any subsequent delimiters do not need an escape.
    ///  
    /// Don't use a '=' or ':' delimiter in your text as it will not parse correctly.
    ///   For most text this will be just fine. If you have long text use concatination in the file.
    ///   If the delimiter is a '=' and the phrase should contain '=' ":" can be used the first delimiter.
    ///   "Same=blah " would not work, but "Same:blah" would.
    /// If the phrase is using variable substitution and the phrase contains a ':' use a "\" before the first colon as an escape character.
    ///   IE. Instead of {0} C:\Temp use {0} C\:\Temp.
    /// If the language file is not located, quote the static text instead of using MELRADEX_Msg</summary>
    /// <returns> The ResourceManager. Returns null, if no text resource is found.</returns>
    internal static System.Resources.ResourceManager TextResourceMgr(bool ForceInit = false)
    {
        // The lock guards only the scan and the cached field. The enable flag and the test lookup
        // below run outside it.
        lock (m_LockTextResourceMgr)
        {
            // After the first call the cached result is returned, even when it is null, unless
            // ForceInit clears it and forces a rescan.
            if ((m_MsgInit))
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
            // Set before the scan, so a scan that finds nothing is not repeated on later calls.
            m_MsgInit = true;
            if ((m_TextResourceMgr == null))
            {
                foreach (string sName in Assembly.GetCallingAssembly().GetManifestResourceNames())
                {
                    // Only the first manifest name ending in ".spitext.resources" is used,
                    // compared without regard to case. The ResourceManager wants the base name, so
                    // the 10 characters of ".resources" are cut off, e.g. "A.B.spitext.resources"
                    // becomes "A.B.spitext".
                    if ((sName.ToLower().EndsWith(".spitext.resources")))
                    {
                        // Remove the trailing ".resources"
                        m_TextResourceMgr = new System.Resources.ResourceManager(sName.Substring(0, sName.Length - 10), Assembly.GetCallingAssembly());
                        break;
                    }
                }
            }
        }
        // Once the manager is known, a lookup of a key that should not exist makes a broken
        // resource throw now, in MELRADEX_Msg, which turns messages off.
        if ((m_TextResourceMgr == null))
        {
            SPI_MsgEnabled = false;
        }
        else
        {
            // Lookup a message to test the ResourceManager
            SPI_Msg("xlxll");
        }
        return m_TextResourceMgr;
    }

    /// <summary> MELRADEX_Msg translates a Message Key to an english message. 
    /// Primeraly used by MELRADEXBase for Sentinel messages and by debugging steps.
    /// Use a language-specific wrapper for to an application specific key to preference the key's system language.
    /// use MELRADEX_Msg() for non-language-specific messages that need to be clear and descriptive.
    /// If ResourceManager is not workable, MELRADEX_MsgEnabled is set False after first usage.</summary>
    /// <param name="Key">Key to message format string in resource file.</param>
    /// <returns>Message=message format string after making any variable substitutions. </returns>
    /// <remarks></remarks>
    private static bool m_SPI_MsgEnabled = true;
    /// <summary>
    /// Reading this calls TextResourceMgr, which can reach MELRADEX_Msg. Once lookup fails the flag
    /// stays false until it is set again.
    /// </summary>
    internal static bool SPI_MsgEnabled
    {
        get
        {
            if ((TextResourceMgr() == null))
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
    private static readonly CultureInfo m_EnglishCultureInfo = new CultureInfo("en-US");
    internal static string SPI_Msg(string Key)
    {
        string sMsg = null;
        try
        {
            var rManager = TextResourceMgr();
            if ((rManager != null))
            {
                // Looks up in the current UI culture, falling back through parent cultures to the
                // neutral resources.
                sMsg = TextResourceMgr().GetString(Key);
            }
            if ((sMsg == null))
            {
                // A missing key never yields null. It gives "Undefined Msg: " plus the key, so
                // callers can show the result directly.
                sMsg = "Undefined Msg: " + Key;
            }
            else
            {
                // On non-English UI cultures with active logging, the English text is also logged
                // so logs stay readable. _cMELRADEX is checked first so this never creates the
                // shared instance as a side effect.
                if (((CultureInfo.CurrentUICulture.Name.StartsWith("en-") == false) && _cSPI != null && cSPI.cSPILog.LogIsActive))
                {
                    string sEn = rManager.GetString(Key, m_EnglishCultureInfo);
                    if ((sEn != sMsg))
                    {
                        _cSPI.cSPILog.InsertMsg("MELRADEX_Msg " + Key + "=" + sEn.ToString());
                    }
                }
            }
        }
        catch (MissingManifestResourceException ex)
        {
            // Errors are reported only when the shared instance already exists, because
            // MELRADEX_AssertErrAttach would otherwise construct it while messages are still being
            // set up.
            if ((IsSPICommonInitialized))
            {
                SPI_AssertErrAttach(ex, "");
            }
            // A missing resource set will not appear later, so messages are turned off to stop
            // further failing lookups.
            SPI_MsgEnabled = false;
            sMsg = "Undefined Msg: " + Key;
        }
        // No notification that is a problem.
        catch (Exception ex)
        {
            if ((IsSPICommonInitialized))
            {
                SPI_AssertErrAttach(ex, "");
            }
            sMsg = "Undefined Msg: " + Key;
        }
        return sMsg;
    }

    /// <summary> MELRADEX_Msg translates a Message Key to a message of specified culture.
    /// Primeraly used by MELRADEXBase for Sentinel messages and by debugging steps.
    /// Use a language-specific wrapper for to an application specific key to preference the key's system language.
    /// use MELRADEX_Msg() for non-language-specific messages that need to be clear and descriptive.
    /// If ResourceManager is not workable, MELRADEX_MsgEnabled is set False after first usage.</summary>
    /// <param name="Key">Key to message format string in resource file.</param>
    /// <param name="CultureInfo">Preffered language to use to return the message.</param>
    /// <returns>Message=messae format string after making any variable substitutions. </returns>
    /// <remarks></remarks>
    internal static string SPI_Msg(string Key, CultureInfo CultureInfo)
    {
        string sMsg = null;
        try
        {
            var rManager = TextResourceMgr();
            if ((rManager != null))
            {
                // Same flow as the key overload, but the lookup uses the given culture. The
                // English comparison still depends on the current UI culture, not on this
                // argument.
                sMsg = TextResourceMgr().GetString(Key, CultureInfo);
            }
            if ((sMsg == null))
            {
                sMsg = "Undefined Msg: " + Key;
            }
            else
            {
                if (((CultureInfo.CurrentUICulture.Name.StartsWith("en-") == false) && _cSPI != null && cSPI.cSPILog.LogIsActive))
                {
                    string sEn = rManager.GetString(Key, m_EnglishCultureInfo);
                    if ((sEn != sMsg))
                    {
                        _cSPI.cSPILog.InsertMsg("MELRADEX_Msg " + Key + "=" + sEn.ToString());
                    }
                }
            }
        }
        catch (MissingManifestResourceException ex)
        {
            if ((IsSPICommonInitialized))
            {
                SPI_AssertErrAttach(ex, "");
            }
            SPI_MsgEnabled = false;
            sMsg = "Undefined Msg: " + Key;
        }
        // No notification that is a problem.
        catch (Exception ex)
        {
            if ((IsSPICommonInitialized))
            {
                SPI_AssertErrAttach(ex, "");
            }
            sMsg = "Undefined Msg: " + Key;
        }
        return sMsg;
    }

    /// <summary>Alternative Message format using MsgNumbers for a combined English/Native message format.
    /// Limit the parameter arguments to 10 strings. If more are required, a string[] must be used. </summary>
    /// <param name="MsgNumber">Number of the format message.</param>
    /// <param name="Inserts">Optional strings to insert in the message using {0}..{9}.</param>
    /// <returns></returns>
    /// <remarks></remarks>
    internal static string SPI_Msg(int MsgNumber, params string[] Inserts)
    {
        // Starts as "" so the finally block has nothing to log unless an English form was found.
        string sEnMsg = "";
        string sMsg = null;
        try
        {
            ResourceManager rManager = TextResourceMgr();
            if ((rManager != null))
            {
                sMsg = TextResourceMgr().GetString(MsgNumber.ToString());
            }
            if ((sMsg == null))
            {
                sMsg = "Undefined Msg: " + MsgNumber.ToString();
            }
            else
            {
                if (((CultureInfo.CurrentUICulture.Name.StartsWith("en-") == false) && _cSPI != null && cSPI.cSPILog.LogIsActive))
                {
                    sEnMsg = rManager.GetString(MsgNumber.ToString(), m_EnglishCultureInfo);
                }
            }
            // With inserts, a message holding '{' is formatted by position. A message without it
            // gets the inserts added at the end, space separated, e.g. "Done" with "a","b" gives
            // "Done a b".
            if (Inserts.Length > 0)
            {
                if ((sMsg.IndexOf('{') >= 0)) // If native message uses insertion samples
                {
                    sMsg = string.Format(sMsg, Inserts);
                    if (!string.IsNullOrWhiteSpace(sEnMsg))
                    {
                        sEnMsg = string.Format(sEnMsg, Inserts);
                    }
                }
                else // Add the English message inserts onto the end of the native common message
                {
                    sMsg = sMsg + " " + string.Join(" ", Inserts);
                    if (!string.IsNullOrWhiteSpace(sEnMsg))
                    {
                        sEnMsg = sEnMsg + " " + string.Join(" ", Inserts);
                    }
                }
            }
        }
        catch (FormatException)
        {
            // Reached when the text has braces that string.Format rejects. Each "{n}" is then
            // replaced by hand, and any insert with no matching placeholder is added at the end
            // instead of being lost.
            int iInsert = 0;
            string sMsgInserts = "";
            string sEnMsgInserts = "";
            string sInsert = null;
            foreach (string str in Inserts)
            {
                sInsert = sMsg.Replace("{" + iInsert.ToString() + "}", str); // Try the native form of the message first
                if ((sInsert == sMsg))
                {
                    sMsgInserts = sMsgInserts + " " + str;
                }
                else
                {
                    sMsg = sInsert;
                }
                if (!string.IsNullOrWhiteSpace(sEnMsg))
                {
                    sInsert = sEnMsg.Replace("{" + iInsert.ToString() + "}", str);
                    if ((sInsert == sEnMsg))
                    {
                        sEnMsgInserts = sEnMsgInserts + " " + str;
                    }
                    else
                    {
                        sEnMsg = sInsert;
                    }
                }
                iInsert += 1;
            }
            sMsg += sMsgInserts;
            if (!string.IsNullOrWhiteSpace(sEnMsg))
            {
                sEnMsg += sEnMsgInserts;
            }
        }
        // Not much can be done at this point.
        catch (MissingManifestResourceException ex)
        {
            if ((IsSPICommonInitialized))
            {
                SPI_AssertErrAttach(ex, "");
            }
            SPI_MsgEnabled = false;
            sMsg = "Undefined Msg: " + MsgNumber.ToString();
        }
        // Not much can be done at this point. Ignore any exception, send back the error message.
        catch (Exception ex)
        {
            if ((IsSPICommonInitialized))
            {
                SPI_AssertErrAttach(ex, "");
            }
            sMsg = "Undefined Msg: " + MsgNumber.ToString();
        }
        finally
        {
            // Runs on every path, so the English form is logged even after a FormatException was
            // handled.
            if ((!string.IsNullOrWhiteSpace(sEnMsg) && _cSPI != null && cSPI.cSPILog.LogIsActive))
            {
                cSPI.cSPILog.InsertMsg(sEnMsg);
            }
        }
        return sMsg;
    }

    /// <summary>Check that the sign key is what we expect it to be by looking at the dll itself.
    /// If bad, end program since we don't know if dll has been hacked. </summary>
    /// <param name="RaiseError">True to have the routine create an exception instead of returning false.</param>
    /// <returns></returns>
    /// <remarks></remarks>
    internal static bool SPI_MsgToken(ulong Token, bool RaiseError = true)
    {
        {
            // Get the SNK file Public Key used to create this file and compare it with the known SNK file value.
            var withBlock = System.Reflection.Assembly.GetExecutingAssembly().GetName();
            var sByteToken = withBlock.GetPublicKeyToken();
            ulong iToken = 0;
            // Builds the eight-byte public key token into one value, first byte highest. An
            // unsigned assembly gives an empty token, and indexing it throws.
            for (int i = 0; i <= 7; i++)
            {
                iToken = iToken << 8 | sByteToken[i];
            }
            if ((iToken != Token))
            {
                if (RaiseError)
                {
                    throw new ApplicationException("Assembly has invalid signature. ");
                } // RaiseError
                return false;
            }
        }
        return true;
    }

    /// <summary> Return the visible product version, that may be "+" signed when built.
    /// Recorded here, soif assembly location has .exe removed from ProductVersion, when MELRADEX_SetSecurityInfo is called.
    /// on the executable, it will return the true version number of the .exe without "+sha1" at the end.</summary>
    /// <returns>Product version to display or "(Unknown)" on error. </returns>
    internal static string SPI_ProductVersion()
    {
        string MELRADEX_ProductVersionRet;

        try
        {
            // Reads the calling assembly, so the result depends on who calls. The file version
            // below always reads this assembly.
            MELRADEX_ProductVersionRet = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetCallingAssembly().Location).ProductVersion;
            // Only a '+' after the first character counts, e.g. "1.2.3+abc" becomes "1.2.3". A
            // leading '+' is kept.
            int iPlus = MELRADEX_ProductVersionRet.LastIndexOf("+");
            if ((iPlus > 0))
            {
                MELRADEX_ProductVersionRet = MELRADEX_ProductVersionRet.Substring(0, iPlus); // Remove the +sha1 symbol from the public version number
            }
        }
        catch (Exception ex)
        {
            if ((_cSPI != null))
            {
                _cSPI.SPI_ErrAttach(0, "", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
            }
            MELRADEX_ProductVersionRet = "(Unknown)";
        }
        return MELRADEX_ProductVersionRet;
    }

    /// <summary> Return the product "version" as stored in the FileVersion attribute directly
    /// from the MELRADEX dll and not from the MELRADEXBase class _cMELRADEX. </summary>
    /// <returns>On success returns the FileVersion string.
    /// On error returns the empty string.</returns>
    internal static string SPI_AssemblyFileVersion()
    {

        // We are looking at the dlls version here, so we can't call any cMELRADEX methods.
        try
        {
            FileVersionInfo oFVI = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            return oFVI.FileVersion;
        }
        catch (Exception ex)
        {
            if ((_cSPI != null))
            {
                _cSPI.SPI_ErrAttach(0, "", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
            }
            return "";
        }
    }


    /// <summary> Helper method to log errors. </summary>
    /// <param name="Exception">Exception to attach to the MELRADEX_Class SentinelException. Required.</param>
    /// <param name="Desc">Optional descriptive string to insert in message.</param>
    /// <param name="Suffix">Optional attachment to the end of the errors message.  Exception message is automatically placed after it.</param>
    internal static SPIException SPI_AssertErrAttach(Exception Exception, string Desc = "", string Suffix = "")
    {

        // Records the error on the current thread, then reads back the exception that was built
        // from it.
        cSPI.SPI_ErrAttach(0, Desc, false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), Exception, Suffix);
        SPIException ret = cSPI.SPI_ThreadException;

        // Critical or worse flushes buffered log lines from all threads so they are written out if
        // the process ends.
        if (ret.EventSeverity >= SPIBase.EventSeverity.Critical)
        {
            cSPI.cSPILog.FlushBufferedLinesAllThreads();
        }

        return ret;
    }

    /// <summary> Path for MELRADEX for use on executables. Handles release, beta and debug versions correctly. </summary>
    public static string AppPath
    {
        get
        {
            // Computed once and cached. An empty or blank result is looked up again on the next
            // read.
            if ((string.IsNullOrWhiteSpace(_AppPath)))
            {
                _AppPath = cSPI.SPI_GetAppPath();
                // In debug mode, known product ids use a fixed install folder ending in a
                // separator. Other ids keep the path from MELRADEX_GetAppPath.
                if (((cSPI.DebugMode == true)))
                {
                    switch (cSPI.SPI_ProductId)
                    {
                        case SPIBase.ProductIds.SentinelMFT:
                        case SPIBase.ProductIds.SentinelMFTBeta:
                        case SPIBase.ProductIds.SentinelMFTV8:
                        case SPIBase.ProductIds.SentinelMFTBetaV8:
                            _AppPath = @"C:\Program Files (x86)\Northwind Tools\SureSync MFT" + Path.DirectorySeparatorChar;
                            break;
                        case SPIBase.ProductIds.SentinelSureSync:
                        case SPIBase.ProductIds.SentinelSureSyncBeta:
                        case SPIBase.ProductIds.SentinelSureSyncV8:
                        case SPIBase.ProductIds.SentinelSureSyncBetaV8:
                        case SPIBase.ProductIds.SentinelSureAgent:
                            _AppPath = @"C:\Program Files (x86)\Northwind Tools\SureSync 9" + Path.DirectorySeparatorChar;
                            break;
                    }
                }
            }
            return _AppPath;
        }
    }
    private static string _AppPath;
}
