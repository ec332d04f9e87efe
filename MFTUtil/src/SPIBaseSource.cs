using LandaRia;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using static LandaRia.SPIBase;

/// <summary>
/// MFTUtil code that references SPI base library code creates implicit dependencies that are difficult to locate, 
/// so related class constructors and methods were moved here to become explicit dependencies.
/// It derives from SPIBase so that the callers' SPIBaseSource.EventSeverity and the like name SPIBase's own; it is never instantiated.
/// </summary>
internal class SPIBaseSource : SPIBase
{
    private SPIBaseSource() : base(null, default(SPIBase.ProductIds), null, null) { }
    /// <summary>
    /// Guards the one-time search for the message resources; a forced rebuild takes the same lock.
    /// </summary>
    private readonly static object m_LockTextResourceMgr = new object();

    /// <summary>
    /// Display messages from the globalized resx file.
    /// </summary>
    internal static ResourceManager TextResourceMgr(bool ForceInit=false)
    {
        lock (m_LockTextResourceMgr)
        {
            // After the first call the cached manager is returned as is, even when none was found.
            // A missing resource is searched for again only with ForceInit.
            if (m_MsgInit)
            {
                if (ForceInit)
                    m_TextResourceMgr = null;
                else
                    return m_TextResourceMgr;
            }

            // Set before the manager is built, so the SPI_Msg call below, which calls back into
            // this method, gets the cached value instead of searching again.
            m_MsgInit = true;
            if (m_TextResourceMgr == null)
            {
                // Looks in the assembly of the immediate caller. Only the first resource name
                // ending in ".spitext.resources", in any letter case, is used. ".resources" is 10
                // characters, so "MFTUtil.SPIText.resources" gives the base name
                // "MFTUtil.SPIText".
                string[] Text = Assembly.GetCallingAssembly().GetManifestResourceNames();
                foreach (string item in Text)
                    if (item.ToLower().EndsWith(".spitext.resources"))
                    {
                        // The constructor takes the base name, so cut off the resx part.
                        m_TextResourceMgr = new ResourceManager(item.Substring(0, item.Length - 10), Assembly.GetCallingAssembly());
                        break;
                    }
            }
        }

        // Without a manager, messages are marked unavailable through the setter, which does not
        // call back into this method.
        if (m_TextResourceMgr == null)
            SPI_MsgEnabled = false;
        else
            SPI_Msg("xlxll");

        return m_TextResourceMgr;
    }

    /// <summary>
    /// Whether globalized messages are available.
    /// </summary>
    private static bool m_SPI_MsgEnabled = true;
    /// <summary>
    /// Reading this property starts the resource search. Once no manager is found, the value stays
    /// false until it is set again.
    /// </summary>
    internal static bool SPI_MsgEnabled
    {
        get
        {
            if (TextResourceMgr() == null)
                m_SPI_MsgEnabled = false;
            return m_SPI_MsgEnabled;
        }
        set => m_SPI_MsgEnabled = value;
    }

