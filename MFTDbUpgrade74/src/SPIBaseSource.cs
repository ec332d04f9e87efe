using System;
using System.Globalization;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Linq;
using System.Runtime.InteropServices;
using LandaRia;

/// <summary>
/// Contains functions and methods that are directly shared by
/// SPI Common Source files. These functions and methods shall be declared as
/// static so that they may be directly accessed from code outside of the class.
/// </summary>
static class SPIBaseSource
{
    /// <summary>
	/// Reference to the base SPI Object that exposes the common SPI components.
	/// The object is created on first use when no instance has been assigned.
	/// 
	/// Assigning an instance when none exists, or assigning null, replaces the reference.
	/// Assigning a different instance while one exists is logged and ignored.
	/// This ensures the SPI settings are shared by the application.
	/// </summary>
	private static SPIBase _cSPI = null;
	/// <summary>
	/// Getter and setter share no lock, so two threads reaching first use together can each build
	/// an SPIBase and the last write wins.
	/// </summary>
	internal static SPIBase cSPI
	{
		get
		{
			if (_cSPI == null)
			{
				// Create the base SPI object on first use
				_cSPI = new SPIBase("SPI", 0, SPI_ProductVersion(), SPI_AssemblyFileVersion());
			}
			// Assume this is the only place where SPI is instanced so no locking is required.
			return _cSPI;
		} // Get
		set
		{
			string Msg;
			// Null clears the reference so the next read of cSPI builds a fresh instance; a first
			// assignment is taken as is.
			if (value == null || _cSPI == null)
			{
				// Override any existing connecton to SPI
				_cSPI = value;
				return;
			} // if

			// Reassigning the same instance is a no-op; only a different instance is reported, and
			// the existing one stays in place.
			if (value != _cSPI)
			{
				Msg = "Attempt to change instance of SPIBase from Instance=" +
						_cSPI.InstanceId.ToString() + " to " + value.InstanceId.ToString() + " ignored. " + Environment.NewLine +
						SPIBase.StackTrace(true, 1);
				cSPI.cSPILog.InsertMsg(Msg, true, true);
			} // if
		} // Set
	} // cSPI
		  /// <summary>
		  /// This asks if the global SPI Common object is instanced. Do not instance this object, or it
		  /// will cause a new instance of the object.
		  /// </summary>
	internal static bool IsSPICommonInitialized { get { return _cSPI != null; } }
	/// <summary>
	/// Returns the resource manager for the embedded SPI text resources of the calling assembly.
	/// </summary>
	private static ResourceManager m_TextResourceMgr; // reference to data resources only
	private static bool m_MsgInit;
	private static readonly object m_LockTextResourceMgr = new object();
	internal static ResourceManager TextResourceMgr(bool ForceInit = false)
	{
		lock (m_LockTextResourceMgr)
		{
			// After the first call the cached manager is returned, even when null, so a failed
			// lookup is not retried unless ForceInit is passed.
			if (m_MsgInit)
			{
				if (ForceInit) m_TextResourceMgr = null;
				else return m_TextResourceMgr;
			}
			// Set before the search so a failed lookup still counts as done; the SPI_Msg call
			// below re-enters this method and must take the cached path.
			m_MsgInit = true;
			if (m_TextResourceMgr == null)
			{
				// GetCallingAssembly is the direct caller of this method; when SPI_Msg or
				// SPI_MsgEnabled call it, that is the assembly holding this class, not the outer
				// application.
				foreach (string items in System.Reflection.Assembly.GetCallingAssembly().GetManifestResourceNames())
				{
					// The first manifest name ending in ".spitext.resources", in any case, wins;
					// the suffix is cut so ResourceManager gets its base name, e.g.
					// "App.SPIText.resources" gives "App.SPIText".
					if (items.ToLower().EndsWith(".spitext.resources"))
					{
						m_TextResourceMgr = new ResourceManager(items.Substring(0, items.Length - ".resources".Length),
									System.Reflection.Assembly.GetCallingAssembly());
						break;
					} // if
				} // foreach
			} // if
		} // lock
		// Runs outside the lock; the SPI_Msg call re-enters this method, and its English logging
		// reads SPI_MsgEnabled, which calls here again.
		if (m_TextResourceMgr == null)
		{
			SPI_MsgEnabled = false;
		}
		else SPI_Msg("xlxll");
		return m_TextResourceMgr;
	}
	private static bool m_SPI_MsgEnabled = true;
	private static readonly CultureInfo m_EnglishCultureInfo = new CultureInfo("en-US");
	internal static bool SPI_MsgEnabled
	{
		get
		{
			// Once the manager is found to be null this stays false even if set true later,
			// because every read rechecks the manager.
			if (TextResourceMgr() == null) m_SPI_MsgEnabled = false;
			return m_SPI_MsgEnabled;
		}
		set { m_SPI_MsgEnabled = value; }
	}
	/// <summary>
	/// Implemented so that an application can read directly from the embeded
	/// resource files for reporting purposes.
	/// </summary>
	/// <param name="Key"></param>
	/// <returns></returns>
	internal static string SPI_Msg(string Key)
	{
		string Msg = null;
		string EnglishMsg = null;
		try
		{
			var Mgr = TextResourceMgr();
			// A missing key gives null from GetString and becomes "Undefined Msg: <key>", so
			// callers always get a non-null string.
			if (Mgr != null) Msg = TextResourceMgr().GetString(Key);
			if (Msg == null)
			{
				Msg = "Undefined Msg: " + Key;
			}
			else if (!(CultureInfo.CurrentUICulture.Name.StartsWith("en-")) && _cSPI != null && cSPI.cSPILog.LogIsActive)
			{
				// Log the English Message for tracking and translator purposes
				EnglishMsg = Mgr.GetString(Key, m_EnglishCultureInfo);
				// English text is logged only for a non-English UI culture, an existing SPI object
				// with its log active, and text that differs from the localized one.
				if (EnglishMsg != Msg)
				{
					_cSPI.cSPILog.InsertMsg(
						"SPI_Msg " + Key + "=" + EnglishMsg.ToString(), true, true);
				}
			} // if				
		}
		catch (MissingManifestResourceException Exc)
		{ // Debug code
			// Errors are reported only when SPI already exists, so a lookup failure never builds
			// the SPI object as a side effect.
			if (IsSPICommonInitialized) SPI_AssertErrAttach(Exc);
			// A missing resource file turns message lookup off for the rest of the run.
			SPI_MsgEnabled = false;
			Msg = "Undefined Msg: " + Key;
		}
		catch (Exception Exc)
		{
			if (IsSPICommonInitialized) SPI_AssertErrAttach(Exc);
			Msg = "Undefined Msg: " + Key;
		} // catch
		return Msg;
	} // SPI_Msg();
	internal static string SPI_Msg(string Key, CultureInfo CultureInfo)
	{
		string Msg = null;
		string EnglishMsg = null;
		try
		{
			var Mgr = TextResourceMgr();
			// The culture argument picks the displayed text; English logging still depends on the
			// current UI culture, not on this argument.
			if (Mgr != null) Msg = TextResourceMgr().GetString(Key, CultureInfo);
			if (Msg == null)
			{
				Msg = "Undefined Msg: " + Key;
			}
			else if (!(CultureInfo.CurrentUICulture.Name.StartsWith("en-")) && _cSPI != null && cSPI.cSPILog.LogIsActive)
			{
				// Log the English Message for tracking and translator purposes
				EnglishMsg = Mgr.GetString(Key, m_EnglishCultureInfo);
				if (EnglishMsg != Msg)
				{
					_cSPI.cSPILog.InsertMsg(
						"SPI_Msg " + Key + "=" + EnglishMsg.ToString(), true, true);
				}
			} // if
		}
		catch (MissingManifestResourceException Exc)
		{ // Debug code
			if (IsSPICommonInitialized) SPI_AssertErrAttach(Exc);
			SPI_MsgEnabled = false;
			Msg = "Undefined Msg: " + Key;
		}
		catch (Exception Exc)
		{
			if (IsSPICommonInitialized) SPI_AssertErrAttach(Exc);
			Msg = "Undefined Msg: " + Key;
		} // catch
		return Msg;
	} // SPI_Msg();
	// Implements the Microsoft interface for Session Localization.
	internal static string SPI_Msg(int MsgNumber, params string[] Inserts)
	{
		string Msg = null;
		string EnglishMsg = "";
		try
		{
			var Mgr = TextResourceMgr();
			// Numeric messages are keyed by the decimal text of the number, e.g. 1203 looks up
			// "1203".
			if (Mgr != null) Msg = TextResourceMgr().GetString(MsgNumber.ToString());
			if (Msg == null)
			{
				Msg = "Undefined Msg: " + MsgNumber.ToString();
			}
			else if (!(CultureInfo.CurrentUICulture.Name.StartsWith("en-")) && _cSPI != null && cSPI.cSPILog.LogIsActive)
			{
				EnglishMsg = Mgr.GetString(MsgNumber.ToString(), m_EnglishCultureInfo);
			} // if
			if (Inserts.Length != 0)
			{
				// Text with a brace is treated as a format string; otherwise the inserts are
				// appended with spaces, e.g. "Copied" with "a","b" gives "Copied a b".
				if (Msg.IndexOf('{') >= 0)
				{
					Msg = String.Format(Msg, Inserts);
					if (!string.IsNullOrWhiteSpace(EnglishMsg))
						EnglishMsg = String.Format(EnglishMsg, Inserts);
				}
				else
				{ // Simple append approach for messages that do not uss a string format message
					Msg = Msg + " " + String.Join(" ", Inserts);
					if (!string.IsNullOrWhiteSpace(EnglishMsg))
					{
						EnglishMsg = EnglishMsg + " " + String.Join(" ", Inserts);
					}
				} // if
			} // if
		}
		catch (FormatException)
		{
			// On a bad format string each "{n}" is replaced by hand; inserts with no matching
			// placeholder are appended at the end.
			int I = 0;
			string Inp = "";
			string InpE = "";
			string Out = null;
			foreach (string items in Inserts)
			{
				Out = Msg.Replace("{" + I.ToString() + "}", items);
				if (Out == Msg)
				{
					Inp += " " + items;
				}
				else Msg = Out;
				if (!string.IsNullOrWhiteSpace(EnglishMsg))
				{
					Out = EnglishMsg.Replace("{" + I.ToString() + "}", items);
					if (Out == EnglishMsg)
					{
						InpE += " " + items;
					}
					else EnglishMsg = Out;
				} // if
				++I;
			} // foreach
			Msg += Inp;
			if (!string.IsNullOrWhiteSpace(EnglishMsg))
				EnglishMsg += InpE;
		} // catch
		catch (MissingManifestResourceException Exc)
		{ // Debug code
			if (IsSPICommonInitialized) SPI_AssertErrAttach(Exc);
			SPI_MsgEnabled = false;
			Msg = "Undefined Msg: " + MsgNumber.ToString();
		}
		catch (Exception Exc)
		{
			if (IsSPICommonInitialized) SPI_AssertErrAttach(Exc);
			Msg = "Undefined Msg: " + MsgNumber.ToString();
		}
		finally
		{
			// Log the English Message for tracking and translator purposes
			if (!string.IsNullOrWhiteSpace(EnglishMsg) && _cSPI != null && cSPI.cSPILog.LogIsActive)
			{
				_cSPI.cSPILog.InsertMsg(EnglishMsg, true, true);
			}
		} // catch
		return Msg;
	} // SPI_Msg();
	internal static bool SPI_MsgToken(ulong Token, bool RaiseError = true)
	{
		// A token shorter than 8 bytes, such as the empty token of an unsigned assembly, throws
		// IndexOutOfRangeException here.
		byte[] ArrToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
		ulong Value = 0;
		for (int I = 0; I <= 7; ++I)
		{
			// Bytes are packed big-endian, so the first token byte ends up in the top 8 bits of
			// Value.
			Value = (Value << 8) | ArrToken[I];
		} // for
		if (Value != Token)
		{
			if (RaiseError) { throw new ApplicationException("Assembly has invalid signature. "); }
			else return false;
		} // if
		return true;

	} // SPI_MsgToken();
	internal static string SPI_ProductVersion()
	{
		string FileVersion;
		try
		{
			// Be careful about the cost of this routine. SPIBase will use this as a static reference
			FileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;
			// Emit only the Product version, not the build parameters.
			// Example: 9.1.0.5+7386e47de740d9090d7b6921b9f46605f2d3d4b2
			// becomes
			//          9.1.0.5
			var I = FileVersion.LastIndexOf("+");
			// I > 0 keeps a version that starts with "+" as is instead of cutting it to an empty
			// string.
			if (I > 0) FileVersion = FileVersion.Substring(0, I);
		}
		catch (Exception Exc)
		{
			// The cSPI getter calls this method, so it must not touch cSPI; it only uses _cSPI
			// when one already exists.
			if (_cSPI != null) _cSPI.SPI_ErrAttach(Exception: Exc);

			FileVersion = "(Unknown)";
		}
		return FileVersion;
	} // SPI_ProductVersion();
	internal static string SPI_AssemblyFileVersion()
	{
		try
		{
			// Be careful about the cost of this routine. SPIBase will use this as a static reference
			return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
		} // try
		catch (Exception Exc)
		{
			// Returns an empty string rather than throwing, since this feeds the SPIBase
			// constructor.
			if (_cSPI != null) _cSPI.SPI_ErrAttach(Exception: Exc);
			return "";
		} // catch
	} // SPI_AssemblyFileVersion()

