using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using LandaRia;
using SPIStdEnumLib;
using static LandaRia.SPIBase;
using System.Data.Entity;
using System.IO;

/// <summary>
/// Process-wide shared state for the message resources, the SPIBase instance and the cached install
/// path; every member is static.
/// </summary>
static class SPIBaseSource
{
    static readonly Object m_LockTextResourceMgr =  new Object();
    private static bool m_MsgInit;
    private static ResourceManager m_TextResourceMgr;
    private static bool m_SPI_MsgEnabled = true;
    private static SPIBase _cSPI = null;
    private static string _AppPath;

    internal static SPIBase cSPI
    {
                            // 2021-1229-1536-11 statics are defined in SPIBase
        get {
            // Lazily creates a default SPIBase from this assembly's versions the first time one is
            // needed, so callers never get null back.
            if ( _cSPI == null ) // Do not simplify this to "??" operator
            {
                                                                 // SPI is issuing this
                _cSPI = new SPIBase("SPI", SPIBase.ProductIds.NotSet,
                    SPI_ProductVersion(), SPI_AssemblyFileVersion());
            }
            return _cSPI;
        }
        set
        {
            // Only null can reset the instance; once one is set, a different one is logged with a
            // stack trace and dropped, so the first instance stays in use.
            if ( value == null || _cSPI == null ) _cSPI = value;
            else if ( value != _cSPI )
            {
                _cSPI.cSPILog.InsertMsg(string.Format("Attempt to change instance of SPIBase from Instance={0} to {1} ignored. ",
                    _cSPI.InstanceId.ToString(), value.InstanceId.ToString()) + "\r\n" + SPIBase.StackTrace(true), true, true);
                        // keeps the old SPIBase
            }
        }
    }

    internal static bool IsSPICommonInitialized { get { return _cSPI != null; } }

    /// <summary>
    /// Finds the first embedded resource whose name ends in ".spitext.resources" in the calling
    /// assembly, so each caller gets its own text, not this library's.
    /// </summary>
    internal static ResourceManager TextResourceMgr(bool ForceInit = false)
    {
        lock ( m_LockTextResourceMgr ) {
            // After the first call the cached result is returned, even when it is null, unless
            // ForceInit clears it and searches again.
            if ( m_MsgInit ) {
                if ( ForceInit ) m_TextResourceMgr = null;
                else return m_TextResourceMgr;
            }

            m_MsgInit = true;

                        // 2018-0710-1357-12 Do not trust name of specific assembly. Path and Name can be different.
            if ( m_TextResourceMgr == null ) {
                foreach ( var ResourceName in Assembly.GetCallingAssembly().GetManifestResourceNames() )
                {
                    if ( !ResourceName.ToLower().EndsWith(".spitext.resources") ) continue;
                    // Removes the ".resources" suffix, because ResourceManager wants the base
                    // name, for example "X.SPIText.resources" becomes "X.SPIText".
                    m_TextResourceMgr = new ResourceManager(ResourceName.Substring(0, ResourceName.Length - ".resources".Length),
                        Assembly.GetCallingAssembly());
                    // 2021-1101-1152-22 Was Assembly.GetExecutingAssembly() but using this as common so want the callers resources
                            // was not initializing with DLLs
                    break;
                }
            }
        }

                  // 2021-1110-1113-27 caller may initialize twice using different assemblies and rely on fact that first was unsuccessful to
        // use 2nd which was successful
        if ( m_TextResourceMgr == null ) SPI_MsgEnabled = false;
        else SPI_Msg("xlxll"); // hardcoding this string for to get assembly where it resides.


        return m_TextResourceMgr;
    }

        // cannot use 
        // assert( val != null )
        // or may end up in circular call!
    internal static bool SPI_MsgEnabled
    {
        get
        {
            // Reading this property runs the resource lookup; if no resource manager was found,
            // messages stay disabled even if they were enabled before.
            if ( TextResourceMgr() == null ) m_SPI_MsgEnabled = false;
            return m_SPI_MsgEnabled;
        }
        set
        {
            m_SPI_MsgEnabled = value;
        }
    }