    private readonly static CultureInfo m_EnglishCultureInfo = new CultureInfo("en-US");
    /// <summary>
    /// Get a message from globalized messages datafile.
    /// </summary>
    internal static string SPI_Msg(string Key)
    {
        // Never returns null: a missing key or manager gives "Undefined Msg: " followed by the
        // key.
        string s = null;
        try
        {
            var rm = TextResourceMgr();
            if (rm != null)
                s = TextResourceMgr().GetString(Key);
            if (s == null)
                s = "Undefined Msg: " + Key;
            else if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-") && (_cSPI != null) && cSPI.cSPILog.LogIsActive)
            {
                // For a non-English UI culture with an active log, the English text is also logged
                // when it differs, so the trace reads in English.
                string se = rm.GetString(Key, m_EnglishCultureInfo);
                if (se != s)
                {
                    _cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + se, true, true);
                }
            }
        }
        catch (MissingManifestResourceException err)
        {
            // Errors are attached only when the shared instance already exists, so a message
            // lookup never creates it.
            if (IsSPICommonInitialized)
                SPI_AssertErrAttach(err);
            // A missing resource file marks messages unavailable; other errors leave the flag
            // unchanged.
            SPI_MsgEnabled = false;
            s = "Undefined Msg: " + Key;
        }
        catch (Exception err)
        {
            if (IsSPICommonInitialized)
                SPI_AssertErrAttach(err);
            s = "Undefined Msg: " + Key;
        }
        return s;
    }

    /// <summary>
    /// Get a message from globalized messages datafile.
    /// </summary>
    /// <param name="CultureInfo">Localization culture.</param>
    internal static string SPI_Msg(string Key, CultureInfo CultureInfo)
    {
        string s = null;
        try
        {
            var rm = TextResourceMgr();
            if (rm!=null)
                s = TextResourceMgr().GetString(Key, CultureInfo);
            if (s == null)
                s = "Undefined Msg: " + Key;
            else if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-") && (_cSPI!=null) && _cSPI.cSPILog.LogIsActive)
            {
                // The English copy is compared and logged only when the thread's UI culture is not
                // English, whatever culture was requested.
                string se = rm.GetString(Key, m_EnglishCultureInfo);
                if (se != s)
                {
                    _cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + se, true, true);
                }
            }

        }
        catch (MissingManifestResourceException err)
        {
            if (IsSPICommonInitialized)
                SPI_AssertErrAttach(err);
            SPI_MsgEnabled = false;
            s = "Undefined Msg: " + Key;
        }
        catch (Exception err)
        {
            if (IsSPICommonInitialized)
                SPI_AssertErrAttach(err);
            s = "Undefined Msg: " + Key;
        }
        return s;
    }

    /// <summary>
    /// Get a message from globalized messages datafile, and insert up to 10 values into the message.
    /// </summary>
    /// <param name="MsgNumber">The message to retrieve, containing place markers for Inserts.</param>
    /// <param name="Inserts">Variables for place markers defined in the message, e.g. {0}, {1}, {2}, ...</param>
    /// <returns>The message.</returns>
    internal static string SPI_Msg(int MsgNumber, params string[] Inserts)
    {
        string EnglishMessage = "";
        string s = null;
        try
        {
            // The key is the number as text, e.g. 1234 looks up "1234".
            var rm = TextResourceMgr();
            if (rm != null)
                s = TextResourceMgr().GetString(MsgNumber.ToString());
            if (s == null)
                s = "Undefined Msg: " + MsgNumber.ToString();
            else if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-") && (_cSPI != null) && _cSPI.cSPILog.LogIsActive)
            {
                EnglishMessage = rm.GetString(MsgNumber.ToString(), m_EnglishCultureInfo);
            }

            // Messages with placeholders are formatted. Others get the inserts appended, e.g.
            // "Copy failed" with "a" and "b" gives "Copy failed a b".
            if (Inserts.Length > 0)
            {
                if (s.IndexOf('{') >= 0)
                {
                    s = string.Format(s, Inserts);
                    if (!string.IsNullOrWhiteSpace(EnglishMessage))
                        EnglishMessage = string.Format(EnglishMessage, Inserts);
                }
                else
                {
                    s = s + " " + string.Join(" ", Inserts);
                    if (!string.IsNullOrWhiteSpace(EnglishMessage))
                        EnglishMessage = EnglishMessage + " " + string.Join(" ", Inserts);
                }
            }
        }
        catch (FormatException)
        {
            // string.Format throws when a placeholder is malformed or has no matching insert. Each
            // {k} is then replaced literally, in order.
            int k = 0;
            string mark = "";
            string markE = "";
            string r = null;
            foreach (string iv in Inserts)
            {
                r = s.Replace("{" + k.ToString() + "}", iv);
                if ((r == s))
                    mark = mark + " " + iv;
                else
                    s = r;
                if (!string.IsNullOrWhiteSpace(EnglishMessage))
                {
                    r = EnglishMessage.Replace("{" + k.ToString() + "}", iv);
                    if ((r == EnglishMessage))
                        markE = markE + " " + iv;
                    else
                        EnglishMessage = r;
                }
                k = k + 1;
            }
            s = s + mark;
            if (!string.IsNullOrWhiteSpace(EnglishMessage))
                EnglishMessage = EnglishMessage + markE;
        }
        catch (MissingManifestResourceException err)
        {
            if (IsSPICommonInitialized)
                SPI_AssertErrAttach(err);
            SPI_MsgEnabled = false;
            s = "Undefined Msg: " + MsgNumber.ToString();
        }
        catch (Exception err)
        {
            if (IsSPICommonInitialized)
                SPI_AssertErrAttach(err);
            s = "Undefined Msg: " + MsgNumber.ToString();
        }
        finally
        {
            // Runs on every path, so the English text, already filled in, reaches the log even
            // after an error.
            if ((!string.IsNullOrWhiteSpace(EnglishMessage)) && (_cSPI != null) && _cSPI.cSPILog.LogIsActive)
            {
                _cSPI.cSPILog.InsertMsg(EnglishMessage, true, true);
            }
        }


        return s;
    }

    /// <summary>
    /// Shared common methods and services instance, created on first use.
    /// </summary>
    private static SPIBase _cSPI = null;
    internal static SPIBase cSPI
    {
        get
        {
            // Created on first use. The constructor arguments call SPI_ProductVersion and
            // SPI_AssemblyFileVersion before _cSPI is assigned.
            if (_cSPI == null)
            {
                _cSPI = new SPIBase("SPI",
                    SPIBase.ProductIds.UndefinedProgramId,
                    SPI_ProductVersion(),
                    SPI_AssemblyFileVersion(),
                    false,
                    SPIBase.SPIProgramIds.UndefinedProgram);
            }
            return _cSPI;
        }
        set
        {
            // Null clears the instance, and the first instance is accepted. A different one after
            // that is ignored and logged with the caller's stack.
            if ((value == null) || (_cSPI == null))
                _cSPI = value;
            else if (value != _cSPI)
                _cSPI.cSPILog.InsertMsg(
                    "Attempt to change instance of SPIBase from Instance=" + _cSPI.InstanceId.ToString() + " to "
                    + value.InstanceId.ToString() + " ignored. " + Environment.NewLine + SPIBase.StackTrace(true, 1), true, true);
        }
    }

    /// <summary>
    /// Provide a way to avoid errors by other code that calls <see cref="cSPI"/> expecting a common methods and services raiser to 
    /// have already been created.  Using this property also avoids creating a common methods and services raiser before its time.
    /// </summary>
    internal static bool IsSPICommonInitialized
    {
        get => _cSPI != null;
    }


    private static bool m_MsgInit = false;

    /// <summary>
    /// Resource manager for the assembly.
    /// </summary>
    private static ResourceManager m_TextResourceMgr = null;

    /// <summary>
    /// Verify that the .Net framework assigns the same token given by signing utility.
    /// </summary>
    internal static bool SPI_MsgToken(UInt64 Token, bool RaiseError = true)
    {

        // Folds the 8-byte public key token into a ulong, first byte highest: bytes 01 02 ... 08
        // give 0x0102030405060708. Needs all 8 bytes to be present.
        byte[] T = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
        ulong R = 0;
        for (int k = 0; k <= 7; k++)
            R = (R << 8) | (T[k]);
        if (R != Token)
        {
            if (RaiseError)
                throw new ApplicationException("Assembly has invalid signature. ");
            else
                return false;
        }

        return true;
    }


    /// <summary>
    /// Get the semantic version for this assembly, which may have an appended updated date stamp, such as "
    /// 2021.09.01.164715+190".  Only the portion before the "+" is returned, in this case 2021.09.01.164715.
    /// </summary>
    internal static string SPI_ProductVersion()
    {
        string v;
        try
        {

            v = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;
            // k > 0 leaves the text whole when "+" is absent or comes first.
            int k = v.LastIndexOf("+");
            if (k > 0)
                v = v.Substring(0, k);
        }
        catch (Exception err)
        {
            // Uses _cSPI, not cSPI. The cSPI getter calls this method while creating the instance,
            // so going through it would recurse.
            if (_cSPI != null)
                _cSPI.SPI_ErrAttach(0, "", false, -1, false,
                    SPIBase.EventSeverity.NoSeverity, SPIBase.EventCategory.NoErr, err, "");
            v = "(Unknown)";
        }

        return v;
    }

    /// <summary>
    /// Get the assembly/dll file version.
    /// </summary>
    /// <returns>Value written to the assembly when it's created.  If no file version was set,
    /// the product version will be the value returned. </returns>
    internal static string SPI_AssemblyFileVersion()
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }
        catch (Exception err)
        {
            // As in SPI_ProductVersion, errors are reported only through an existing instance. On
            // failure an empty string is returned.
            if (_cSPI != null)
                _cSPI.SPI_ErrAttach(0, "", false, -1, false,
                    SPIBase.EventSeverity.NoSeverity, SPIBase.EventCategory.NoErr, err, "");
            return "";
        }
    }

    /// <summary>
    /// Provides a method for every source module or class to attach exceptions to the SPI Exception object without
    /// referencing its own module name or attempting to determine order of initialization of static SPIBase objects,
    /// and a way to assert the event and flush the log only when it has already been initialized.
    /// </summary>
    internal static SPIException SPI_AssertErrAttach(Exception Exception, string Desc = "", string Suffix = "")
    {
        // Creates the shared instance if it does not exist yet.
        cSPI.SPI_ErrAttach(0, Desc, false, -1, false,
            SPIBase.EventSeverity.NoSeverity, SPIBase.EventCategory.NoErr, Exception, Suffix);
        var e = cSPI.SPI_ThreadException;
        // At Fatal severity or above, buffered lines of all threads are written out before
        // returning.
        if (e.EventSeverity >= SPIBase.EventSeverity.Fatal)
            cSPI.cSPILog.FlushBufferedLinesAllThreads();
        return e;
    }

    private static string _AppPath;
    /// <summary>
    /// The application folder; in debug mode, the install folder of the product.
    /// </summary>
    public static string AppPath
    {
        get
        {
            // Cached once it holds text; a blank result is fetched again on the next read.
            if (string.IsNullOrWhiteSpace(_AppPath))
            {
                _AppPath = cSPI.SPI_GetAppPath();
                // In debug mode the listed product ids get a fixed install folder, and any other
                // id keeps the path from SPI_GetAppPath. Callers append file names directly, so
                // these values end in a backslash.
                if (SPIBaseSource.cSPI.DebugMode)
                {
                    switch (SPIBaseSource.cSPI.SPI_ProductId)
                    {
                        case ProductIds.uSQLSynchronization:
                        case ProductIds.RemoteAuth_SS9:
                        case ProductIds.SecureTransactionFT_MFT:
                            _AppPath = @"C:\Program Files (x86)\Northwind Tools\SureSync MFT\";
                            break;
                        case ProductIds.SPIETServer:
                        case ProductIds.SPIETAgent:
                        case ProductIds.SPITS_AD:
                        case ProductIds.SPITS_Computers:
                        case ProductIds.SPI_ActiveMQServer:
                            _AppPath = @"C:\Program Files (x86)\Northwind Tools\SureSync 9\";
                            break;
                    }
                }
            }
            return _AppPath;
        }
    }
}
