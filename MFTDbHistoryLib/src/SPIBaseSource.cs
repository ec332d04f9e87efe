using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using SPIStdEnumLib;
using LandaRia;

// Common Source code inserted into all assemblies to provide common functionality for Msg and SPIBase Framework operation

internal static class SPIBaseSource
{
	/// <summary>
	/// Backing field for cSPI. Null means not yet bootstrapped, which IsSPICommonInitialized tests
	/// without creating an instance.
	/// </summary>
	private static SPIBase _cSPI = null;

	internal static SPIBase cSPI
	{// Application global configuration settings
		get {
			if (_cSPI == null) {
				// Bootstrap it when this object is first used.  However it can never be recreated since list of Public Subscribers are statically stored in it.
				_cSPI = new SPIBase("SPI", default(SPIBase.ProductIds), SPI_ProductVersion(), SPI_AssemblyFileVersion(), false); // .psdscriptconvert{ internal_spi = true, productid = '.Disabled.', }
			}
			return _cSPI;
		}
		set {
			// Assigning null clears the instance, and any value is accepted while none exists.
			// Once set, only the same instance is accepted silently.
			if (value == null || _cSPI == null) {
				_cSPI = value;
			} else if (value != _cSPI) {
				// A different instance is rejected by logging with a stack trace instead of
				// replacing the one already in use.
				_cSPI.cSPILog.InsertMsg(string.Format("Attempt to change instance of SPIBase from Instance={0} to {1} ignored. ", _cSPI.InstanceId.ToString(), value.InstanceId.ToString()) + Environment.NewLine + SPIBase.StackTrace(true, 1), true, true);
			}
		}
	}
	/// <summary>
	/// Checks the backing field directly so that callers can test initialization without triggering
	/// the bootstrap in the cSPI getter.
	/// </summary>
	internal static bool IsSPICommonInitialized { // .psdscriptconvert{ internal_spi = true, }
		get {
			return(_cSPI != null);
		}
	}

	// --  Message Functions an entire family of functions used to lookup text entries for an assembly
	private static readonly object m_LockTextResourceMgr = new object();
	private static ResourceManager m_TextResourceMgr;
	private static bool m_SPI_MsgEnabled = true;
	private static readonly CultureInfo m_EnglishCultureInfo = new CultureInfo("en-US"); // .psdscriptconvert{internal_spi = true, textfile='spi_source.cs',  define = 'm_EnglishCultureInfo'}
	private static bool m_MsgInit = false;

	/// <summary>
	/// Finds and caches the ResourceManager for the first manifest resource ending in
	/// ".spitext.resources". ForceInit discards the cached manager and searches again.
	/// </summary>
	internal static ResourceManager TextResourceMgr(bool ForceInit = false)
	{ // Do not convert this if statement 
		lock (m_LockTextResourceMgr)
		{
			// After the first call the cached result is returned even when it is null, so a
			// missing resource is searched for only once unless ForceInit is passed.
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
			// The flag is set before the search so that an assembly with no matching resource is
			// not rescanned on every call.
			m_MsgInit = true;
			if (m_TextResourceMgr == null)
			{
				foreach (string res in Assembly.GetCallingAssembly().GetManifestResourceNames())
				{
					if (res.ToLower().EndsWith(".spitext.resources"))
					{
						// Removes the ".resources" suffix, which is 10 characters, because
						// ResourceManager expects the base name. For example
						// "App.SpiText.resources" becomes "App.SpiText".
						m_TextResourceMgr = new ResourceManager(res.Substring(0, res.Length - 10), Assembly.GetCallingAssembly());
						break;
					}
				}
			}
		}
		// This runs outside the lock. Setting SPI_MsgEnabled calls no lookup, but SPI_Msg below
		// calls back into this method, and that call takes the cached path because m_MsgInit is
		// already true.
		if (m_TextResourceMgr == null)
		{
			SPI_MsgEnabled = false;
		}
		else
		{
			SPI_Msg("xlxll"); // Add text message as a low level debugging check for text message timing detection.
		}
		return m_TextResourceMgr;
	}

