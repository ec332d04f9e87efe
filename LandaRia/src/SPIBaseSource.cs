using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Resources;
using LandaRia;
using SPIStdEnumLib;

namespace LandaRia
{
  /// <summary>
  /// Lazily creates and holds the single shared SPIBase, the text resource manager and the install
  /// path for the calling assemblies.
  /// </summary>
  internal static class SPIBaseSource
  {
    private static ResourceManager m_TextResourceMgr;
    private static bool m_MsgInit;
    private static SPIBase _cSPI = null;

    internal static SPIBase cSPI
    {
      get
      {
        if (_cSPI == null)
        {
          // If SPIBase has not been setup during program initiation, set it up using the current thread ID, product & product assemblie names & versions.
          _cSPI = new SPIBase("SPI", default(SPIBase.ProductIds), SPI_ProductVersion(), SPI_AssemblyFileVersion(), false, default(SPIBase.SPIProgramIds));
          // Note that the SPI version format differs from the Product version format.
          // SPI version format: SPIProductFilterVersion SPIMajorVersion.SPIMinorVersion.SPIBuild
          // Product version format: Major.Minor.Build.Revision
        }
        return _cSPI;
      }

      set
      {

        // If first time always set; otherwise, only set if matches current value to avoid unintended instantiation by some assembly.
        if (value == null || _cSPI == null)
        {
          _cSPI = value;
        }
        else if (!ReferenceEquals(value, _cSPI))
        {
          LandaRia.SPILog cLog = _cSPI.cSPILog;
          cLog.InsertMsg(string.Format("Attempt to change instance of SPIBase from Instance={0} to {1} ignored. ", _cSPI.InstanceId.ToString(), value.InstanceId.ToString()) + Environment.NewLine + SPIBase.StackTrace(true, 1), true, true);
        }
      }
    }

    internal static bool IsSPICommonInitialized
    {
      get
      {
        return _cSPI != null;
      }
    }


    /// <summary>
    /// Returns the text resource manager, locating it once from the calling assembly's manifest
    /// resources. Returns null when no resource ending in ".spitext.resources" exists, and messages
    /// are then disabled.
    /// </summary>
    internal static ResourceManager TextResourceMgr(bool ForceInit = false)
    {
      lock (m_LockTextResourceMgr)
      {
        // Attempt to get resource text only once, to avoid performance overhead.

        // !!! IMPORTANT: Do NOT use any other SPI methods to create log lines within this method, as that would include additional msgs. 
        // Any additional Msgs would potially return a different resource manager from that expected as this function could be called through a reentrant call.

        if (m_MsgInit)
        {
          // ForceInit discards the cached manager so the resource search runs again; without it
          // every later call returns the first result, even a null one.
          if (ForceInit)
          {
            m_TextResourceMgr = null;
          }
          else
          {
            return m_TextResourceMgr;
          }

        }

        // Set before the search so that a reentrant call returns the cached value instead of loading
        // a second resource set.
        m_MsgInit = true;  // Ensure that we do not attempt to initialize again, to avoid another resource bundle being loaded and obliterating previously loaded assembly.

        // Create new resource manager & set it to English with US locale.
        if (m_TextResourceMgr == null)
        {
          // GetCallingAssembly is evaluated here and again in the constructor below; both must
          // resolve to the same assembly for the base name to match its resources.
          foreach (var m_RM in Assembly.GetCallingAssembly().GetManifestResourceNames())
          {

            // List of available cultures: https://learn.microsoft.com/en-us/dotnet/api/system.globalization.cultureinfo.getcultures?view=net-7.0#system-globalization-cultureinfo-getcultures(system-globalization-culturetypes)

            // Specific cultures begin with something like en-US, uz-Cryl-UZ  ".spitext.fr-FR.resources"
            // Neutral cultures begin with just en, uz-Cryl   ".spitext.fr.resources"

            // The resource files generally have an entry with the last 3 parts as the resources part 
            // suffix like fr-FR.resources, fr.resources, fr-CA.resources, es-ES.resources, es.resources, en-US.resources

            if (m_RM.ToLower().EndsWith(".spitext.resources"))
            {
              // Create Resource Manager to deal with SPITextXX.resourceds files that are part of EXE assembly.
              // Format of m_RM as stored in assembly can differ between environments running so we need to handle that by not assuming the namespace of the main MFTWPFLib progid.

              // Because there is a potential for reentrance (due to this function performing some functions), need to store result into local object first.

              m_TextResourceMgr = new ResourceManager(m_RM.Substring(0, m_RM.Length - 10), Assembly.GetCallingAssembly());
              // Only the first matching resource is used. The Substring drops the 10 characters of
              // ".resources", so "X.spitext.resources" becomes base name "X.spitext".
              break;
            }
          }
        }
      }

      // Always test item which also does set of m_TextResourceMgr to a valid object.
      if (m_TextResourceMgr == null)
      {
        // This runs outside the lock, so the property setter only stores the flag and must not call
        // back into this method.
        SPI_MsgEnabled = false;
      }
      else
      {
        // Looks up a key that is not expected to exist, only to run SPI_Msg once after a manager has
        // been found; the returned text is discarded.
        SPI_Msg("xlxll"); // Alas but a dirty trick because SPI_Msg depends on TextResourceMgr() being called and if there, etc. but it enables it to be active so set to false in SPI_Msg.
      }

      return m_TextResourceMgr;
    }