    private static readonly System.Globalization.CultureInfo m_EnglishCultureInfo = new CultureInfo( "en-US" );

    /// <summary>
    /// Returns the localized text for Key, or "Undefined Msg: " plus the key when it is missing or
    /// the lookup throws; it never returns null.
    /// </summary>
    internal static String SPI_Msg(String Key)
    {
        String Msg = null;
        try {
            var rs = TextResourceMgr();
            if ( rs != null ) {
                        Msg = TextResourceMgr().GetString(
                        Key);
                        // first tries using enviromnet language
            }
                        // Keys cannot contain white space
            if ( Msg == null ) Msg = "Undefined Msg: " + Key;
            else {
                                // if we are running in non-English, see if synthetic English translation
                                // is different and if so log it.
                if ( !CultureInfo.CurrentUICulture.Name.StartsWith(m_EnglishCultureInfo.Name.Substring(0, 3)) && IsSPICommonInitialized && cSPI.cSPILog.LogIsActive ) {
                    var MsgEnglish = rs.GetString(Key, m_EnglishCultureInfo);
                    if ( MsgEnglish != Msg ) _cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + MsgEnglish.ToString(), true);
                }
            }
        }
        catch ( System.Resources.MissingManifestResourceException Exception) {
            if ( IsSPICommonInitialized ) SPI_AssertErrAttach(Exception);
            // A missing manifest resource turns messages off so that later calls do not keep
            // failing the same way.
            SPI_MsgEnabled = false;
                        // we disable future calls to this method to prevent an endless loop
            Msg = "Undefined Msg: " + (Key);
        }
        catch ( Exception Exception ) {
            if ( IsSPICommonInitialized ) SPI_AssertErrAttach(Exception);
            Msg = "Undefined Msg: " + (Key);
        }
            return Msg;
    }

    /// <summary>
    /// Same as the overload above, but looks up the text in the given culture, not the thread's UI
    /// culture.
    /// </summary>
    internal static String SPI_Msg(String Key, CultureInfo CultureInfo)
    {
        String Msg = null;
        try {
            var rs = TextResourceMgr();
            if ( rs != null ) {
                        Msg = rs.GetString(
                        Key, CultureInfo);
                        // ignores culture set on thread and up and goes to process startup
            }
                        // Keys cannot contain white space
            if ( Msg == null ) Msg = "Undefined Msg: " + Key;
            else {
                                // if we are running in non-English, see if synthetic English translation
                                // is different and if so log it.
                if ( !CultureInfo.CurrentUICulture.Name.StartsWith("en-")
                    && IsSPICommonInitialized && cSPI.cSPILog.LogIsActive ) {
                    var MsgEnglish = rs.GetString(Key, m_EnglishCultureInfo);
                    if ( MsgEnglish != Msg ) _cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + MsgEnglish.ToString(), true);
                }
            }
        }
        catch ( System.Resources.MissingManifestResourceException Exception ) {
            // Changed 2018-0828-1156-36 from AssertMsg() to SPI_AssertErrAttach to install new thread exception on Sysdeps,
            // and because Assert() logged and now Attach() logs.
            if ( IsSPICommonInitialized ) SPI_AssertErrAttach(Exception);
            SPI_MsgEnabled = false;
                        // we disable future calls to this method to prevent an endless loop
            Msg = "Undefined Msg: " + (Key);
        }
        catch ( Exception Exception  )
        {
            if ( IsSPICommonInitialized ) SPI_AssertErrAttach(Exception);
            Msg = "Undefined Msg: " + (Key);
        }
        return Msg;
    }

    /// <summary>
    /// Message by number: a text with "{" gets the inserts formatted into it; otherwise the inserts
    /// are appended with spaces, for example "Copy failed" with "a.txt" gives "Copy failed a.txt".
    /// </summary>
    internal static String SPI_Msg(Int32 MsgNumber, params String[] Inserts)
    {
        String MsgLog = "";
        String Msg = "";
        try {
            var rs = TextResourceMgr();
            if ( rs != null ) {
                        Msg = TextResourceMgr().GetString(MsgNumber.ToString());
                        // first tries using enviromnet language
            }
                        // Keys cannot contain white space
            if ( Msg == null ) Msg = "Undefined Msg: " + (MsgNumber.ToString());
            else {
                                // if we are running in non-English, see if synthetic English translation
                                // is different and if so log it.
                if ( !CultureInfo.CurrentUICulture.Name.StartsWith("en-")
                    && IsSPICommonInitialized && cSPI.cSPILog.LogIsActive ) {
                    // Holds the en-US text to log; when it stays empty, nothing is written to the
                    // log in the finally block.
                    MsgLog = rs.GetString(MsgNumber.ToString(), m_EnglishCultureInfo);
                            // 2021-1110-1448-10 SPI seems to be constantly accessing the TextResourceMgr() so made it workk off cached item.
                }
            }
            if ( Inserts.Length > 0 ) {
                                        // allow message to use inserts or just append them if he does not know what he wants.
                if ( Msg.IndexOf('{') >= 0 ) {
                    Msg = String.Format(Msg, Inserts);
                    if ( !String.IsNullOrWhiteSpace(MsgLog) )
                    {
                        MsgLog = String.Format(MsgLog, Inserts);
                    }
                }
                else
                {
					Msg = Msg +  " " + String.Join(" ", Inserts);
                    if ( !String.IsNullOrWhiteSpace(MsgLog) ) {
                        MsgLog = MsgLog +  " " + String.Join(" ", Inserts);
                    }
                }
            }
        }
        catch ( System.FormatException )
        {
            // Bad placeholders make String.Format throw, so each "{n}" is replaced one at a time;
            // inserts with no matching placeholder are gathered and appended at the end.
            var n = 0;
            var MsgErr = "";
            String Msg2 = null;
            foreach(var Insert in Inserts )
            {
                Msg2 = Msg.Replace("{" + n.ToString() + "}", Insert);
                        // In case Let us know if valid message had zero inserts?
                if ( Msg2 == Msg ) MsgErr = MsgErr +  " " + Msg2;
                else Msg = Msg2;

                if ( !String.IsNullOrWhiteSpace(MsgLog) )
                {
                    Msg2 = MsgLog.Replace("{" + n.ToString() + "}", Insert);
                            // In case Let us know if valid message had zero inserts?
                    if ( Msg2 == MsgLog ) MsgErr = MsgErr +  " " + Msg2;
                    else MsgLog = Msg2;
                }
                ++n;
            }
			Msg = Msg + MsgErr;
            if ( !string.IsNullOrWhiteSpace(MsgLog) )  MsgLog = MsgLog + MsgErr;
        }
        catch ( System.Resources.MissingManifestResourceException Exception )
		{
            if ( IsSPICommonInitialized ) SPI_AssertErrAttach(Exception);
            SPI_MsgEnabled = false;
                        // we disable future calls to this method to prevent an endless loop
            Msg = "Undefined Msg: " + (MsgNumber.ToString());
        }
        catch ( Exception Exception  )
        {
            if ( IsSPICommonInitialized ) SPI_AssertErrAttach(Exception);

            Msg = "Undefined Msg: " + (MsgNumber.ToString());
        }
        finally
        {
            // Runs on every path, so the English text is logged even when formatting needed the
            // fallback.
            if ( !string.IsNullOrWhiteSpace(MsgLog) )
            {
               if ( _cSPI != null && _cSPI.cSPILog.LogIsActive ) _cSPI.cSPILog.InsertMsg(MsgLog, true, true);
            }
        }
        return Msg;
    }

	
	/// <summary>
	/// Packs the first 8 bytes of this assembly's public key token big-endian into a UInt64 and
	/// compares it with Token; an unsigned assembly gives no token bytes, so indexing them throws.
	/// </summary>
	internal static Boolean SPI_MsgToken(UInt64 Token, Boolean RaiseError = true)
	{
		var Pt = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
		UInt64 PtToken = 0;
		for ( var ixPt = 0; ixPt <= 7; ++ixPt ) PtToken = (PtToken << 8) |  (UInt64)Pt[ixPt];
		if ( PtToken != Token ) {
			if ( RaiseError ) throw new System.ApplicationException("Assembly has invalid signature. ");
			else return false;
		}
		return true;

	}

    /// <summary>
    /// Anything from the last "+" onward is removed, for example "9.1.0+abc" becomes "9.1.0"; a "+"
    /// at index 0 is kept.
    /// </summary>
    internal static String SPI_ProductVersion()
    {
        String ProductVersion;
        try {
			ProductVersion = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;
						// 2016-1013-1606-42 This changed after "+" was added to the scheme
						// so will just remove anything after the + if there, since it appears it is either there or not there.
			var ix = ProductVersion.LastIndexOf("+");
			if ( ix > 0 ) ProductVersion = ProductVersion.Substring(0, ix);
        }
        catch (Exception Exception )
        {
			// although there is reentrancy issues with this, these should not occur in this calling scenario.
			if (_cSPI != null ) _cSPI.SPI_ErrAttach(0, "", false, -1, false, EventSeverity.None, EventCategory.None, Exception,"");
            // Errors are reported only once an instance exists, so version lookup done while the
            // first instance is being created cannot call back into cSPI.
            ProductVersion = "(Unknown)";
        }
        return ProductVersion;
    }

    /// <summary>
    /// Reads this library's own file version, while SPI_ProductVersion reads the calling assembly's
    /// version.
    /// </summary>
    internal static String SPI_AssemblyFileVersion()
    {
        try {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }
        catch (Exception Exception )
        {
			// although there is reentrancy issues with this, these should not occur in this calling scenario.
			if (_cSPI != null ) _cSPI.SPI_ErrAttach(0, "", false, -1, false, EventSeverity.None, EventCategory.None, Exception, "");
                        return "";
        }
    }

    /// <summary>
    /// Records the exception on cSPI and returns the thread's exception object; ErrImportant or
    /// higher flushes the buffered log lines of all threads right away.
    /// </summary>
    internal static LandaRia.SPIException SPI_AssertErrAttach( System.Exception Exception, String Desc = "", String Suffix="" )
    {
        cSPI.SPI_ErrAttach(0, Desc, false, -1, false, EventSeverity.None, EventCategory.None, Exception, Suffix );
        var ErrObj = cSPI.SPI_ThreadException;
        if ( ErrObj.EventSeverity >= EventSeverity.ErrImportant)  cSPI.cSPILog.FlushBufferedLinesAllThreads();
        return ErrObj;
    }

    // 2018-0328-1408-28 moved from WorkQueue

    static public string AppPath
    {
        get {
            // Computed once and cached; a blank result is looked up again on the next read.
            if ( string.IsNullOrWhiteSpace(_AppPath) ) {
                _AppPath = cSPI.SPI_GetAppPath();

                        // 2018-0118-1823-38 Development Testing Support: Even though binaries may be deployed in Debug mode,
                        // this forces debug derived code to use prod path.
                        if ( cSPI.DebugMode ) {
                    switch ( cSPI.SPI_ProductId ) {
                        case ProductIds.MFT:
                        case ProductIds.MFTSvc:
                        case ProductIds.MFTHub:
                        case ProductIds.MFTAgent:
                            _AppPath = @"C:\Program Files (x86)\BravaDor\SureSync MFT\";
                            break;
                        case ProductIds.SureSync:
                        case ProductIds.MonTrayNt:
                        case ProductIds.ServiceNt:
                        case ProductIds.Tsvrnt:
                        case ProductIds.Twcmdnt:
                            _AppPath = @"C:\Program Files (x86)\BravaDor\SureSync 9\";
                            break; }
                }
            }
            return _AppPath; }
    }
}                   