	internal static bool SPI_MsgEnabled
	{ // .psdscriptconvert{ internal_spi = true,  define = 'm_EnglishCultureInfo', }
		get {
			if (TextResourceMgr() == null)
			{
				m_SPI_MsgEnabled = false;
			}
			return m_SPI_MsgEnabled;
		}
		set {
			m_SPI_MsgEnabled = value;
		}
	}

	/// <summary>
	/// Returns the text for Key in the current UI culture, or "Undefined Msg: Key" when it is
	/// missing or the lookup fails. This method never throws to the caller.
	/// </summary>
	internal static string SPI_Msg(string Key)
	{ // .psdscriptconvert{ internal_spi = true, textfile = 'spi_source.cs', define = 'm_EnglishCultureInfo', }
	  // -- Usually used for formatted messages
		string MsgValue = null;

		try
		{
			var tempVar = TextResourceMgr();
			if (tempVar != null)
			{
				MsgValue = TextResourceMgr().GetString(Key);
			}
			if (MsgValue == null)
			{
				MsgValue = "Undefined Msg: " + Key;
			}
			else if (! CultureInfo.CurrentUICulture.Name.StartsWith("en-"))
			{ // Not English based language check cache in the backup language
				// The _cSPI null check comes first so that a lookup during cSPI bootstrap does not
				// recursively construct SPIBase through the getter.
				if (_cSPI != null && cSPI.cSPILog.LogIsActive)
				{ // Avoid entering this loop and creating class references while still initializing cSPI.
					string tempVar2 = tempVar.GetString(Key, m_EnglishCultureInfo);
					// For non-English UI cultures, the English text is logged alongside so that
					// logs stay readable when it differs from the localized text.
					if (tempVar2 != MsgValue)
					{
						_cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + tempVar2.ToString());
					}
				}
			}
		}
		catch (MissingManifestResourceException ex)
		{
			// Errors are reported only once cSPI exists, because SPI_AssertErrAttach would
			// otherwise bootstrap SPIBase from inside a message lookup.
			if (IsSPICommonInitialized)
			{
				SPI_AssertErrAttach(ex);
			}
			SPI_MsgEnabled = false;
			MsgValue = "Undefined Msg: " + Key;
		}
		catch (Exception ex)
		{
			if (IsSPICommonInitialized)
			{
				SPI_AssertErrAttach(ex);
			}
			MsgValue = "Undefined Msg: " + Key;
		}