    private static readonly object m_LockTextResourceMgr = new object();

    private static bool m_SPI_MsgEnabled = true;

    private static readonly CultureInfo m_EnglishCultureInfo = new CultureInfo("en-US");

    internal static bool SPI_MsgEnabled
    {
      get
      {
        // Reading the flag forces resource initialization, so a missing resource manager always
        // reads as disabled even after it was set to true.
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

    /// <summary>
    /// Returns the text for Key in the current UI culture, or "Undefined Msg: Key" when there is no
    /// manager, no entry or a lookup failure. It never throws.
    /// </summary>
    internal static string SPI_Msg(string Key)
    {
      // Make sure TextResourceMgr has been initialized if not already.
      // This return TextResourceMgr as well. If not able to initialize, disable messages.
      // Example: TextResourceMgr().GetString(Key2) 

      string ret = null;
      try
      {
        // Try to get the English text in all cases which is also held as part of the build as the fall back message in cse we do not have a translated variant.
        ResourceManager TRM = TextResourceMgr();
        if (TRM != null)
        {
          ret = TextResourceMgr().GetString(Key);
        }

        if (ret == null)
        {
          ret = "Undefined Msg: " + Key;
        }
        else
        {

          // If our current culture is not English-US and we are logging English-US entries then log the English equivalent.
          if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-"))
          {
            // The English form is written to the log only when the UI culture is not "en-*", the log
            // is active and the text differs from the translated text.
            if (_cSPI != null && cSPI.cSPILog.LogIsActive)
            {

              // Fetch english / native msg text to also show in log file.
              string EnglishMsg = TRM.GetString(Key, m_EnglishCultureInfo);

              if (EnglishMsg != ret)
              {
                _cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + EnglishMsg.ToString(), true, true);
              }
            }
          }
        }
      }
      // Catch case of missing assemblies. Do not attempt SPI_AssertErrAttach if SPI has not been initialized from SPI_MsgEnabled where it is not initialized.
      catch (MissingManifestResourceException Ex)
      {
        // A missing resource assembly disables every later message lookup, not just this key.
        if (IsSPICommonInitialized)
        {
          SPI_AssertErrAttach(Ex);
        }
        SPI_MsgEnabled = false;
        ret = "Undefined Msg: " + Key;
      }
      catch (Exception Ex)
      {

        if (IsSPICommonInitialized)
        {
          SPI_AssertErrAttach(Ex);
        }
        ret = "Undefined Msg: " + Key;
      }
      return ret;
    }

    /// <summary>
    /// Same as SPI_Msg(Key), except the lookup uses the given culture. The English log comparison
    /// still depends on the current UI culture, not on the culture passed in.
    /// </summary>
    internal static string SPI_Msg(string Key, CultureInfo CultureInfo)
    {

      string ret = null;
      try
      {

        ResourceManager TRM = TextResourceMgr();
        if (TRM != null)
        {
          ret = TextResourceMgr().GetString(Key, CultureInfo);
        }

        if (ret == null)
        {
          ret = "Undefined Msg: " + Key;
        }
        else
        {

          // If our current culture is not English-US and we are logging English-US entries then log the English equivalent.
          if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-"))
          {
            if (_cSPI != null && cSPI.cSPILog.LogIsActive)
            {

              // Fetch english / native msg text to also show in log file.
              string EnglishMsg = TRM.GetString(Key, m_EnglishCultureInfo);

              if (EnglishMsg != ret)
              {
                _cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + EnglishMsg.ToString(), true, true);
              }
            }
          }
        }
      }
      catch (MissingManifestResourceException Ex)
      {
        if (IsSPICommonInitialized)
        {
          SPI_AssertErrAttach(Ex);
        }
        SPI_MsgEnabled = false;
        ret = "Undefined Msg: " + Key;
      }
      catch (Exception Ex)
      {

        // SPIStdLib does not have to be initialized for message to be located.
        if (IsSPICommonInitialized)
        {
          SPI_AssertErrAttach(Ex);
        }
        ret = "Undefined Msg: " + Key;
      }
      return ret;
    }

