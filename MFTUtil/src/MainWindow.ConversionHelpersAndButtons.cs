/*
 * Copies settings, security rows and volumes from an older sync database into in-memory
 * collections for a new database, and drives that migration from the window's buttons. One of the
 * two open buttons builds Globals.cAdoNet and its data access object, reads the source DBVersion
 * into m_SourceDBVersion, and swaps the open panel for the create panel. The create and convert
 * buttons then run ConvertV9Database or ConvertV8Database on a long-running task, chosen by that
 * version. The per-table converters read each row with a data reader, call Copy_TestCancel once
 * per row for cancel prompts and progress, clip text through MaxTextValue and add the results to
 * the m_Migrated collections. Status lines go through SetStatusMessage, which hops to the UI
 * thread because the converters run off it, and stored credentials are re-encrypted by
 * UpgradeTranslations.
 */
using System;
using System.Data.Entity.Validation;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

using Microsoft.VisualBasic;
using Microsoft.Win32;

using MFTDbHubLib;

using SPICryptoLib;
using IxlaLia;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using SyncDBLib;

using SyncSQLDBLib;
using SPI_Control = MFTDbHubLib.SPI_Control;

using Telerik.Windows.Controls;


namespace MFTUtil
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {

        #region "Progress text and status text"

        // ' For SureSync 9 migration only


        private void ConvertV9SecurityForANode(int OldDesktopFolderId, int OldRelationId, int OldScheduleId, SPIStdEnumLib.MFTEnums.DesktopRootNodeTypes NewDesktopRootNodeType, Guid NewDesktopFolderId, Guid NewRuleSetId, int NewServerId, Guid NewRootPathId, Guid NewScheduleId)
        {
            // Copies the security rows of one old node, picked by its folder, relation and
            // schedule ids, into m_MigratedSecurity. Each row is re-keyed to the new node ids
            // passed in and gets a fresh SecurityId and an "Upgrade" alter stamp at the current
            // UTC time. nDbg holds the token from SPIEnter that the finally block hands back to
            // SPIExit.
            int nDbg = 0;

            SqlDataReader drSource = null;
            // The connection is created before the try so the finally block can dispose it on
            // every exit path, including a failed Open.
            SqlConnection localConnection = new SqlConnection(SyncSQLDB.DBProviderConnectionString);
            try
            {
                nDbg = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertSecurityForANode");

                localConnection.Open();

                // The three ids are ints, so they are formatted straight into the filter. The
                // timeout is 5 * 60 = 300 seconds, which leaves room for large security tables.
                SqlCommand cmd = new SqlCommand(string.Format("SELECT * from SecurityDefns WHERE DesktopFolderId={0} AND RelationId={1} AND ScheduleId={2}", OldDesktopFolderId, OldRelationId, OldScheduleId), localConnection) { CommandTimeout = 5 * 60 };
                drSource = cmd.ExecuteReader();

                // Column ordinals are looked up once, before the loop, so each row is read by
                // index instead of by name.
                int ordinalDesktopRootNodeType = drSource.GetOrdinal("DesktopFolderId");
                int ordinalScheduleId = drSource.GetOrdinal("ScheduleId");
                int ordinalRuleSetId = drSource.GetOrdinal("RelationId");
                int ordinalSecurityId = drSource.GetOrdinal("SecurityId");
                int ordinalGroupName = drSource.GetOrdinal("GroupName");
                int ordinalSID = drSource.GetOrdinal("SID");
                int ordinalPermissions = drSource.GetOrdinal("Permissions");
                int ordinalFlags = drSource.GetOrdinal("Flags");
                int ordinalAlterDate = drSource.GetOrdinal("AlterDate");
                int ordinalAlterUser = drSource.GetOrdinal("AlterUser");

                while (drSource.Read())
                {
                    // Counts this row toward progress and, if Cancel was clicked, shows the cancel
                    // prompt before any more work is done.
                    Copy_TestCancel();

                    MFTDbHubLib.Security NewSecurity = new MFTDbHubLib.Security();
                    NewSecurity.DesktopRootNodeType = (int)NewDesktopRootNodeType;
                    NewSecurity.DesktopFolderId = NewDesktopFolderId;
                    NewSecurity.ScheduleId = NewScheduleId;
                    NewSecurity.RuleSetId = NewRuleSetId;
                    NewSecurity.ServerId = NewServerId;
                    // The migrated entry is tied to the root path and the server rather than to a
                    // server folder, so ServerFolderId is left empty.
                    NewSecurity.ServerFolderId = Guid.Empty;
                    NewSecurity.RootPathId = NewRootPathId;
                    NewSecurity.SecurityId = Guid.NewGuid();

                    NewSecurity.SID = drSource.GetString(ordinalSID);
                    // '------------------------------------------------------------------
                    string[] strSIDother = Strings.Split(NewSecurity.SID, "|");
                    // The SID is split on '|'. The first part is kept as is, and the second goes
                    // through UpgradeTranslations with item type 3 before the two are joined
                    // again; for example "A|*6x" becomes "A|" plus the re-encrypted text. Any
                    // parts after a second '|' are dropped when the SID is rebuilt.
                    string strSIDname = strSIDother[1];
                    strSIDname = UpgradeTranslations(strSIDname, 3);

                    NewSecurity.SID = strSIDother[0] + "|" + strSIDname;
                    // '------------------------------------------------------------------
                    NewSecurity.GroupName = drSource.GetString(ordinalGroupName);
                    NewSecurity.Permissions = drSource.GetInt32(ordinalPermissions);

                    NewSecurity.AlterDate = DateTime.UtcNow;
                    NewSecurity.AlterUser = "Upgrade";
                    NewSecurity.Flags = drSource.GetInt32(ordinalFlags);


                    // The match ignores ScheduleId and SID. A row with the same folder, node type,
                    // root path, server, rule set and group name as one already in
                    // m_MigratedSecurity is merged rather than added. Because that list is shared,
                    // the match can come from this call or from an earlier one, and in either case
                    // the later row's Permissions win.
                    MFTDbHubLib.Security existingRec = m_MigratedSecurity.Where(fn => fn.DesktopFolderId == NewSecurity.DesktopFolderId && fn.ServerFolderId == NewSecurity.ServerFolderId && fn.DesktopRootNodeType == NewSecurity.DesktopRootNodeType && fn.RootPathId == NewSecurity.RootPathId && fn.ServerId == NewSecurity.ServerId && fn.RuleSetId == NewSecurity.RuleSetId && fn.GroupName == NewSecurity.GroupName).FirstOrDefault();
                    if (existingRec != null)
                    {
                        if (existingRec.Permissions != NewSecurity.Permissions)
                            existingRec.Permissions = NewSecurity.Permissions;
                    }
                    else
                    {
                        m_MigratedSecurity.Add(NewSecurity);
                    }
                }


                // The reader is closed as soon as the loop ends. Nulling it keeps the finally
                // block from closing it a second time.
                if (drSource != null)
                {
                    drSource.Close();
                    drSource = null;
                }


                return;
            }
            catch (Exception ex)
            {
                // The error is attached to the log and then rethrown, so the caller's migration
                // stops.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;   // This may throw the above error back to the caller and on to higher levels
            }
            finally
            {
                if (drSource != null)
                {
                    drSource.Close();
                    drSource = null;
                }

                localConnection.Dispose();

                SPIBaseSource.cSPI.SPIExit(nDbg);
            }
        }
        #endregion

        private void ConvertV8ControlTable()
        {
            // Reads SPI_Control from the older database in ItemName order and keeps only
            // PurgeLogInterval (renamed LogRetention) and WinLogLevel. Each kept row becomes an
            // MFTDbHubLib SPI_Control entry in m_MigratedControlRows. The reader is typed as
            // DbDataReader so that either a SQL Server reader or an OleDb reader can fill it.
            int nDbg = 0;
            String strValue = null;
            System.Data.Common.DbDataReader drSource = null;

            try
            {
                nDbg = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV8ControlTable");


                BusyTaskMessage = "Converting Control Table.";
                Copy_ResetCounter();
                // Empties the cSyncDBAccess SPI_Control table and re-initialises its data adapter
                // before the source is read.
                Globals.cSyncDBAccess.Tables.SPI_Control.Clear();
                Globals.cSyncDBAccess.DataAdapterInit(Globals.cSyncDBAccess.Tables.SPI_Control, true);

                SPI_Control newSetting = null;
                Copy_ResetCounter();

                bool bConnected = false;
                // Opens the source through cAdoNet. IsSqlServer then picks between a SqlCommand
                // and an OleDbCommand on the matching connection.
                Globals.cAdoNet.OpenDatabase("", ref bConnected);

                if (Globals.cAdoNet.IsSqlServer)
                {
                    SqlCommand cmd = new SqlCommand("SELECT * from SPI_Control Order by ItemName", Globals.cAdoNet.SQLDBConnection);
                    drSource = cmd.ExecuteReader();
                }
                else
                {
                    OleDbCommand cmd = new OleDbCommand("SELECT * from SPI_Control Order by ItemName", Globals.cAdoNet.OleDBConnection);
                    drSource = cmd.ExecuteReader();
                }


                int ordinalItemName = drSource.GetOrdinal("ItemName");
                int ordinalCurrencyValue = drSource.GetOrdinal("CurrencyValue");
                int ordinalDateValue = drSource.GetOrdinal("DateValue");
                int ordinalFloatValue = drSource.GetOrdinal("FloatValue");
                int ordinalIntegerValue = drSource.GetOrdinal("IntegerValue");
                int ordinalItemDescription = drSource.GetOrdinal("ItemDescription");
                int ordinalStringValue = drSource.GetOrdinal("StringValue");
                int ordinalAlteredDate = 0;
                int ordinalAltereduser = 0;
                int ordinalInteger2Value = 0;
                // From version 80 on, the audit columns are named AlterDate and AlterUser and an
                // Integer2Value column exists. Earlier versions name them LastAltered and LastUser
                // and have no second integer, so ordinalInteger2Value stays 0 and is only read
                // when the version is 80 or higher.
                if (m_SourceDBVersion >= 80)
                {
                    ordinalAlteredDate = drSource.GetOrdinal("AlterDate");
                    ordinalAltereduser = drSource.GetOrdinal("AlterUser");
                    ordinalInteger2Value = drSource.GetOrdinal("Integer2Value");
                }
                else
                {
                    ordinalAlteredDate = drSource.GetOrdinal("LastAltered");
                    ordinalAltereduser = drSource.GetOrdinal("LastUser");
                }

                while (drSource.Read())
                {
                    Copy_TestCancel();

                    strValue = drSource.GetString(ordinalItemName);
                    // Rows other than these two still pass through Copy_TestCancel, so they count
                    // toward progress, but nothing is copied from them.
                    if (strValue == "PurgeLogInterval" || strValue == "WinLogLevel"              )
                    {
                    newSetting = new SPI_Control();
                    if (strValue == "PurgeLogInterval")
                    {
                        newSetting.ItemName = "LogRetention";
                    }
                    else
                    {
                        newSetting.ItemName = strValue;
                    }

                    string strText = "";
                    if (!drSource.IsDBNull(ordinalItemDescription))
                    {
                        strText = drSource.GetString(ordinalItemDescription);
                    }
                    // The description is clipped to the target's maximum text length. When
                    // clipping happens, the label "SPI_Control description for: " plus the item
                    // name is added to the truncation list.
                    newSetting.ItemDescription = this.MaxTextValue(strText, "SPI_Control description for: " + strValue);

                    long lBigIntValue;
                    // For version 80 and up, a nonzero Integer2Value is merged with IntegerValue
                    // by SPI_IntegersToLong. When Integer2Value is 0, or the source is older,
                    // IntegerValue is just widened, so 30 becomes 30L.
                    if (m_SourceDBVersion >= 80)
                    {
                        int intCombine2Value = drSource.GetInt32(ordinalInteger2Value);
                        if (intCombine2Value != 0)
                        {
                            lBigIntValue = SPIBase.SPI_IntegersToLong(intCombine2Value, drSource.GetInt32(ordinalIntegerValue));
                        }
                        else
                        {
                            lBigIntValue = drSource.GetInt32(ordinalIntegerValue);
                        }
                    }
                    else
                    {
                        lBigIntValue = drSource.GetInt32(ordinalIntegerValue);
                    }
                    newSetting.BigIntValue = (long?)lBigIntValue;
                    // Null currency, date and float values become decimal 0, DBDateZero and 0.0,
                    // so every nullable target field gets a value.
                    if (drSource.IsDBNull(ordinalCurrencyValue))
                    {
                        newSetting.CurrencyValue = (decimal?)decimal.Zero;
                    }
                    else
                    {
                        newSetting.CurrencyValue = (decimal?)drSource.GetDecimal(ordinalCurrencyValue);
                    }
                    if (drSource.IsDBNull(ordinalDateValue))
                    {
                        newSetting.DateValue = (DateTime?)SPIBase.DBDateZero;
                    }
                    else
                    {
                        // The date goes through SPI_UseDBDateZero, which maps an unparseable value
                        // to DBDateZero. ToUTC is left at false, so no time zone conversion is
                        // done.
                        newSetting.DateValue = (DateTime?)SPI_UseDBDateZero(drSource.GetValue(ordinalDateValue));
                    }
                    if (drSource.IsDBNull(ordinalFloatValue))
                    {
                        newSetting.FloatValue = (double?)0D;
                    }
                    else
                    {
                        newSetting.FloatValue = (double?)drSource.GetDouble(ordinalFloatValue);
                    }

                    string strTextValue = "";
                    if (!drSource.IsDBNull(ordinalStringValue))
                    {
                        strTextValue = drSource.GetString(ordinalStringValue);
                    }
                    newSetting.StringValue = this.MaxTextValue(strTextValue, "SPI_Control string value for: " + strValue);

                    string strAlterUser = "";
                    if (!drSource.IsDBNull(ordinalAltereduser))
                    {
                        strAlterUser = drSource.GetString(ordinalAltereduser);
                    }


                    newSetting.AlterUser = strAlterUser;
                    newSetting.AlterDate = drSource.GetDateTime(ordinalAlteredDate);
                    newSetting.AlterHubId = 0;

                    // The entry is keyed by the new name, so the PurgeLogInterval row is stored
                    // under "LogRetention".
                    m_MigratedControlRows.Add(newSetting.ItemName, newSetting);
                    }
                }

                if (drSource != null)
                {
                    drSource.Close();
                    drSource = null;
                }

                // m_RecCount counts every row read through Copy_TestCancel, including the ones
                // that were skipped. The {0:n0} format adds group separators, so 1234 shows as
                // "1,234" under an English culture.
                SetStatusMessage(string.Format("Converted {0:n0} Control records.", m_RecCount));

                return;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                if (drSource != null)
                {
                    drSource.Close();
                    drSource = null;
                }

                SPIBaseSource.cSPI.SPIExit(nDbg);
            }
        }




        /// <summary>
        /// Called once per processed row. If Cancel has set CancelRequested, the user is asked to
        /// confirm: a yes passes error 1001 "Job canceled by user." to SPI_ErrAttach, and a no
        /// clears the flag so the prompt waits for another click. ProgressIncrement must be
        /// nonzero, because the modulo below would throw on 0.
        /// </summary>
        private void Copy_TestCancel(int ProgressIncrement = 100)
        {
            if (CancelRequested)
            {
                if (Globals.g_WPFThemes.DisplayConfirm("Do you want to cancel the processing of your database? "))
                {
                    SPIBaseSource.cSPI.SPI_ErrAttach(1001, "Job canceled by user.");
                }
                else
                {
                    CancelRequested = false;
                }
            }

            // With the default of 100, only calls 100, 200, 300 and so on update
            // BusyProgressMessage. This keeps UI updates to one per hundred rows.
            ++m_RecCount;
            if (m_RecCount % ProgressIncrement == 0)
            {
                BusyProgressMessage = string.Format("{0:n0} records processed", m_RecCount);
            }
        }

        /// <summary>
        /// Round-trips the value through Convert.ToString and DateTime.TryParse, using the current
        /// culture. DBNull or unparseable input gives DBDateZero. With ToUTC set, a parsed value is
        /// converted to UTC unless it equals DBDateZero; the sentinel is left untouched so later
        /// comparisons against it still match.
        /// </summary>
        private DateTime SPI_UseDBDateZero(object DateObj, bool ToUTC = false)
        {
            DateTime dt = default;
            if (Convert.IsDBNull(DateObj))
            {
                dt = SPIBase.DBDateZero;
            }
            else if (!DateTime.TryParse(Convert.ToString(DateObj), out dt))
            {
                dt = SPIBase.DBDateZero;
            }
            else if (ToUTC && dt != SPIBase.DBDateZero)
            {
                dt = dt.ToUniversalTime();
            }

            return dt;
        }



        private string UpgradeTranslations(string SourceText, int ItemType)
        {
            // Brings a stored credential to the current encrypted format, with ItemType passed
            // through to the SPICrypto translate calls. The checks run in order: empty after
            // trimming gives "", "*7" or "*8" is kept, "*4" to "*6" is re-encrypted, "*3" gives
            // "", and anything else takes the CryptoAPI path. Every failure returns "" rather than
            // throwing.
            string strNew = null;

            strNew = "";
            try
            {
                // Trim(' ') removes only spaces, so " *7abc " becomes "*7abc", but tabs and
                // newlines stay in place.
                SourceText = (SourceText ?? "").Trim(' ');

                // ' Just skip over empty strings.
                if ((SourceText ?? "").Length == 0)
                {
                    return strNew;
                }

                // ' New encrypted strings start With "*7."
                if (SourceText.StartsWith("*7") || SourceText.StartsWith("*8"))
                {
                    strNew = SourceText;
                    return strNew;
                }

                // ' Old encrypted strings start With "*6." or yet other old encyrption starts with *4 or *5.
                if (SourceText.StartsWith("*4") || SourceText.StartsWith("*5") || SourceText.StartsWith("*6"))
                {
                    // An older prefix is decoded with TranslateFrom and re-encoded with
                    // TranslateTo under the same ItemType, so the result is in the current format.
                    strNew = SPICrypto.Symmetric.TranslateTo(SPICrypto.Symmetric.TranslateFrom(SourceText, ItemType), ItemType);
                    return strNew;
                }


                // ' Empty strings are returned as "*3."  We need to verify against
                // ' Empty string that will come from the source a simple empty string.
                if (SourceText == "*3")
                {
                    // The comparison is exact and made after trimming, so "*3" alone returns "",
                    // while something like "*3x" moves on to the CryptoAPI path.
                    return strNew;
                }

                // ' Otherwise, if encrypted with the SureSync method, decrypt it here.
                IntPtr hProv = IntPtr.Zero;
                // The CryptoAPI chain is: acquire a context, create an MD5 hash, derive a key from
                // it, then decrypt. Each step needs the handle from the step before it, so the
                // first failure ends the method.
                string pszProvider = "SPIAgentBase";
                string pszContainer = "Microsoft Base Cryptographic Provider v1.0";
                int dwProvType = WinAPIs.PROV_RSA_FULL;
                int dwFlags = 40;   // CRYPT_NEWKEYSET | CRYPT_MACHINE_KEYSET
                // On any failure in this chain, the Win32 error is logged in decimal and hex when
                // logging is on; for example, error 5 is written as "Error=5 0x5". The alert is
                // shown only once per run, because UpgradeTranslations_DisplayedWarning stays set
                // afterwards. The method then returns "", so the caller stores an empty
                // credential.
                if (!WinAPIs.CryptAcquireContext(ref hProv, pszProvider, pszContainer, dwProvType, dwFlags))
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        int lnErr = Marshal.GetLastWin32Error();
                        string strLogMsg = string.Format("Error={0} 0x{0:x}, {1}, from CryptAcquireContext. Encrypted value set to an empty string. ", lnErr, SPIBaseW.DecodeAPIError(lnErr));
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(strLogMsg);
                    }
                    if (!UpgradeTranslations_DisplayedWarning)
                    {
                        string hr = "We are unable to convert the user names And passwords on your agents and paths because you are upgrading from a very old version of SureSync. You will need to manually set these values. ";
                        Globals.g_WPFThemes.DisplayAlert(hr);
                        SetStatusMessage(hr);

                        UpgradeTranslations_DisplayedWarning = true;
                    }
                    return strNew;
                }

                IntPtr hHash = IntPtr.Zero;
                if (!WinAPIs.CryptCreateHash(hProv, WinAPIs.CALG_MD5, IntPtr.Zero, 0, ref hHash))
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        int lnErr = Marshal.GetLastWin32Error();
                        string strLogMsg = string.Format("Error={0} 0x{0:x}, {1}, from CryptCreateHash. Encrypted value set to an empty string. ", lnErr, SPIBaseW.DecodeAPIError(lnErr));
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(strLogMsg);
                    }
                    if (!UpgradeTranslations_DisplayedWarning)
                    {
                        string hr = "We are unable to convert the user names and passwords on your agents and paths because you are upgrading from a very old version of SureSync. You will need to manually set these values. ";
                        Globals.g_WPFThemes.DisplayAlert(hr);
                        SetStatusMessage(hr);

                        UpgradeTranslations_DisplayedWarning = true;
                    }
                    return strNew;
                }

                IntPtr hKey = IntPtr.Zero;
                if (!WinAPIs.CryptDeriveKey(hProv, 26625, hHash, 0, ref hKey))   // CALG_RC4
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        int lnErr = Marshal.GetLastWin32Error();
                        string strLogMsg = string.Format("Error={0} 0x{0:x}, {1}, from CryptDeriveKey. Encrypted value set to an empty string. ", lnErr, SPIBaseW.DecodeAPIError(lnErr));
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(strLogMsg);
                    }
                    if (!UpgradeTranslations_DisplayedWarning)
                    {
                        string hr = "We are unable to convert the user names and passwords on your agents and paths because you are upgrading from a very old version of SureSync. You will need to manually set these values. ";
                        Globals.g_WPFThemes.DisplayAlert(hr);
                        SetStatusMessage(hr);

                        UpgradeTranslations_DisplayedWarning = true;
                    }
                    return strNew;
                }

                StringBuilder pbData = new StringBuilder(256);
                int nSourceSize = pbData.Capacity;
                // nSourceSize goes in as the buffer capacity of 256, and CryptDecrypt updates it
                // through the ref parameter.
                if (!WinAPIs.CryptDecrypt(hKey, IntPtr.Zero, true, 0, pbData, ref nSourceSize))
                {
                    pbData.Capacity = nSourceSize;

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        int lnErr = Marshal.GetLastWin32Error();
                        string strLogMsg = string.Format("Error={0} 0x{0:x}, {1}, from CryptDecrypt. Encrypted value set to an empty string. ", lnErr, SPIBaseW.DecodeAPIError(lnErr));
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(strLogMsg);
                    }

                    if (!UpgradeTranslations_DisplayedWarning)
                    {
                        string hr = "We are unable to convert the user names and passwords on your agents and paths because you are upgrading from a very old version of SureSync. You will need to manually set these values. ";
                        Globals.g_WPFThemes.DisplayAlert(hr);
                        SetStatusMessage(hr);
                        UpgradeTranslations_DisplayedWarning = true;
                    }
                    return strNew;
                }

                // ' Return the pbData string result to the actual requested buffer size.
                pbData.Capacity = nSourceSize;

                // The derived key handle is released once decryption is done.
                WinAPIs.CryptDestroyKey(hKey);

                // The decrypted text is re-encrypted with TranslateTo, so it comes out in the same
                // current format as the other branches.
                strNew = SPICrypto.Symmetric.TranslateTo(pbData.ToString(), ItemType);
                return strNew;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and the one-time warning is shown, but nothing is
                // rethrown. The method returns "", so one bad value does not stop the migration.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                if (!UpgradeTranslations_DisplayedWarning)
                {
                    string hr = "We are unable to convert the user names and passwords on your agents and paths because you are upgrading from a very old version of SureSync. You will need to manually set these values. ";
                    Globals.g_WPFThemes.DisplayAlert(hr);
                    SetStatusMessage(hr);
                    UpgradeTranslations_DisplayedWarning = true;
                }
            }

            return strNew;
        }

        private void SetStatusMessage(string Message)
        {
            // The converters call this from a worker thread. BeginInvoke queues the same call on
            // the UI thread and returns without waiting, and only that UI-thread call touches
            // txtStatus.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    SetStatusMessage(Message);
                }));
                return;
            }



            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg("Status Message: " + Message);
            }

            // A newline is added only when the box already has text, so the first message has no
            // blank line in front of it.
            if ((txtStatus.Text ?? "").Length > 0)
            {
                txtStatus.Text += Environment.NewLine;
            }

            txtStatus.Text += Message;
        }




        /// <summary>
        /// Clips SourceText to cAdoNet.MaxTextLengthNum(AsIndex) and adds IdText to m_TruncatedText
        /// whenever clipping happens. If the limit were 255, a 300-character value would keep its
        /// first 255 characters and be listed. Without an adapter, or for null or short input, the
        /// text comes back unchanged, and null stays null.
        /// </summary>
        private string MaxTextValue(string SourceText, string IdText, bool AsIndex = false)
        {
            string strValue = null;
            if (Globals.cAdoNet != null)
            {
                if ((SourceText ?? "").Length > Globals.cAdoNet.MaxTextLengthNum(AsIndex))
                {
                    strValue = SPIBase.Left(SourceText, Globals.cAdoNet.MaxTextLengthNum(AsIndex));
                    m_TruncatedText = m_TruncatedText + IdText + Environment.NewLine;
                }
                else
                {
                    strValue = SourceText;
                }
            }
            else
            {
                strValue = SourceText;
            }

            return strValue;
        }


        /// <summary>
        /// Returns, through the ref parameter, the id of the volume in m_MigratedVolumes that
        /// matches this server and path, creating one if none exists. The path match ignores case,
        /// so "c:\data" and "C:\DATA" find the same volume. The method returns true on every normal
        /// exit; exceptions are shown and then rethrown.
        /// </summary>
        private bool FindOrCreateVolume(string DriveOrShare, int AgentId, int ServerId, SPIStdEnumLib.MFTEnums.StorageTypes StorageType, ref int VolumeId)
        {
            bool bResult = false;
            int nDbg = 0;

            try
            {
                nDbg = SPIBaseSource.cSPI.SPIEnter("MainWindow.FindOrCreateVolume");

                MFTDbHubLib.Volume volume = m_MigratedVolumes.Values.Where(v => v.ServerId == ServerId && v.VolumePath.ToUpperInvariant() == DriveOrShare.ToUpperInvariant()).FirstOrDefault();
                if (volume == null)
                {
                    // A new volume gets an id from HubManager, an empty name, zero serial and
                    // flags, this hub as its primary hub, and an "Upgrade" stamp. It is stored
                    // under its VolumeId so that later calls can find it.
                    volume = new MFTDbHubLib.Volume();
                    volume.VolumeId = HubManager.GetNewVolumeId();
                    volume.AgentId = AgentId;
                    volume.ServerId = ServerId;
                    volume.VolumeName = "";
                    volume.VolumePath = DriveOrShare;
                    volume.VolumeSerial = 0;
                    volume.Flags = 0;
                    volume.PrimaryHubId = Globals.g_cMFTDb.HubId;
                    volume.AlterDate = DateTime.UtcNow;
                    volume.AlterUser = "Upgrade";
                    volume.AlterHubId = 0;
                    m_MigratedVolumes.Add(volume.VolumeId, volume);
                }
                else if (AgentId != volume.AgentId && AgentId == ServerId)
                {
                    volume.AgentId = AgentId;
                }

                VolumeId = volume.VolumeId;
                bResult = true;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, null);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nDbg);
            }

            return bResult;
        }

        #region "Init code"

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            int nDbg = 0;
            try
            {
                // Runs AppInitializeMFTUtil.AppInit when the window loads and closes the window if
                // it returns false. Otherwise DataContext is set to the window itself, so XAML
                // bindings read its properties, which raise change notices through
                // INotifyPropertyChanged.
                nDbg = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name);
                var startup = new AppInitializeMFTUtil();
                if (!startup.AppInit())
                {
                    Close();
                    return;
                }

                this.DataContext = this;

                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
                return;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nDbg);
            }
        }


        private void cmdOpenSureSyncDB_Click(object sender, RoutedEventArgs e)
        {
            int nDbg = 0;
            try
            {
                nDbg = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name);

                // If we previously had an open sqlite file, be sure that it is closed now.
                if (Globals.cAdoNet != null)
                {
                    // The old adapter is closed and disposed before it is replaced, so only one
                    // source connection stays open.
                    Globals.cAdoNet.CloseDB(false);
                    Globals.cAdoNet.Dispose();
                    Globals.cAdoNet = null;
                }

                // cSyncDBAccess is built on the new adapter, so it has to be recreated every time
                // cAdoNet is replaced.
                Globals.cAdoNet = new MELRADEXAdoNet(SPIBaseSource.cSPI);
                Globals.cSyncDBAccess = new SyncDBAccess(SPIBaseSource.cSPI, Globals.cAdoNet);

                var opendatabase = new OpenDatabase();
                Globals.SetWinOwner(opendatabase);
                // If the open dialog returns false, nothing more happens and the panels stay as
                // they were.
                if (!opendatabase.OpenExistingOldSureSyncDB())
                {
                    return;
                }

                bool bConnected = false;
                Globals.cAdoNet.OpenDatabase("", ref bConnected);

                m_SourceDBVersion = GetV8SourceDatabaseVersion();
                // The accepted range runs from 31 (version 3.1 times ten) up to
                // m_MaxV8SourceDBVersionSupported. A failed version read returns 0, which is
                // rejected here.
                if (m_SourceDBVersion < 31 || m_SourceDBVersion > m_MaxV8SourceDBVersionSupported)
                {
                    Globals.g_WPFThemes.DisplayAlert("Your database was Not recognized as a valid SureSync database. Your source database must be from SureSync 3.1 through version 8.0. ");
                    return;
                }

                // Shows an empty name instead of null when the adapter reports no database name.
                SureSyncDBName = Globals.cAdoNet.DatabaseName ?? "";


                // Hiding the open panel and showing the create group moves the user on to the next
                // step.
                panelOpenSureSyncDB.Visibility = System.Windows.Visibility.Collapsed;
                grpMFTDB.Visibility = System.Windows.Visibility.Visible;

                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
                return;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nDbg);
            }
        }


        private async void cmdCreateMFTDB_Click(object sender, RoutedEventArgs e)
        {
            int nDbg = 0;

            try
            {
                // Asks for confirmation and then runs the migration that matches
                // m_SourceDBVersion. Declining the prompt returns before any state changes.
                nDbg = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name);

                if (Globals.g_WPFThemes.DisplayConfirm("This utility will create a new \"MFTools V9\" SQLite database that will replace your SureSync data files and use them instead. " +
                "This cannot be reversed and you will no longer be able to use the old \"SureSync 3.x -8.x\" database. You will not be able to run both database simultaneously." +
                Environment.NewLine + Environment.NewLine +
                "If MFTools is installed as a service the service will be shut off temporarily until the upgrade is complete." +
                Environment.NewLine + Environment.NewLine +
                "Do you want to continue creating the new database? ", this, null, WindowStartupLocation.CenterScreen) == false)
                {
                    return;
                }


                // ' Ensure the database version is 9 or less and it is either at version v6-8 or at version 9.0 and 9.1.
                if (m_SourceDBVersion >= 92)
                {
                    Globals.g_WPFThemes.DisplayAlert("Your database was not recognized as a valid database for the migration to V9.");
                    return;
                }



                BusyTaskMessage = "Creating your new MFTools database.";

                CancelRequested = false;
                // Convert and the checkbox are disabled for the run. The checkbox value is copied
                // into m_CheckedDisabledServersIsChecked so that the worker reads a field instead
                // of a WPF control, which only the UI thread may touch. A null IsChecked leaves
                // the earlier field value in place.
                cmdConvert.IsEnabled = false;

                chkDisableServers.IsEnabled = cmdConvert.IsEnabled;
                if (chkDisableServers.IsChecked.HasValue)
                    m_CheckedDisabledServersIsChecked = Convert.ToBoolean(chkDisableServers.IsChecked);

                // During the run Cancel is shown and Close is hidden; nothing in this method
                // restores them.
                cmdCancel.Visibility = System.Windows.Visibility.Visible;
                cmdClose.Visibility = System.Windows.Visibility.Hidden;
                panelMessages.Visibility = System.Windows.Visibility.Visible;

                SetStatusMessage("Creating your new MFTools database");


                // ' ############# Start migrations here ####################################

                if (m_SourceDBVersion >= 90)
                {
                    // LongRunning asks the scheduler for a dedicated thread. After the await, the
                    // method resumes on the UI context.
                    await System.Threading.Tasks.Task.Factory.StartNew(() => ConvertV9Database(), System.Threading.Tasks.TaskCreationOptions.LongRunning);
                }
                else
                {
                    await System.Threading.Tasks.Task.Factory.StartNew(() => ConvertV8Database(), System.Threading.Tasks.TaskCreationOptions.LongRunning);
                }



                // ' ############# End migrations here ####################################


                return;
            }
            catch (Exception ex)
            {
                // This handler is async void, so any exception not caught here would reach the
                // dispatcher. Instead it is shown to the user and the method returns.
                Globals.g_WPFThemes.DebugNotify(ex, this);
                return;       // throw (this may cause the app to exit).
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nDbg);
            }
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            int nDbg = 0;
            try
            {
                nDbg = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name);
                // Only sets the flag. The worker notices it in Copy_TestCancel when the next
                // record is processed.
                CancelRequested = true;

                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
                return;      // throw (this may cause the app to exit).
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nDbg);
            }
        }
        private async void cmdConvert_Click(object sender, RoutedEventArgs e)
        {
            int nDbg = 0;
            try
            {
                // Runs the same migration as the create button, but without the confirmation
                // prompt or the upper version check, and here Close is collapsed rather than
                // hidden.
                nDbg = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name);

                CancelRequested = false;

                BusyTaskMessage = "Converting your SureSync database to an MFT database";

                cmdConvert.IsEnabled = false;
                chkDisableServers.IsEnabled = cmdConvert.IsEnabled;
                if (chkDisableServers.IsChecked.HasValue)
                    m_CheckedDisabledServersIsChecked = Convert.ToBoolean(chkDisableServers.IsChecked);

                cmdCancel.Visibility = Visibility.Visible;
                cmdClose.Visibility = System.Windows.Visibility.Collapsed;
                panelMessages.Visibility = System.Windows.Visibility.Visible;

                SetStatusMessage("Converting your SureSync database to an MFT database");


                if (m_SourceDBVersion >= 90)
                {
                    // This task is awaited, so exceptions thrown by the converter here reach the
                    // catch below.
                    await System.Threading.Tasks.Task.Factory.StartNew(() => ConvertV9Database(), System.Threading.Tasks.TaskCreationOptions.LongRunning);
                }
                else
                {
                    await System.Threading.Tasks.Task.Factory.StartNew(() => ConvertV8Database(), System.Threading.Tasks.TaskCreationOptions.LongRunning);
                }


                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
                return;     // throw (this may cause the app to exit).
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nDbg);
            }
        }




        private void cmdClose_Click(object sender, RoutedEventArgs e)
        {
            // Closes the window without checking whether a migration is still running.
            Close();
        }

        #endregion

        private int GetV8SourceDatabaseVersion()
        {
            // Reads DBVersion from the older database's control data and returns it as a whole
            // number times ten, with 0 meaning it could not be found. The first read expects an
            // integer; a result of 0 means the value is missing or stored in the older decimal
            // form.
            int intSourceDBVersion = 0;

            int nDbg = 0;

            intSourceDBVersion = 0;
            try
            {
                nDbg = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name);

                bool bConnected = false;
                Globals.cAdoNet.OpenDatabase("", ref bConnected);

                int intVer = 0;
                // Errors from the two reads are swallowed so that the fallback below still runs.
                // Convert.ToInt32 rounds to the nearest integer, so a small floating-point error
                // in 7.9 * 10 still gives 79.
                try
                {
                    intVer = Globals.cSyncDBAccess.ControlValueGet("DBVersion", intVer);
                    if (intVer == 0)
                    {
                        // ' Old versioning was number which should be multiplied by 10 to ensure between 34 thru 80. (e.g. 7.9 -> 79)
                        intVer = Convert.ToInt32(Convert.ToDouble(Globals.cSyncDBAccess.ControlValueGet("DBVersion", 0m)) * 10d);
                    }
                }
                catch (Exception ex)
                {
                }

                // The fallback reads CurrencyValue from the Control table where ItemCode is
                // 'DBVersion'. With no matching row, intVer stays 0.
                if (intVer == 0)
                {
                    try
                    {
                        // Fallback in case the row doesn't exist.
                        var tblControl = new System.Data.DataTable();
                        System.Data.DataTable dtblErrors = null;
                        int nRowsAffected = 0;
                        System.Data.SqlClient.SqlCommand cmd = null;

                        System.Data.OleDb.OleDbCommand ofi = null;
                        Globals.cAdoNet.FillDataTable("Select CurrencyValue from Control Where ItemCode='DBVersion'", ref dtblErrors, System.Data.CommandType.Text, 90, null, null, false, tblControl, ref nRowsAffected, ref cmd, ref ofi);
                        if (tblControl.Rows.Count > 0)
                        {
                            // ' Old versioning was number which should be multiplied by 10 to ensure between 34 thru 80. (e.g. 7.9 -> 79)
                            intVer = Convert.ToInt32(Convert.ToDouble(tblControl.Rows[0]["CurrencyValue"]) * 10d);
                        }
                        tblControl.Dispose();

                    }
                    catch (Exception ex)
                    {
                    }
                }

                // The result is 0 if every read failed. The caller rejects that as below 31.
                intSourceDBVersion = intVer;


                return intSourceDBVersion;
            }
            catch (Exception ex)
            {
                // Unexpected failures are shown to the user, and the value found so far (0 at this
                // point) is returned.
                Globals.g_WPFThemes.DebugNotify(ex, this);
                return intSourceDBVersion;        // throw (this may cause the app to exit).
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nDbg);
            }
        }



        private void cmdOpenSureSync9DB_Click(object sender, RoutedEventArgs e)
        {
            int nDbg = 0;
            try
            {
                // Opens a version 9 source chosen from the dialog, validates it, reconnects
                // cAdoNet to it and stores its DBVersion.
                nDbg = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name);

                var opendatabase = new OpenDatabase();
                Globals.SetWinOwner(opendatabase);
                // Null means the dialog closed without a selection.
                var databaseobj_mru = opendatabase.OpenExistingSureSyncDB();
                if (databaseobj_mru is null)
                {
                    return; // nothing was selected 
                }

                Globals.g_Sync9DBAccess = new SyncSQLDBLib.SyncSQLDB(SPIBaseSource.cSPI, Globals.g_WPFThemes);

                // ValidateDB returns an exception that describes the problem, or null when the
                // database is valid.
                var ex = Globals.g_Sync9DBAccess.ValidateDB(SyncSQLDB.ValidateDB_Options.None, databaseobj_mru);
                if (ex is object)
                {
                    Globals.g_WPFThemes.DisplayAlert("Your database was not recognized as a valid SureSync 9 database. " + Environment.NewLine + SPIException.SPI_ExceptionMessage(ex));
                    return;
                }

                // "Create MFT Database" reads the source's DBVersion through cAdoNet, so this path
                // opens the source there too, as the older database's path does.
                if (Globals.cAdoNet != null)
                {
                    Globals.cAdoNet.CloseDB(false);
                    Globals.cAdoNet.Dispose();
                }
                // The new adapter takes Register1 and Register2 from the selected entry; the
                // previous adapter was closed and disposed just above.
                Globals.cAdoNet = new MELRADEXAdoNet(SPIBaseSource.cSPI) { Register1 = databaseobj_mru.Register1, Register2 = databaseobj_mru.Register2 };
                Globals.cSyncDBAccess = new SyncDBAccess(SPIBaseSource.cSPI, Globals.cAdoNet);
                // The failover partner, instance and database name are saved before OpenDatabase
                // so that it connects to the selected server.
                Globals.cAdoNet.SaveConnectionInfo("", databaseobj_mru.SQLFailoverPartner, "", databaseobj_mru.SQLInstanceName, databaseobj_mru.DatabaseName);
                bool bConnected = false;
                Globals.cAdoNet.OpenDatabase("", ref bConnected);

                // Shows the source as "database on instance", for example "Sync on SQL1".
                SureSyncDBName = string.Format("{0} on {1}", databaseobj_mru.DatabaseName, databaseobj_mru.SQLInstanceName);
                panelOpenSureSyncDB.Visibility = System.Windows.Visibility.Collapsed;
                grpMFTDB.Visibility = System.Windows.Visibility.Visible;

                // This version is read through g_Sync9DBAccess. A value of 90 or more routes the
                // create and convert buttons to ConvertV9Database.
                m_SourceDBVersion = Globals.g_Sync9DBAccess.ControlValueGet("DBVersion", 0);


                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
                return;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nDbg);
            }
        }
    }
}