	  /// <summary>
	  /// This helper method attaches the exception object to the debugger and logs it. It guarnatees that if
	  /// log is open that this message and any past messages are flushed to the log file.
	  /// </summary>
	  /// <param name="Exception"></param>
	  /// <param name="Desc"></param>
	  /// <param name="Suffix"></param>
	  /// <returns></returns>
	internal static LandaRia.SPIException SPI_AssertErrAttach(System.Exception Exception, string Desc = "",
		string Suffix = "")
	{
		cSPI.SPI_ErrAttach(0, Desc, false, -1, false, default(SPIBase.EventSeverity), 0, Exception, Suffix);
		// Reads back the exception that SPI_ErrAttach stored for the current thread.
		SPIException Exc = cSPI.SPI_ThreadException;
		// Buffered log lines for all threads are flushed only at Error severity or higher.
		if (Exc.EventSeverity >= SPIBase.EventSeverity.Error)
		{
			cSPI.cSPILog.FlushBufferedLinesAllThreads();
		}
		return Exc;
	} // SPI_AssertErrAttach()

	  /// <summary>
	  /// SPI programs commonly reference the application path for file open references. This gives the common
	  /// programs the same path settings in the same assembly references.
	  /// </summary>
	private static string _AppPath;

	public static string AppPath
	{
		get
		{
			// Cached after the first lookup; an empty or blank result is fetched again on each
			// read.
			if (string.IsNullOrWhiteSpace(_AppPath))
			{
				_AppPath = cSPI.SPI_GetAppPath();
				// In debug mode a listed product gets a fixed install folder instead of the path
				// found at run time; other products keep that path.
				if (cSPI.DebugMode)
				{
					switch (cSPI.SPI_ProductId)
					{
						case LandaRia.SPIBase.ProductIds.SureSyncMgr:
						case LandaRia.SPIBase.ProductIds.SureSyncHub:
							_AppPath = @"C:\Program Files (x86)\Example Vendor\SureSync MFT\";
							break;

						case LandaRia.SPIBase.ProductIds.ClientMgr:
						case LandaRia.SPIBase.ProductIds.DataStorage:
						case LandaRia.SPIBase.ProductIds.LogView:
						case LandaRia.SPIBase.ProductIds.SureSpan:
						case LandaRia.SPIBase.ProductIds.UtilSrvs:
							_AppPath = @"C:\Program Files (x86)\Example Vendor\SureSync 9\";
							break;
					} // switch
				} // if
			} // if
			return _AppPath;
		} // get
	} // AppPath

} // static class SPIBaseSource