    /// <summary>
    /// Looks up the message whose key is MsgNumber as text and fills it with Inserts. Example:
    /// "Copied {0} of {1}" with ("3", "5") gives "Copied 3 of 5". A text without "{" gets the inserts
    /// appended, separated by spaces.
    /// </summary>
    internal static string SPI_Msg(int MsgNumber, params string[] Inserts)
    {
      // Use Params argument so allow list of strings separated by commas in a method call instead of having to format them ourselves using Arrays.
      string MsgEnglish = "";
      string X = null;
      try
      {
        ResourceManager TRM = TextResourceMgr();
        if (TRM != null)
        {
          X = TextResourceMgr().GetString(MsgNumber.ToString());
        }

        if (X == null)
        {
          X = "Undefined Msg: " + MsgNumber.ToString();
        }
        else
        {

          // If our current culture is not English-US and we are logging English-US entries then log the English equivalent.
          if (CultureInfo.CurrentUICulture.Name.StartsWith("en-") == false)
          {
            // Check that we are ready to log as well, to save effort.
            if (_cSPI != null && cSPI.cSPILog.LogIsActive)
            {
              // Fetch english / native msg text to also show in log file.
              MsgEnglish = TRM.GetString(MsgNumber.ToString(), m_EnglishCultureInfo);
            }
          }
        }

        // Replace {n} insert strings with inserts provided using Params string.
        // If all Insert entries cannot be found substitute them all at the end so that that there are no missing entries if they get it wrong.
        if (Inserts.Length > 0)
        {
          // Crosscheck that we actually have inserts to look for. 
          if (X.IndexOf('{') >= 0)
          {
            // Perform String.Format equivalent where {0}, {1} etc. are inserted into string.
            X = string.Format(X, Inserts);

            // The English text is formatted with the same inserts so that both forms agree in the
            // log.
            if (string.IsNullOrWhiteSpace(MsgEnglish) == false)
            {
              MsgEnglish = string.Format(MsgEnglish, Inserts);
            }
          }
          else
          {
            X = X + " " + string.Join(" ", Inserts);
            if (string.IsNullOrWhiteSpace(MsgEnglish) == false)
            {
              MsgEnglish = MsgEnglish + " " + string.Join(" ", Inserts);
            }
          }
        }
      }
      // Most likely string.Format exception where number of inserts does not match actual inserts required.
      catch (FormatException)
      {
        // Fallback when the placeholders do not match the inserts. Each "{i}" is replaced by hand,
        // and any insert with no matching placeholder is appended at the end, so no value is lost.
        int i = 0;
        string Y = "";
        string YE = "";
        string Z = null;
        foreach (var u in Inserts)
        {
          Z = X.Replace("{" + i.ToString() + "}", u);
          if (Z == X)
          {
            // Store strings not inserted somewhere to show to indicate what was missed if all of the inserts missed. either because the users language has not been updated or through an implementation error on our part.
            Y = Y + " " + u;
          }
          else
          {
            X = Z;
          }

          if (string.IsNullOrWhiteSpace(MsgEnglish) == false)
          {
            Z = MsgEnglish.Replace("{" + i.ToString() + "}", u);
            if (Z == MsgEnglish)
            {
              // Store strings not inserted somewhere to show to indicate what was missed if all of the inserts missed. either because the users language has not been updated or through an implementation error on our part.
              YE = YE + " " + u;
            }
            else
            {
              MsgEnglish = Z;
            }
          }

          i += 1;
        }
        X = X + Y;
        if (string.IsNullOrWhiteSpace(MsgEnglish) == false)
        {
          MsgEnglish = MsgEnglish + YE;
        }
      }
      // Catch case of missing assemblies. Do not attempt SPI_AssertErrAttach if SPI has not been initialized from SPI_MsgEnabled where it is not initialized.
      catch (MissingManifestResourceException Ex)
      {
        if (IsSPICommonInitialized)
        {
          SPI_AssertErrAttach(Ex);
        }
        SPI_MsgEnabled = false;
        X = "Undefined Msg: " + MsgNumber.ToString();
      }
      catch (Exception Ex)
      {
        // SPIStdLib does not necessarily need to be initialized for this to work.
        if (IsSPICommonInitialized)
        {
          SPI_AssertErrAttach(Ex);
        }
        X = "Undefined Msg: " + MsgNumber.ToString();
      }
      finally
      {
        // Runs after every path, including failures, so that the English form of a message already
        // looked up is still logged.
        if (string.IsNullOrWhiteSpace(MsgEnglish) == false && _cSPI != null && cSPI.cSPILog.LogIsActive)
        {
          _cSPI.cSPILog.InsertMsg(MsgEnglish, true, true);
        }
      }
      return X;
    }