		return MsgValue;
	}

	/// <summary>
	/// Same as SPI_Msg(Key), but looks the text up in the given culture instead of the current UI
	/// culture.
	/// </summary>
	internal static string SPI_Msg(string Key, CultureInfo CultureInfo)
	{ // .psdscriptconvert{ internal_spi = true, }
		string MsgValue = null;

		try
		{
			var tempVar = TextResourceMgr();
			if (tempVar != null)
			{
				MsgValue = TextResourceMgr().GetString(Key, CultureInfo);
			}
			if (MsgValue == null)
			{
				MsgValue = "Undefined Msg: " + Key;
			}
			else if (! CultureInfo.CurrentUICulture.Name.StartsWith("en-"))
			{ // Not English based language check cache in the backup language
				if (_cSPI != null && cSPI.cSPILog.LogIsActive)
				{
					string tempVar2 = tempVar.GetString(Key, m_EnglishCultureInfo);
					if (tempVar2 != MsgValue)
					{
						_cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + tempVar2.ToString());
					}
				}
			}
		}
		catch (MissingManifestResourceException ex)
		{
			if (IsSPICommonInitialized)
			{
				SPI_AssertErrAttach(ex);
			}
			SPI_MsgEnabled = false;
			MsgValue = "Undefined Msg: " + Key;
		}
		catch (Exception ex)
		{
			if (IsSPICommonInitialized)
			{
				SPI_AssertErrAttach(ex);
			}
			MsgValue = "Undefined Msg: " + Key;
		}

		return MsgValue;
	}

	/// <summary>
	/// Looks up message number MsgNumber and applies Inserts. The returned text is localized, and
	/// the English form, when fetched, is only logged, in the finally block.
	/// </summary>
	internal static string SPI_Msg(int MsgNumber, params string[] Inserts)
	{ // .psdscriptconvert{ internal_spi = true, textfile = 'spi_source.cs', define = 'm_EnglishCultureInfo', }
		string MsgValue = "";
		string MsgValueE = null;

		try
		{
			var segResource = TextResourceMgr();
			if (segResource != null)
			{
				MsgValueE = TextResourceMgr().GetString(MsgNumber.ToString());
			}
			if (MsgValueE == null)
			{
				MsgValueE = "Undefined Msg: " + MsgNumber.ToString();
			}
			else if (! CultureInfo.CurrentUICulture.Name.StartsWith("en-"))
			{ // Not English based language check cache in the backup language
				if (_cSPI != null && cSPI.cSPILog.LogIsActive)
				{ // Avoid entering this loop and creating class references while still initializing cSPI.
					MsgValue = segResource.GetString(MsgNumber.ToString(), m_EnglishCultureInfo);
				}
			}

			// With placeholders, Inserts are formatted into them. Without any, they are appended
			// separated by spaces. For example, "Copy failed" with ("a","b") gives "Copy failed a
			// b".
			if (Inserts.Length > 0)
			{
				if (MsgValueE.IndexOf('{') >= 0)
				{
					MsgValueE = string.Format(MsgValueE, Inserts);
					if (string.IsNullOrWhiteSpace(MsgValue) == false)
					{
						MsgValue = string.Format(MsgValue, Inserts);
					}
				}
				else
				{ // No indexes -- just append explicit inserts entries as free format at end of message
					MsgValueE += " " + string.Join(" ", Inserts);
					if (string.IsNullOrWhiteSpace(MsgValue) == false)
					{
						MsgValue += " " + string.Join(" ", Inserts);
					}
				}
			}
		}
		catch (FormatException ex)
		{ // This usage pattern is used by SPIBase Sources so we must deliveron this usecase by allowing the apps to open the inserts four times.
			int iINS = 0;
			string sAddl = "";
			string sAddlL = "";
			string sRet = null;
			foreach (string sINS in Inserts) // .psdscriptconvert{psproprecharfind='Inserts'}
			{
				sRet = MsgValueE.Replace("{" + iINS.ToString() + "}", sINS);
				if (sRet == MsgValueE)
				{
					sAddl += " " + sINS;
				}
				else
				{
					MsgValueE = sRet;
				}
				if (string.IsNullOrWhiteSpace(MsgValue) == false)
				{
					sRet = MsgValue.Replace("{" + iINS.ToString() + "}", sINS);
					if (sRet == MsgValue)
					{
						sAddlL += " " + sINS;
					}
					else
					{
						MsgValue = sRet;
					}
				}
				iINS++;
			}
			MsgValueE += sAddl;
			if (string.IsNullOrWhiteSpace(MsgValue) == false)
			{
				MsgValue += sAddlL;
			}
		}
		catch (MissingManifestResourceException ex)
		{
			if (IsSPICommonInitialized)
			{
				SPI_AssertErrAttach(ex);
			}
			SPI_MsgEnabled = false;
			MsgValueE = "Undefined Msg: " + MsgNumber.ToString();
		}
		catch (Exception ex)
		{
			if (IsSPICommonInitialized)
			{
				SPI_AssertErrAttach(ex);
			}
			MsgValueE = "Undefined Msg: " + MsgNumber.ToString();
		}
		finally
		{
			// Logging happens in finally so that the English form is recorded even when formatting
			// failed.
			if (string.IsNullOrWhiteSpace(MsgValue) == false && _cSPI != null && cSPI.cSPILog.LogIsActive)
			{
				_cSPI.cSPILog.InsertMsg(MsgValue);
			}
		}

		return MsgValueE;
	}

	/// <summary>
	/// Compares the first 8 bytes of this assembly's public key token, read big-endian, with Token.
	/// An unsigned assembly has an empty token, so indexing it throws instead of returning false.
	/// </summary>
	internal static bool SPI_MsgToken(ulong Token, bool RaiseError = true)
	{
		var sba = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
		ulong ArTok = 0;
		for (int iA = 0; iA <= 7; iA++)
		{ // Manual encoding for port to COM.  No BitCoverter.Tolong(sba, index)
			ArTok = (ArTok << 8) | sba[iA];
		}

		if (ArTok != Token)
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

	internal static string SPI_ProductVersion()
	{
		string sPV = null;

		try
		{
			sPV = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;
			// Removes any "+..." suffix from the product version. For example "9.1.0+branch"
			// becomes "9.1.0". A '+' at index 0 is kept.
			var iPlus = sPV.LastIndexOf("+");
			if (iPlus > 0)
			{ // directory/branch information
				sPV = sPV.Substring(0, iPlus);
			}
		}
		catch (Exception ex)
		{
			if (_cSPI != null)
			{
				_cSPI.SPI_ErrAttach(0, "", RaiseIt: false, Exception: ex, Suffix: "");
			}
			// Any failure, including a null ProductVersion, yields "(Unknown)" so that SPIBase
			// construction can still proceed.
			sPV = "(Unknown)";
		}

		return sPV;
	}

	internal static string SPI_AssemblyFileVersion()
	{
		try
		{
			return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
		}
		catch (Exception ex)
		{
			if (_cSPI != null)
			{
				_cSPI.SPI_ErrAttach(0, "", RaiseIt: false, Exception: ex, Suffix: "");
			}
			return "";
		}
	}
	/// <summary>
	/// Attaches Exception to the current thread's SPIException. At Error severity or above,
	/// buffered log lines for all threads are flushed so the failure is persisted promptly.
	/// </summary>
	internal static LandaRia.SPIException SPI_AssertErrAttach(Exception Exception, string Desc = "", string Suffix = "")
	{
		cSPI.SPI_ErrAttach(0, Desc, RaiseIt: false, Exception: Exception, Suffix: Suffix);
		var SPIException = cSPI.SPI_ThreadException;
		if ((int)(SPIException.EventSeverity) >= (int)LandaRia.SPIBase.EventSeverity.Error)
		{
			cSPI.cSPILog.FlushBufferedLinesAllThreads();
		}
		return SPIException ;
	}

	
	private static string _AppPath = null;
	public static string AppPath
	{
		get {
			// Cached after the first non-blank result. A blank path from SPI_GetAppPath is queried
			// again on the next access.
			if (string.IsNullOrWhiteSpace(_AppPath))
			{
				_AppPath = cSPI.SPI_GetAppPath();
				// In debug mode, known product ids are redirected to fixed install folders. Other
				// ids keep the path reported by SPIBase.
				if (cSPI.DebugMode)
				{
					switch (cSPI.SPI_ProductId)
					{
						case SPIBase.ProductIds.SPISSMFT:
						case SPIBase.ProductIds.SPIMFTMFT:
							_AppPath = @"C:\Program Files (x86)\BravaDor\SureSync MFT\";
							break;
						case SPIBase.ProductIds.SPISS9Spn:
						case SPIBase.ProductIds.SPIMFT9Spn:
						case SPIBase.ProductIds.SPIBUN9Spn:
							_AppPath = @"C:\Program Files (x86)\BravaDor\SureSync 9\";
							break;
					}
				}
			}
			return _AppPath;
				
		}
	}


}
