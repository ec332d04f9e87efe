/*
 * Holds process-wide shared state for the application's SPIBase instance and its localized message
 * text. Messages are looked up through a ResourceManager that is found once, under a lock, among
 * the calling assembly's manifest resources. When no such resource exists or one is missing,
 * lookups return "Undefined Msg: " plus the key, and message lookup is marked disabled. For
 * non-English UI cultures with an active log, the en-US text of a message is also written to the
 * SPIBase log. The SPIBase instance is created lazily through cSPI, and failed lookups report
 * errors only when that instance already exists.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Resources;

using LandaRia;

//==============================================================================

internal static class SPIBaseSource
{
    /// <summary>
    /// Guards the one-time search for the text resource so concurrent first lookups do not scan or
    /// assign the manager twice.
    /// </summary>
    private static readonly object m_LockTextResourceMgr = new object();

    private static ResourceManager m_TextResourceMgr;
    /// <summary>
    /// Set after the first search even if it found nothing, so later calls return the cached
    /// (possibly null) manager without scanning again.
    /// </summary>
    private static bool m_MsgInit;

    internal static SPIBase cSPI
    {
        get
        {
            if (_cSPI == null)
            {
                _cSPI = new SPIBase("SPI", SPIBase.ProductIds.SPI, SPI_ProductVersion(), SPI_AssemblyFileVersion(), false);
            }
            return _cSPI;
        }
        // A null value clears the instance, and any value is accepted while none exists; replacing
        // an existing instance with a different one is refused and logged with a stack trace, and
        // assigning the same instance does nothing.
        set
        {
            if (value == null || _cSPI == null)
            {
                _cSPI = value;
            }
            else if (!ReferenceEquals(value, _cSPI))
            {
                _cSPI.cSPILog.InsertMsg(string.Format("Attempt to change instance of SPIBase from Instance={0} to {1} ignored. ",
                                                      _cSPI.InstanceId.ToString(), value.InstanceId.ToString()) +
                                        Environment.NewLine + SPIBase.StackTrace(true, 1), true, true);
            }
        }
    }

    private static SPIBase _cSPI = null;

    internal static bool IsSPICommonInitialized
    {
        get
        {
            return _cSPI != null;
        }
    }

    private static bool m_SPI_MsgEnabled = true;

    /// <summary>
    /// With ForceInit the cached manager is dropped and the resource search runs again; otherwise
    /// only the first call searches.
    /// </summary>
    internal static ResourceManager TextResourceMgr(bool ForceInit = false)
    {
        lock (m_LockTextResourceMgr)
        {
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

            m_MsgInit = true;
            if (m_TextResourceMgr == null)
            {
                // Resources come from the assembly of the code that called this method, so the
                // search depends on where the call originates.
                Assembly CallingAssembly = Assembly.GetCallingAssembly();

                foreach (string strResource in CallingAssembly.GetManifestResourceNames())
                {
                    if (strResource.ToLower().EndsWith(".spitext.resources"))
                    {
                        // The last 10 characters are ".resources", which ResourceManager does not
                        // take as part of its base name; for example "App.SPIText.resources"
                        // becomes "App.SPIText".
                        m_TextResourceMgr = new ResourceManager(strResource.Substring(0, strResource.Length - 10),
                                                                CallingAssembly);
                        break;
                    }
                }
            }
        }

        if (m_TextResourceMgr == null)
        {
            SPI_MsgEnabled = false;
        }
        else
        {
            // This lookup runs outside the lock; because m_MsgInit is already set, its nested
            // TextResourceMgr call returns the cached manager instead of searching again, and a
            // missing resource is handled by SPI_Msg's catch, which disables messages.
            SPI_Msg("xlxll"); //test: Try to lock m_TextResourceMgr
        }

        return m_TextResourceMgr;
    }

    internal static bool SPI_MsgEnabled
    {
        // Reading this property may trigger the resource search, and it reports false from then on
        // if no manager was found.
        get
        {
            if (TextResourceMgr(false) == null)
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

    /// <summary>
    /// Returns the text for Key in the current UI culture, or "Undefined Msg: " plus Key when no
    /// manager exists, the key is absent or the lookup throws.
    /// </summary>
    internal static string SPI_Msg(string Key)
    {
        string strMsg = null;
        try
        {
            ResourceManager objLocMgr = TextResourceMgr(false);
            if (objLocMgr != null)
            {
                //The AssertLogIt call within MissingManifestResourceException may cause the following line to re-enter here.
                strMsg = TextResourceMgr(false).GetString(Key);
            }

            if (strMsg == null)
            {
                strMsg = "Undefined Msg: " + Key;
            }
            else if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-")
                     && _cSPI != null
                     && cSPI.cSPILog.LogIsActive)
            {
                string EnglishMsg = objLocMgr.GetString(Key, m_EnglishCultureInfo);
                if (EnglishMsg != strMsg)
                    _cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + EnglishMsg.ToString(), true, true);
            }
        }
        catch (MissingManifestResourceException MRMEx)
        {
            // The IsSPICommonInitialized check keeps error reporting from creating the SPIBase
            // instance, since SPI_AssertErrAttach reads cSPI, which creates one when none exists.
            if (IsSPICommonInitialized) SPI_AssertErrAttach(MRMEx);
            SPI_MsgEnabled = false;
            strMsg = "Undefined Msg: " + Key;
        }
        catch (Exception ex)
        {
            if (IsSPICommonInitialized) SPI_AssertErrAttach(ex);
            strMsg = "Undefined Msg: " + Key;
        }

        return strMsg;
    }

    /// <summary>
    /// Same lookup as SPI_Msg(string) but for the given culture; the decision to log en-US text
    /// still depends on the current UI culture, not on this argument.
    /// </summary>
    internal static string SPI_Msg(string Key, CultureInfo CultureInfo)
    {
        string strMsg = null;
        try
        {
            ResourceManager objLocMgr = TextResourceMgr(false);
            if (objLocMgr != null)
            {
                //The AssertLogIt call within MissingManifestResourceException may cause the following line to re-enter here.
                strMsg = TextResourceMgr(false).GetString(Key, CultureInfo);
            }

            if (strMsg == null)
            {
                strMsg = "Undefined Msg: " + Key;
            }
            else if (!System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("en-")
                     && _cSPI != null
                     && _cSPI.cSPILog.LogIsActive)
            {
                string EnglishMsg = objLocMgr.GetString(Key, m_EnglishCultureInfo);
                if (EnglishMsg != strMsg)
                    _cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + EnglishMsg.ToString(), true, true);
            }
        }
        catch (MissingManifestResourceException MRMEx)
        {
            if (IsSPICommonInitialized) SPI_AssertErrAttach(MRMEx);
            SPI_MsgEnabled = false;
            strMsg = "Undefined Msg: " + Key;
        }
        catch (Exception ex)
        {
            if (IsSPICommonInitialized) SPI_AssertErrAttach(ex);
            strMsg = "Undefined Msg: " + Key;
        }

        return strMsg;
    }

    /// <summary>
    /// Looks up a message by its number as key and fills in Inserts; the returned text is in the
    /// current UI culture despite the variable name EnglishMsg, while MsgOut holds the en-US copy
    /// only when that copy is to be logged.
    /// </summary>
    internal static string SPI_Msg(int MsgNumber, params string[] Inserts)
    {
        string MsgOut = "";
        string EnglishMsg = null;
        try
        {
            ResourceManager objLocMgr = TextResourceMgr(false);
            if (objLocMgr != null)
            {
                //The AssertLogIt call within MissingManifestResourceException may cause the following line to re-enter here.
                EnglishMsg = TextResourceMgr(false).GetString(MsgNumber.ToString());
            }

            if (EnglishMsg == null)
            {
                EnglishMsg = "Undefined Msg: " + MsgNumber.ToString();
            }
            else if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-")
                     && _cSPI != null
                     && _cSPI.cSPILog.LogIsActive)
            {
                MsgOut = objLocMgr.GetString(MsgNumber.ToString(), m_EnglishCultureInfo);
            }

            // Text containing a brace is formatted with the inserts, for example "Copied {0}
            // files" with "5" gives "Copied 5 files"; text without braces gets the inserts
            // appended after spaces, so "Done" with "a","b" gives "Done a b".
            if (Inserts.Length > 0)
            {
                if (EnglishMsg.IndexOf('{') >= 0)
                {
                    EnglishMsg = string.Format(EnglishMsg, Inserts);
                    if (!string.IsNullOrWhiteSpace(MsgOut))
                        MsgOut = string.Format(MsgOut, Inserts);
                }
                else
                {
                    EnglishMsg += " " + string.Join(" ", Inserts);
                    if (!string.IsNullOrWhiteSpace(MsgOut))
                        MsgOut += " " + string.Join(" ", Inserts);
                }
            }
        }
        catch (FormatException)
        {
            // Reached when string.Format rejects the text; placeholders are then replaced one by
            // one and unmatched inserts are appended, so "{0} of {2}" with "a","b" becomes "a of
            // {2} b".
            int IX = 0;
            string IgnoredInserts = "";
            string IgnoredInsertsL = "";
            string NewMsg = null;
            foreach (string Insert in Inserts)
            {
                NewMsg = EnglishMsg.Replace("{" + IX.ToString() + "}", Insert);
                if (NewMsg == EnglishMsg)
                {
                    IgnoredInserts += " " + Insert;
                }
                else
                {
                    EnglishMsg = NewMsg;
                }

                if (!string.IsNullOrWhiteSpace(MsgOut))
                {
                    NewMsg = MsgOut.Replace("{" + IX.ToString() + "}", Insert);
                    if (NewMsg == MsgOut)
                    {
                        IgnoredInsertsL += " " + Insert;
                    }
                    else
                    {
                        MsgOut = NewMsg;
                    }
                }
                IX += 1;
            }

            EnglishMsg += IgnoredInserts;
            if (!string.IsNullOrWhiteSpace(MsgOut)) MsgOut += IgnoredInsertsL;
        }
        catch (MissingManifestResourceException MRMEx)
        {
            if (IsSPICommonInitialized) SPI_AssertErrAttach(MRMEx);
            SPI_MsgEnabled = false;
            EnglishMsg = "Undefined Msg: " + MsgNumber.ToString();
        }
        catch (Exception ex)
        {
            if (IsSPICommonInitialized) SPI_AssertErrAttach(ex);
            EnglishMsg = "Undefined Msg: " + MsgNumber.ToString();
        }
        finally
        {
            // Runs on every exit path, so the en-US copy is logged even when formatting or lookup
            // failed after it was read.
            if (!string.IsNullOrWhiteSpace(MsgOut)
                && _cSPI != null
                && _cSPI.cSPILog.LogIsActive)
                _cSPI.cSPILog.InsertMsg(MsgOut, true, true);
        }
        return EnglishMsg;
    }

    /// <summary>
    /// Compares Token with the executing assembly's public key token read as one 64-bit number;
    /// failure either throws or returns false depending on RaiseError.
    /// </summary>
    internal static bool SPI_MsgToken(ulong Token, bool RaiseError = true)
    {
        byte[] TokenBytes = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
        ulong ComputedToken = 0;

        for (int I = 0; I <= 7; I++)
        {
            // Shift binds tighter than OR, so the bytes are packed most-significant first: bytes
            // 01 02 03 04 05 06 07 08 give 0x0102030405060708.
            ComputedToken = ComputedToken << 8 | TokenBytes[I];
        }
        if (ComputedToken != Token)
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

    internal static string SPI_ProductVersion()
    {
        string ProductVersion;

        try
        {
            ProductVersion = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;
            // Everything from the last '+' on is dropped; IX > 0 keeps a '+' that stands first in
            // the string.
            int IX = ProductVersion.LastIndexOf("+");
            if (IX > 0)
                ProductVersion = ProductVersion.Substring(0, IX);
        }
        catch (Exception ex)
        {
            // Called from the cSPI getter while no instance exists yet, so in that case the error
            // is not reported and only "(Unknown)" is returned.
            if (_cSPI != null)
                _cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.None, SPIBase.EventCategory.None, ex, "");
            ProductVersion = "(Unknown)";
        }

        return ProductVersion;
    }

    /// <summary>
    /// Returns the file version of the assembly containing this class, or an empty string if it
    /// cannot be read.
    /// </summary>
    internal static string SPI_AssemblyFileVersion()
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }
        catch (Exception ex)
        {
            if (_cSPI != null)
                _cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.None, SPIBase.EventCategory.None, ex, "");

            return "";
        }
    }

    /// <summary>
    /// Unlike the message methods, this always goes through cSPI and so creates the SPIBase
    /// instance if none exists.
    /// </summary>
    internal static SPIException SPI_AssertErrAttach(Exception Exception, string Desc = "",
                                                     string Suffix = "")
    {
        SPIBase SPICommon = cSPI;

        SPICommon.SPI_ErrAttach(0, Desc, false, -1, false, SPIBase.EventSeverity.None, SPIBase.EventCategory.None, Exception, Suffix);

        SPIException SPIException = cSPI.SPI_ThreadException;
        // At FailSafe severity or above, buffered log lines of every thread are flushed so they
        // are written out along with this error.
        if (SPIException.EventSeverity >= SPIBase.EventSeverity.FailSafe)
        {
            cSPI.cSPILog.FlushBufferedLinesAllThreads();
        }

        return SPIException;
    }

    /// <summary>
    /// Used as the reference culture when comparing a localized message with its en-US text for
    /// logging.
    /// </summary>
    private static readonly CultureInfo m_EnglishCultureInfo = new CultureInfo("en-US");

    public static string AppPath
    {
        get
        {
            // The path is fetched once and cached; a blank result is fetched again on the next
            // read.
            if (string.IsNullOrWhiteSpace(_AppPath))
            {
                _AppPath = cSPI.SPI_GetAppPath();

                // In debug mode the path is replaced by a fixed install folder chosen by product
                // id, and product ids not listed keep the path from SPI_GetAppPath.
                if (cSPI.DebugMode)
                {
                    switch (cSPI.SPI_ProductId)
                    {
                        case SPIBase.ProductIds.SPS:
                        case SPIBase.ProductIds.SPI:
                        case SPIBase.ProductIds.MFT:
                            // Debugging install path
                            _AppPath = "C:\\Program Files (x86)\\BravaDor\\SureSync MFT\\";
                            break;

                        case SPIBase.ProductIds.MFTEnt:
                        case SPIBase.ProductIds.SPG:
                        case SPIBase.ProductIds.S360:
                        case SPIBase.ProductIds.SVUpd:
                        case SPIBase.ProductIds.SVUpdMon:
                            // Debugging install path
                            _AppPath = "C:\\Program Files (x86)\\BravaDor\\SureSync 9\\";
                            break;
                    }
                }
            }

            return _AppPath;
        }
    }
    private static string _AppPath;
}

//==============================================================================