    /// <summary>
    /// Packs the first 8 bytes of this assembly's public key token into a ulong, most significant
    /// byte first, and compares it with Token. Example: bytes 01 02 .. 08 give 0x0102030405060708. An
    /// unsigned assembly has a token shorter than 8 bytes, and then the indexing throws.
    /// </summary>
    internal static bool SPI_MsgToken(ulong Token, bool RaiseError = true)
    {
      // Verifies that this assembly is actually our assembly by checking token value of self.

      // Our token is a ulong created from the first 8 byte values of our public key token.
      // Our public key generates the token which is used to sign our Assemblies.

      // Determine what our reported key value is.
      byte[] reportedToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
      // A build without a strong name (this source tree's own build) carries no token to verify.
      if (reportedToken == null || reportedToken.Length == 0)
      {
        return true;
      }

      ulong u64 = 0;
      for (int i = 0; i <= 7; i++)
      {
        u64 <<= 8;
        u64 |= reportedToken[i];
      }

      // Verify our assembly is the assembly we say it is.
      if (u64 != Token)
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
      return true;
    }


    /// <summary>
    /// Product version of the calling assembly with any "+build" suffix removed; for example
    /// "9.1.2+abc" becomes "9.1.2". Returns "(Unknown)" on failure.
    /// </summary>
    internal static string SPI_ProductVersion()
    {
      string X;

      try
      {
        // Do not cache this item as it is not expensive and some assemblies are capable of changing their version based on external configurations. This way avoids versions being obtained too early which would not update.

        // Always use the calling assembly to return our desired calling assembly version, since note getting base lib version.
        X = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;

        // Always strip build details post + sign if any.
        int i = X.LastIndexOf("+");
        // Uses i > 0 so that a leading "+" is left untouched.
        if (i > 0)
        {
          X = X.Substring(0, i);
        }

      }
      catch (System.Exception Ex1)
      {
        if (_cSPI != null)
        {
          _cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.None, SPIBase.EventCategory.None, Ex1, "");
        }
        X = "(Unknown)";
      }
      return X;
    }

    /// <summary>
    /// File version of this assembly itself, not of the caller. Returns an empty string on failure.
    /// </summary>
    internal static string SPI_AssemblyFileVersion()
    {
      try
      {
        // Always use the calling assembly to return our desired calling assembly version, since we do not 
        // call this assembly from ANY product circumstances.
        return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
      }
      catch (System.Exception Ex1)
      {
        if (_cSPI != null)
        {
          _cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.None, SPIBase.EventCategory.None, Ex1, "");
        }
        return "";
      }
    }

    /// <summary>
    /// Attaches the exception to the current thread's error state and returns it. Buffered log lines
    /// from all threads are flushed when the severity is Normal or higher, so that serious errors
    /// reach the log.
    /// </summary>
    internal static SPIException SPI_AssertErrAttach(Exception Exception, string Desc = "", string Suffix = "")
    {
      cSPI.SPI_ErrAttach(0, Desc, false, -1, false, SPIBase.EventSeverity.None, SPIBase.EventCategory.None, Exception, Suffix);

      var errorObj = cSPI.SPI_ThreadException;
      if ((int)errorObj.EventSeverity >= (int)SPIBase.EventSeverity.Normal)
      {
        cSPI.cSPILog.FlushBufferedLinesAllThreads();
      }
      return errorObj;
    }

    private static string _AppPath;
    public static string AppPath
    {
      // This generally calls the SPI MFTWPFLib and other components version to fetch the location.
      get
      {
        // Cached after the first non-blank result. In debug mode the path is replaced by a fixed
        // install folder for the product IDs listed; other products keep the path returned by
        // SPI_GetAppPath.
        if (string.IsNullOrWhiteSpace(_AppPath))
        {
          _AppPath = cSPI.SPI_GetAppPath();

          if (cSPI.DebugMode)
          {
            switch (cSPI.SPI_ProductId)
            {
              case LandaRia.SPIBase.ProductIds.SPISS9Spn:
              case LandaRia.SPIBase.ProductIds.SPIMFT9Spn:
              case LandaRia.SPIBase.ProductIds.SPIBUN9Spn:
                {
                  _AppPath = @"C:\Program Files (x86)\Northwind Labs\SureSync 9\";
                  break;
                }

              case LandaRia.SPIBase.ProductIds.SPISSMFT:
              case LandaRia.SPIBase.ProductIds.SPIMFTMFT:
                {
                  _AppPath = @"C:\Program Files (x86)\Northwind Labs\SureSync MFT\";
                  break;
                }
            }
          }
        }
        return _AppPath;
      }
    }
  }
}
