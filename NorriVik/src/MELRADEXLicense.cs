/*
 * Loads signed license XML packages into DBLicense datasets, checks their signatures, and folds
 * every license row and activation record into one MELRADEX_LicenseSummary per product, keyed by
 * ProductIds. Two datasets are kept side by side. The primary license is checked against the
 * embedded public key. The temporary license is rebuilt from the primary one, carries usage
 * counters and locally granted machine activations, and is re-signed with a fresh key each time it
 * is written out. LoadLicenses (or LoadLicenseString for the primary followed by the temporary
 * text) must run first. UseLicense, IncrementLicenseUsage and ComputeUsageFromActivations then
 * change the in-memory summaries, and SaveLicenseChanges or SaveLicenseChangesToFile write those
 * changes back into the temporary dataset and its files. ExecuteServiceRequest and
 * ActivateLicenses exchange encrypted requests with a SOAP license service, and
 * MELRADEX_ValidateProdSerial separately decodes hyphenated numeric serial numbers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using LandaRia;
using SPICryptoLib;
using SPIStdBaseWLib;
using NorriVik.Properties;
using NorriVik.SPILicServ;
using ProductIds = LandaRia.SPIBase.ProductIds;

namespace NorriVik
{
   // -----------------------------------------------------------------------------
   public class MELRADEXLicense: IDisposable
   {
      /// <summary>
      /// Option bits stored in each license row's LicOptions column and ORed together into
      /// MELRADEX_LicenseSummary.LicOptions. LoadLicenseString sets Trial on rows flagged IsTrial.
      /// OptionalActivations stops MachineActivationRequired from being set on a machine. The value
      /// 64 is the same bit that MELRADEX_ValidateProdSerial tests for server serials, and 2 is the
      /// bit it tests for the first-use window. Bit 8 has no member here and is supplied by
      /// LicDate_Option.NoGrace.
      /// </summary>
      [Flags]
      public enum LicenseOptions
      {
         None = 0, 
         Trial = 1,
         Trial30 = 2,
         OptionalActivations = 4,
         Servers = 64
      }
      /// <summary>
      /// Per-machine bits held in the Flags column of activation rows and in
      /// MELRADEX_ActiveMachine.Flags. When licenses are loaded, FromTrial, FromServerLicense and
      /// MachineActivationRequired are recomputed from the owning license row, and the two request
      /// bits are always cleared. SaveLicenseChanges reads DeActivationRequest to decide which rows
      /// to copy into the temporary license.
      /// </summary>
      [Flags]
      public enum Activations_Flags
      {
         None = 0,
         ActivationRequest = 0x01,
         DeActivationRequest = 0x02,
         SaveRecord = 0x04,
         MachineActivationRequired = 0x08,
         FromTrial = 0x10,
         FromServerLicense = 0x20,
         Expired = 0x40,
         TestWebCon = 0x80,
         // the names the licence forms use for the flags above
         ActivationNeeded = ActivationRequest,
         DeactivationRequested = DeActivationRequest,
         PendingActivation = MachineActivationRequired,
         Demo = FromTrial
      }
      /// <summary>
      /// Licence date options, tested against a summary's LicOptions bits.
      /// </summary>
      public static class LicDate_Option
      {
         /// <summary>
         /// Cast from 8 because LicenseOptions declares no member for this bit; test it with
         /// (summary.LicOptions &amp; NoGrace) != 0.
         /// </summary>
         public const LicenseOptions NoGrace = (LicenseOptions)8;
      }
      // -----------------------------------------------------------------------------
      public enum SystemIdTypes : short
      {
         None = 0,
         ComputerName = 1,
         ComputerAccessName = 2,
         SID = 3,
         ProcessorId = 5,
         RootVolumeId = 6,
         OSVersionString = 7
      }
      // -----------------------------------------------------------------------------
      public enum LicenseRequestType
      {
         LicenseAdd = 11,
         LicenseDelete = 12,
         LicenseUpdate = 13,
         GroupAdd = 21,
         GroupDelete = 22,
         GroupUpdate = 23,
         Package = 31,
         ActivateLicenses = 41
      }
      /// <summary>
      /// Values for the LicenseType column; LoadLicenseString fills the column when it is null,
      /// choosing Trial for IsTrial rows, Temporary for rows with a real expiration, and Permanent
      /// otherwise.
      /// </summary>
      public enum LicenseType
      {
         Permanent = 0,
         Trial = 1,
         Temporary = 2,
         Subscription = 3
      }

      /// <summary>
      /// Prefix for the method names passed to SPIEnter, so trace entries read
      /// "MELRADEXLicense.&lt;method&gt;".
      /// </summary>
      private const string ModuleName = "MELRADEXLicense";

      /// <summary>
      /// Created by the constructor from the shared SPIBase context; internal so other code in the
      /// assembly can reuse the same crypto helper.
      /// </summary>
      internal SPICrypto g_cCrypto;
      /// <summary>
      /// Parsed from the primary package's OrgId string; MergeInTempLicense compares both the
      /// stored temporary package and each of its license rows against it and drops data that
      /// belongs to another organisation.
      /// </summary>
      private int m_LicensedOrgId;
      private ProductIds m_PrimaryProductId;
      /// <summary>
      /// One summary per product. It is created lazily by LicenseSummary, replaced with an empty
      /// dictionary on each primary load, and added to (not reset) when a temporary license is
      /// loaded or rebuilt.
      /// </summary>
      private Dictionary<ProductIds, MELRADEX_LicenseSummary> m_LicenseSummaries;

      /// <summary>
      /// The primary dataset; every temporary-license path reads it, so it must be loaded before
      /// any temporary license is loaded or created.
      /// </summary>
      private DBLicense m_PrimaryLicenseDB;
      /// <summary>
      /// The exact text last loaded as the primary license, kept unchanged so PrimaryLicenseXML can
      /// write back the signed document byte for byte.
      /// </summary>
      private string m_PrimaryLicenseString;
      /// <summary>
      /// The temporary dataset, either loaded from the stored temporary file or copied from the
      /// primary by CreateTempLicenseDB; SaveLicenseChanges writes counters and activations into
      /// it.
      /// </summary>
      private DBLicense m_TempLicenseDB;
      /// <summary>
      /// Sorted cache of excluded serial strings read from MELRADEXInit5A.bin. It is loaded on the
      /// first call that finds it null or empty, so a failed load is retried on the next call.
      /// </summary>
      private string[] MELRADEX_ValidateProdSerial_LicExcludes;
      private HashSet<SPIBase.ProductIds> _AllProductsAllowingActivation;
      /// <summary>
      /// Fixed set of products whose machine activations are tracked; it is built on first read and
      /// then reused. SaveLicenseChanges, MergeInTempLicense and ProductsAllowingActivation filter
      /// on it.
      /// </summary>
      public HashSet<SPIBase.ProductIds> AllProductsAllowingActivation
      {
         get
         {
            if (_AllProductsAllowingActivation == null)
            {
               _AllProductsAllowingActivation = new HashSet<ProductIds>();
               _AllProductsAllowingActivation.Add(ProductIds.Archivist);
               _AllProductsAllowingActivation.Add(ProductIds.ArchivistWeb);
               _AllProductsAllowingActivation.Add(ProductIds.ArchivistX);
               _AllProductsAllowingActivation.Add(ProductIds.ClipperBeacon);
               _AllProductsAllowingActivation.Add(ProductIds.ClipperBlade);
               _AllProductsAllowingActivation.Add(ProductIds.ClipperKite);
               _AllProductsAllowingActivation.Add(ProductIds.ClipperSail);
               _AllProductsAllowingActivation.Add(ProductIds.ClipperWeb);
               _AllProductsAllowingActivation.Add(ProductIds.CompanyKeys);
               _AllProductsAllowingActivation.Add(ProductIds.DesktopManager);
               _AllProductsAllowingActivation.Add(ProductIds.FormFusionGo);
               _AllProductsAllowingActivation.Add(ProductIds.FormFusionServer);
               _AllProductsAllowingActivation.Add(ProductIds.FormFusionWeb);
               _AllProductsAllowingActivation.Add(ProductIds.MailLogWeb);
               _AllProductsAllowingActivation.Add(ProductIds.MailLogX);
               _AllProductsAllowingActivation.Add(ProductIds.MailMeterWeb);
               _AllProductsAllowingActivation.Add(ProductIds.MailMeterX);
               _AllProductsAllowingActivation.Add(ProductIds.PracticeManager);
               _AllProductsAllowingActivation.Add(ProductIds.RouterServer);
               _AllProductsAllowingActivation.Add(ProductIds.RouterService64);
               _AllProductsAllowingActivation.Add(ProductIds.XL10RecoveryToolkit);
            }
            return _AllProductsAllowingActivation;
         }
      }
      /// <summary>
      /// Organisation and group names come from the first LicensePackages and LicenseGroups rows of
      /// the primary license and stay empty until one is loaded.
      /// </summary>
      private string m_LicensedOrgName = "";
      public string LicensedOrgName
      {
         get
         {
            return m_LicensedOrgName;
         }
      }
      public int LicensedOrgId
      {
         get
         {
            return m_LicensedOrgId;
         }
      }
      private string m_LicensedGroupName = "";
      public string LicensedGroupName
      {
         get
         {
            return m_LicensedGroupName;
         }
      }

      /// <summary>
      /// Creation stamp of the loaded primary package, set only by a primary load.
      /// </summary>
      private DateTime _PackageCreateDate;
      public DateTime PackageCreateDate
      {
         get
         {
            return _PackageCreateDate;
         }
         private set
         {
            _PackageCreateDate = value;
         }
      }
      /// <summary>
      /// Creation stamp of the temporary package. It is set when a stored temporary license is
      /// loaded, or to the current UTC time when CreateTempLicenseDB rebuilds one.
      /// </summary>
      private DateTime _TempPackageCreateDate;
      public DateTime TempPackageCreateDate
      {
         get
         {
            return _TempPackageCreateDate;
         }
         private set
         {
            _TempPackageCreateDate = value;
         }
      }

      /// <summary>
      /// Get-or-create lookup: it never returns null and adds an empty summary for any product it
      /// is asked about. Merely querying a product therefore makes it appear in LicenseSummaries
      /// and in the loops of SaveLicenseChanges.
      /// </summary>
      public MELRADEX_LicenseSummary LicenseSummary(ProductIds ProductId)
      {
         MELRADEX_LicenseSummary A = null;
         A = null;
         if (m_LicenseSummaries == null)
         {
            m_LicenseSummaries = new Dictionary<ProductIds, MELRADEX_LicenseSummary>();
         }

         if (!m_LicenseSummaries.TryGetValue(ProductId, out A))
         {
            A = new MELRADEX_LicenseSummary();
            m_LicenseSummaries.Add(ProductId, A);
         }

         return A;
      }

      /// <summary>
      /// True when a MELRADEXCryptLock summary exists, has no expiry (DBDateZero) or expires after
      /// the current UTC time, and grants at least one server or workstation seat. Without a loaded
      /// license, or without that product, it returns false unless the IsMFT shortcut applies.
      /// </summary>
      public bool HasAnyLockingLicenses()
      {
         if (SPIBaseSource.cSPI.IsMFT)
         {
            return true; // MELRADEXCryptLock is in the base product
         }

         if (m_LicenseSummaries == null)
         {
            return false;
         }

         MELRADEX_LicenseSummary A = null;
         if (!m_LicenseSummaries.TryGetValue(ProductIds.MELRADEXCryptLock, out A))
         {
            return false;
         }

         return (A.Expiration == SPIBase.DBDateZero || A.Expiration > DateTime.UtcNow) && (A.Servers > 0 || A.Workstations > 0);
      }

      /// <summary>
      /// Same test as HasAnyLockingLicenses, applied to the MELRADEXStore summary.
      /// </summary>
      public bool HasAnyArchivingLicenses()
      {
         if (SPIBaseSource.cSPI.IsMFT)
         {
            return true; // MELRADEXCryptLock is in the base product
         }

         if (m_LicenseSummaries == null)
         {
            return false;
         }

         MELRADEX_LicenseSummary A = null;
         if (!m_LicenseSummaries.TryGetValue(ProductIds.MELRADEXStore, out A))
         {
            return false;
         }

         return (A.Expiration == SPIBase.DBDateZero || A.Expiration > DateTime.UtcNow) && (A.Servers > 0 || A.Workstations > 0);
      }

      /// <summary>
      /// Null until a license is loaded or a summary is first requested; callers that enumerate it
      /// directly must load licenses first.
      /// </summary>
      public Dictionary<ProductIds, MELRADEX_LicenseSummary> LicenseSummaries
      {
         get
         {
            return m_LicenseSummaries;
         }
      }

      /// <summary>
      /// Read lazily from PrimaryProductIntId of the first LicenseGroups row and cached. A primary
      /// load resets it to None so the next read picks up the new package. With no group rows it
      /// stays None and the call below adds an empty None summary.
      /// </summary>
      public ProductIds PrimaryProductId
      {
         get
         {
            if (m_PrimaryProductId == ProductIds.None)
            {
               if (m_PrimaryLicenseDB == null || m_PrimaryLicenseDB.LicenseGroups == null || m_PrimaryLicenseDB.LicenseGroups.Rows.Count == 0)
               {
                  LicenseSummary(ProductIds.None);
               }
               else
               {
                  m_PrimaryProductId = (ProductIds)m_PrimaryLicenseDB.LicenseGroups[0].PrimaryProductIntId;
               }
            }
            return m_PrimaryProductId;
         }
      }
      /// <summary>
      /// Rebuilt on every read. It lists, without duplicates, each product in
      /// AllProductsAllowingActivation that has a non-deleted, valid primary row with at least one
      /// seat and no expiry or an expiry later than today. A row whose expiration equals today's
      /// date is excluded.
      /// </summary>
      public List<ProductIds> ProductsAllowingActivation
      {
         get
         {
            List<ProductIds> ep;
            ep = new List<ProductIds>();
            if (m_PrimaryLicenseDB != null)
            {
               foreach (DBLicense.LicensesRow LicenseRow in m_PrimaryLicenseDB.Licenses.Rows)
               {
                  if (LicenseRow.RowState != DataRowState.Deleted)
                  {
                     if (LicenseRow.Expiration == SPIBase.DBDateZero || LicenseRow.Expiration > DateTime.Today)
                     {
                        if (LicenseRow.IsValid && LicenseRow.ServerCount + LicenseRow.WorkstationCount > 0)
                        {
                           ProductIds key;
                           key = (ProductIds)LicenseRow.ProductIntId;
                           if (AllProductsAllowingActivation.Contains(key))
                           {
                              if (!ep.Contains(key))
                              {
                                 ep.Add(key);
                              }
                           }
                        }
                     }
                  }
               }
            }
            return ep;
         }
      }
      /// <summary>
      /// Held by SaveLicenseChanges for its whole run and released in its finally block; other code
      /// that edits summaries or the temporary dataset can wait on the same mutex.
      /// </summary>
      public MELRADEXMutexTraced LockLicenses = new MELRADEXMutexTraced("m_LockLicenses");

      /// <summary>
      /// Stores the SPIBase context in the static SPIBaseSource.cSPI, which every method here uses
      /// for tracing and errors. Constructing a second instance therefore replaces the context seen
      /// by all instances.
      /// </summary>
      public MELRADEXLicense(SPIBase clsSPI)
      {
         int iEL = 0;

         try
         {
            SPIBaseSource.cSPI = clsSPI;
            // Every public method follows this pattern: SPIEnter returns a trace level that the
            // finally block hands back to SPIExit, and caught exceptions are attached to the SPI
            // error state before being rethrown.
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            SPIBaseSource.cSPI.TraceDLLVersion();
            // -------------------------------------------------------------
            g_cCrypto = new SPICrypto(SPIBaseSource.cSPI);
            SPIBaseSource.SPI_MsgToken(15335191286947571110UL);
            return;
            // -------------------------------------------------------------
         }
         catch (Exception MELRADEXEx_Current)
         {
            // -------------------------------------------------------------
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }

      /// <summary>
      /// Loads a license with expired rows left out of the seat counts; pass IsTempLicense for the
      /// temporary license, after the primary has been loaded.
      /// </summary>
      public bool LoadLicenseString(string LicenseString, bool IsTempLicense = false)
      {
         return LoadLicenseString(false, LicenseString, IsTempLicense);
      }
      /// <summary>
      /// Loads a license and still counts expired rows into the summaries (ReturnExpired true),
      /// although expired machines stay unlicensed; for temporary licenses expired rows are never
      /// counted.
      /// </summary>
      public bool LoadLicenseString2(string LicenseString, bool IsTempLicense = false)
      {
         return LoadLicenseString(true, LicenseString, IsTempLicense);
      }
      /// <summary>
      /// Parses the XML into a new DBLicense, checks its version and signature, and shifts its
      /// dates when the package's zero date differs from the local one. Each valid license row then
      /// gets defaults and is aggregated into its product summary, and each of its activation
      /// records becomes an ActiveMachine. A primary load replaces the summaries and discards the
      /// temporary dataset. A temporary load keeps the primary-derived summaries and adds current
      /// usage and machines to them.
      /// </summary>
      private bool LoadLicenseString(bool ReturnExpired, string LicenseString, bool IsTempLicense)
      {
         bool retval = false;

         int iEL = 0;

         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            // -------------------------------------------------------------
            if (IsTempLicense)
            {
               ReturnExpired = false; // temp expiration is meaningless
            }

            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("IsTempLicense={0}, ReturnExpired={1}", IsTempLicense, ReturnExpired));

            SPIBaseSource.SPI_MsgToken(15335191286947571110UL);
            // Only a primary load resets the summaries, so load order matters: load the primary,
            // then the temporary; loading a primary afterwards discards everything the temporary
            // load added.
            if (!IsTempLicense)
            {
               m_LicenseSummaries = new Dictionary<ProductIds, MELRADEX_LicenseSummary>();
               m_PrimaryLicenseString = LicenseString;
               m_PrimaryProductId = ProductIds.None;
            }

            // AcceptChanges right after ReadXml marks every row as unchanged, so later edits
            // (defaults, removals) show up as changes for HasChanges and AcceptChanges calls.
            StringReader LicTR = new StringReader(LicenseString);
            DBLicense LicenseDB = new DBLicense();
            LicenseDB.ReadXml(LicTR);
            LicenseDB.AcceptChanges();
            SPICrypto.Signing Signer;
            if (IsTempLicense)
            {
               m_TempLicenseDB = LicenseDB;

               // A temporary license for another organisation is not used as loaded. The temporary
               // dataset is rebuilt from the primary instead, and the foreign text is passed along
               // to MergeInTempLicense, which checks its signature and then ignores it because its
               // OrgId differs. This reads m_PrimaryLicenseDB and needs it loaded.
               if (m_PrimaryLicenseDB.LicensePackages[0].OrgId != m_TempLicenseDB.LicensePackages[0].OrgId)
               {
                  if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                  {
                     SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Temp license OrgId={0} does not match permanent OrgId={1}", m_TempLicenseDB.LicensePackages[0].OrgId, m_PrimaryLicenseDB.LicensePackages[0].OrgId));
                  }

                  CreateTempLicenseDB(LicenseString);
                  TempPackageCreateDate = m_TempLicenseDB.LicensePackages[0].CreateDate;
                  retval = true;
                  return retval;
               }

               TempPackageCreateDate = m_TempLicenseDB.LicensePackages[0].CreateDate;
            }
            else
            {
               // The new primary replaces the old one, and any temporary dataset built from the
               // old primary is disposed. A temporary license must therefore be loaded or created
               // again after each primary load.
               m_PrimaryLicenseDB = LicenseDB;
               if (m_TempLicenseDB != null)
               {
                  m_TempLicenseDB.Dispose();
                  m_TempLicenseDB = null;
               }

               // Only the first package and first group row are read; a package without those rows
               // fails here with an index error.
               DBLicense.LicensePackagesRow LicensePackageRow = LicenseDB.LicensePackages[0];
               m_LicensedOrgName = LicensePackageRow.OrgName;
               // OrgId is held as a string in the package; Convert.ToInt32 throws on a non-numeric
               // value, which aborts the load.
               m_LicensedOrgId = Convert.ToInt32(LicensePackageRow.OrgId);
               PackageCreateDate = LicensePackageRow.CreateDate;
               m_LicensedGroupName = LicenseDB.LicenseGroups[0].GroupName;
            }

            LicTR.Dispose();
            LicTR = null;
            // Only package version 1 is accepted; any other version raises ApplicationException,
            // which the catch below logs and rethrows.
            if (LicenseDB.LicensePackages[0].PkgVersion != 1)
            {
               throw new ApplicationException("Invalid License File Version. ");
            }

            Signer = new SPICrypto.Signing();
            // Temporary packages carry their own public key (written by TempLicenseXML) and are
            // checked against it. Primary packages are checked against the public key embedded in
            // the resources. Either failure raises message 4124.
            if (IsTempLicense)
            {
               if (!Signer.VerifyXMLSignature(LicenseString, LicenseDB.LicensePackages[0].PublicKey))
               {
                  Signer = null;
                  throw new SPIException(SPIBaseSource.cSPI, SPIBaseSource.SPI_Msg(4124), 0);
               }
            }
            else if (!Signer.VerifyXMLSignature(LicenseString, Resources.MELRADEXLicenseKeyPublic))
            {
               Signer = null;
               throw new SPIException(SPIBaseSource.cSPI, SPIBaseSource.SPI_Msg(4124), 0);
            }

            Signer = null;
            // A package without a DBDateZero value is given the local one, which makes the offset
            // below zero and skips the shift.
            if (LicenseDB.LicensePackages[0].IsDBDateZeroNull()) LicenseDB.LicensePackages[0].DBDateZero = SPIBase.DBDateZero;
            // Adjust computed license dates for timezone differences
            TimeSpan TimeAdj = LicenseDB.LicensePackages[0].DBDateZero - SPIBase.DBDateZero;
            // The shift is applied only when the offset exceeds one minute. For example, a package
            // zero date five hours away from the local one yields a five-hour TimeAdj that
            // AdjustTimeValues applies to the dataset's time values.
            if (System.Math.Abs(TimeAdj.TotalMinutes) > 1)
            {
               DataHelper.AdjustTimeValues(TimeAdj, LicenseDB);
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive && SPIBaseSource.cSPI.DebugMode)
            {
               SPIBaseSource.cSPI.cSPILog.InsertMsg("LicenseDB:" + "\r\n" + DataHelper.DisplayDatasetRows(LicenseDB));
            }

            // Select() returns a snapshot array, so rows can be removed or deleted inside the loop
            // without breaking the iteration.
            DBLicense.LicensesRow[] LicenseRows = (DBLicense.LicensesRow[])LicenseDB.Licenses.Select();
            for (int LicIdx = 0, loopTo = LicenseRows.Length - 1; LicIdx <= loopTo; LicIdx++)
            {
               DBLicense.LicensesRow LicenseRow = LicenseRows[LicIdx];
               // Invalid rows never count. In a temporary license they are also removed, so they
               // are not written back when the temporary license is saved.
               if (!LicenseRow.IsValid)
               {
                  if (IsTempLicense)
                  {
                     LicenseDB.Licenses.Rows.Remove(LicenseRow);
                  }

                  continue;
               }

               // Archivist rows are rewritten to FormFusionServer with that product's Guid before
               // anything else reads them, so their seats and activations are aggregated under the
               // FormFusionServer summary.
               if (LicenseRow.ProductIntId == (int)ProductIds.Archivist)
               {
                  LicenseRow.ProductIntId = (int)ProductIds.FormFusionServer;
                  LicenseRow.ProductId = new Guid("87CD22BC-EE21-4750-BAE4-F4C4955A3A01");
               }

               ProductIds ProductId = (ProductIds)LicenseRow.ProductIntId;
               // A temporary row only counts when the primary has a license with the same
               // LicenseId. Otherwise the row and its activations are deleted, and AcceptChanges
               // commits the deletion so the rows leave the tables.
               if (IsTempLicense && m_PrimaryLicenseDB.Licenses.FindByLicenseId(LicenseRow.LicenseId) == null)
               {
                  if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                  {
                     SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Removing temporary LicenseId={0}", LicenseRow.LicenseId));
                  }
                  // Delete records from temporary license that don't have a primary license parent
                  foreach (DBLicense.ActivationsRow ActivationRow in LicenseDB.Activations.Where(a => a.LicenseId == LicenseRow.LicenseId))
                  {
                     ActivationRow.Delete();
                  }

                  LicenseRow.Delete();
                  LicenseDB.AcceptChanges();
                  continue;
               } 
               else 
               {
                  // Older packages may lack these columns; null upgrade counts become 0 so later
                  // arithmetic and writes see a number.
                  if (LicenseRow.IsServersUpgradedNull())
                  {
                     LicenseRow.ServersUpgraded = 0;
                  }

                  if (LicenseRow.IsWorkstationsUpgradedNull())
                  {
                     LicenseRow.WorkstationsUpgraded = 0;
                  }

                  // LicenseType is inferred only when the column is null: trial rows become Trial,
                  // rows with a real expiration become Temporary, and all others become Permanent.
                  if (LicenseRow.IsLicenseTypeNull())
                  {
                     LicenseRow.LicenseType = (int)LicenseType.Permanent;
                     if (LicenseRow.IsTrial)
                     {
                        LicenseRow.LicenseType = (int)LicenseType.Trial;
                     }
                     else if (LicenseRow.Expiration != SPIBase.DBDateZero)
                     {
                        LicenseRow.LicenseType = (int)LicenseType.Temporary;
                     }
                  }

                  // The summary is fetched (and created if needed) before the expiry test, so a
                  // product whose rows have all expired still gets a summary entry.
                  MELRADEX_LicenseSummary SummaryRecord = LicenseSummary(ProductId);
                  bool IsExpired = false;
                  // A row has expired when it carries a real date (later than DBDateZero) that is
                  // on or before today; DBDateZero means it never expires.
                  if (LicenseRow.Expiration > SPIBase.DBDateZero && LicenseRow.Expiration <= DateTime.Today)
                  {
                     IsExpired = true;
                     if (IsTempLicense)
                     {
                        // delete temp license row that has expired and been back dated
                        // so counts don't look different to user
                        if (LicenseRow.TempLicenseDays != 0)
                        {
                           // Verify that primary license has been saved
                           if (m_PrimaryLicenseDB.Licenses.FindByLicenseId(LicenseRow.LicenseId) != null)
                           {
                              // When an expired, back-dated temporary row still has its primary
                              // license, its seats are subtracted from the counts the primary load
                              // added: Servers and Workstations always, the trial counts for trial
                              // rows, and the temp counts for dated rows. The row itself is kept
                              // in the temporary dataset.
                              SummaryRecord.Servers -= LicenseRow.ServerCount;
                              SummaryRecord.Workstations -= LicenseRow.WorkstationCount;
                              if (LicenseRow.IsTrial)
                              {
                                 SummaryRecord.TrialServers -= LicenseRow.ServerCount;
                                 SummaryRecord.TrialWrksta -= LicenseRow.WorkstationCount;
                              }

                              if (LicenseRow.Expiration == SPIBase.DBDateZero)
                                 continue;

                              SummaryRecord.TempServers -= LicenseRow.ServerCount;
                              SummaryRecord.TempWorkstations -= LicenseRow.WorkstationCount;
                              continue;
                           }

                           // An expired temporary row is dropped from the temporary dataset when
                           // it has no primary license or no TempLicenseDays, so it is not written
                           // back.
                           LicenseDB.Licenses.Rows.Remove(LicenseRow);
                           continue;
                        }

                        LicenseDB.Licenses.Rows.Remove(LicenseRow);
                        continue;
                     }

                     // For the primary license, ReturnExpired false only logs the skip. The row's
                     // activation records are still turned into machines below, with IsLicensed
                     // false because IsExpired is set.
                     if (!ReturnExpired)
                     {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("A License for '{0}', ID={1}, expired on {2:yyyy-MM-dd} and has been ignored. ", SPIBaseSource.cSPI.SPI_ProductNameFromId(ProductId), LicenseRow.LicenseId.ToString(), LicenseRow.Expiration));
                     }
                  }

                  if (!IsExpired || ReturnExpired)
                  {
                     // The summary keeps the earliest real expiration. A summary still at
                     // DBDateZero takes the row's value, and later rows replace it only with an
                     // earlier real date (&& binds tighter than ||). For example, rows expiring in
                     // 10 and 5 days leave 5, and a later permanent row does not clear it.
                     if (SummaryRecord.Expiration <= SPIBase.DBDateZero || LicenseRow.Expiration < SummaryRecord.Expiration && LicenseRow.Expiration != SPIBase.DBDateZero)
                     {
                        SummaryRecord.Expiration = DateTime.SpecifyKind(LicenseRow.Expiration, DateTimeKind.Unspecified);
                     }

                     // Temporary rows contribute only consumed usage (the Limit*TotalCurrent
                     // counters); entitlements such as seats and limits come from the primary rows
                     // in the else branch.
                     if (IsTempLicense)
                     {
                        SummaryRecord.Limit1TotalCurrent += LicenseRow.Limit1Total;
                        SummaryRecord.Limit2TotalCurrent += LicenseRow.Limit2Total;
                        SummaryRecord.Limit3TotalCurrent += LicenseRow.Limit3Total;
                     }
                     else
                     {
                        // TempActivationDays is the largest value over all of the product's
                        // primary rows; UseLicense uses it as the grace period for machines that
                        // still need activation.
                        if (LicenseRow.TempActivationDays > SummaryRecord.TempActivationDays)
                        {
                           SummaryRecord.TempActivationDays = LicenseRow.TempActivationDays;
                        }

                        SummaryRecord.Servers += LicenseRow.ServerCount;
                        SummaryRecord.Workstations += LicenseRow.WorkstationCount;
                        // Trial rows get the Trial option bit written into their own LicOptions
                        // column, so the trial test below and the summary's LicOptions see it even
                        // when the package did not set it.
                        if (LicenseRow.IsTrial)
                        {
                           LicenseRow.LicOptions |= (int)LicenseOptions.Trial;
                        }

                        LicenseOptions LicOptions = (LicenseOptions)LicenseRow.LicOptions;
                        if (LicenseRow.IsTrial || (LicOptions & LicenseOptions.Trial) != 0)
                        {
                           SummaryRecord.TrialServers += LicenseRow.ServerCount;
                           SummaryRecord.TrialWrksta += LicenseRow.WorkstationCount;
                        }

                        // Any dated row, trial or not, also counts toward TempServers and
                        // TempWorkstations, so those totals overlap the trial totals.
                        if (LicenseRow.Expiration != SPIBase.DBDateZero)
                        {
                           SummaryRecord.TempServers += LicenseRow.ServerCount;
                           SummaryRecord.TempWorkstations += LicenseRow.WorkstationCount;
                        }

                        // Totals add up across rows, while the Each values keep the largest cap.
                        // For example, two rows with Limit1Total 500 and Limit1Each 100 and 250
                        // give Limit1Total 1000 and Limit1Each 250.
                        SummaryRecord.Limit1Total += LicenseRow.Limit1Total;
                        SummaryRecord.Limit2Total += LicenseRow.Limit2Total;
                        SummaryRecord.Limit3Total += LicenseRow.Limit3Total;
                        if (LicenseRow.Limit1Each > SummaryRecord.Limit1Each)
                        {
                           SummaryRecord.Limit1Each = LicenseRow.Limit1Each;
                        }

                        if (LicenseRow.Limit2Each > SummaryRecord.Limit2Each)
                        {
                           SummaryRecord.Limit2Each = LicenseRow.Limit2Each;
                        }

                        if (LicenseRow.Limit3Each > SummaryRecord.Limit3Each)
                        {
                           SummaryRecord.Limit3Each = LicenseRow.Limit3Each;
                        }

                        SummaryRecord.LicOptions |= (LicenseOptions)LicenseRow.LicOptions;
                        if (LicenseRow.ActivationRequired)
                        {
                           SummaryRecord.ActivationRequired = true;
                        }
                     }
                  }

                  // Activation rows are selected with a string filter on LicenseId, so every
                  // activation of this license (valid or not) is considered.
                  foreach (DBLicense.ActivationsRow ActRec in LicenseDB.Activations.Select("LicenseId='" + LicenseRow.LicenseId.ToString() + "'"))
                  {
                     if (IsTempLicense && (!ActRec.IsValid))
                     {
                        // Ignore deleted activation records in the temp license (don't count toward 'Used' field)
                        continue;
                     }

                     if (SummaryRecord.ActiveMachines == null)
                     {
                        SummaryRecord.ActiveMachines = new Dictionary<string, MELRADEX_ActiveMachine>(16, StringComparer.OrdinalIgnoreCase);
                     }

                     var ActivatedMachine = new MELRADEX_ActiveMachine();
                     ActivatedMachine.ActivationId = ActRec.ActivationId;
                     // When the license does not require activation, the activation's own expiry
                     // is replaced by DBDateZero, so the machine never lapses on its own date.
                     ActivatedMachine.Expiration = DateTime.SpecifyKind(ActRec.Expiration, DateTimeKind.Unspecified);
                     if (!LicenseRow.ActivationRequired)
                        ActivatedMachine.Expiration = DateTime.SpecifyKind(SPIBase.DBDateZero, DateTimeKind.Unspecified);
                     // Seat counts are copied only from unexpired activations. An expired one
                     // keeps zero seats and then falls into the one-seat default below.
                     if (ActivatedMachine.Expiration == SPIBase.DBDateZero || DateTime.Today < ActivatedMachine.Expiration)
                     {
                        ActivatedMachine.ServerCount = ActRec.ServerCount;
                        ActivatedMachine.WorkstationCount = ActRec.WorkstationCount;
                     }

                     // An activation without seats is given one seat: a workstation for
                     // MailMeterX, MailMeterWeb and MailLogX, and a server for every other
                     // product.
                     if (ActivatedMachine.ServerCount + ActivatedMachine.WorkstationCount == 0)
                     {
                        switch (ProductId)
                        {
                           case ProductIds.MailMeterX:
                           case ProductIds.MailMeterWeb:
                           case ProductIds.MailLogX:
                              {
                                 ActivatedMachine.WorkstationCount = 1;
                                 break;
                              }

                           default:
                              {
                                 ActivatedMachine.ServerCount = 1;
                                 break;
                              }
                        }
                     }

                     // The stored flags are recomputed from the license row: FromTrial follows
                     // IsTrial, FromServerLicense follows a positive ServerCount, and
                     // MachineActivationRequired follows ActivationRequired unless the row is a
                     // trial or has OptionalActivations.
                     ActivatedMachine.Flags = (Activations_Flags)ActRec.Flags;
                     if (LicenseRow.IsTrial)
                     {
                        ActivatedMachine.Flags |= Activations_Flags.FromTrial;
                     }
                     else
                     {
                        ActivatedMachine.Flags &= ~Activations_Flags.FromTrial;
                     }

                     if (LicenseRow.ServerCount > 0)
                     {
                        ActivatedMachine.Flags |= Activations_Flags.FromServerLicense;
                     }
                     else
                     {
                        ActivatedMachine.Flags &= ~Activations_Flags.FromServerLicense;
                     }

                     if (LicenseRow.ActivationRequired && !LicenseRow.IsTrial && (LicenseRow.LicOptions & (long)LicenseOptions.OptionalActivations) == 0)
                     {
                        ActivatedMachine.Flags |= Activations_Flags.MachineActivationRequired;
                     }
                     else
                     {
                        ActivatedMachine.Flags &= ~Activations_Flags.MachineActivationRequired;
                     }
                     // Activation requests don't make it into licenses
                     ActivatedMachine.Flags &= ~(Activations_Flags.ActivationRequest | Activations_Flags.DeActivationRequest);
                     // Each of the five id slots is mapped by its type code, so the slot order in
                     // the row does not matter; only ComputerName, SID and OSVersionString values
                     // are kept.
                     SystemIdValueFromRow(ActivatedMachine, (SystemIdTypes)ActRec.SystemId1, ActRec.SystemIdValue1);
                     SystemIdValueFromRow(ActivatedMachine, (SystemIdTypes)ActRec.SystemId2, ActRec.SystemIdValue2);
                     SystemIdValueFromRow(ActivatedMachine, (SystemIdTypes)ActRec.SystemId3, ActRec.SystemIdValue3);
                     SystemIdValueFromRow(ActivatedMachine, (SystemIdTypes)ActRec.SystemId4, ActRec.SystemIdValue4);
                     SystemIdValueFromRow(ActivatedMachine, (SystemIdTypes)ActRec.SystemId5, ActRec.SystemIdValue5);
                     // A temporary activation takes its caps from the summary's Each values, which
                     // only the primary load sets, and its consumed amounts from the row. A
                     // primary activation takes its caps straight from the row and starts with no
                     // consumed amount.
                     if (IsTempLicense)
                     {
                        ActivatedMachine.FromPrimaryLicense = false;
                        ActivatedMachine.FromTempLicense = true;
                        ActivatedMachine.Limit1 = SummaryRecord.Limit1Each;
                        ActivatedMachine.Limit2 = SummaryRecord.Limit2Each;
                        ActivatedMachine.Limit3 = SummaryRecord.Limit3Each;
                        ActivatedMachine.Limit1Current = ActRec.Limit1;
                        ActivatedMachine.Limit2Current = ActRec.Limit2;
                        ActivatedMachine.Limit3Current = ActRec.Limit3;
                     }
                     else
                     {
                        ActivatedMachine.FromPrimaryLicense = true;
                        ActivatedMachine.FromTempLicense = false;
                        ActivatedMachine.Limit1 = ActRec.Limit1;
                        ActivatedMachine.Limit2 = ActRec.Limit2;
                        ActivatedMachine.Limit3 = ActRec.Limit3;
                     }

                     MELRADEX_ActiveMachine ExistingMachine;
                     // A machine is licensed only when the license row has not expired, the
                     // activation has no expiry or expires after today, and the activation row is
                     // valid, unless it comes from the temporary license.
                     ActivatedMachine.IsLicensed = !IsExpired && (ActivatedMachine.Expiration == SPIBase.DBDateZero || DateTime.Today < ActivatedMachine.Expiration) && (ActRec.IsValid || ActivatedMachine.FromTempLicense);

                     if (ActivatedMachine.IsLicensed && LicenseRow.Expiration == SPIBase.DBDateZero)
                     {
                        // permanent license should over-ride activation record expiration
                        ActivatedMachine.Expiration = SPIBase.DBDateZero;
                     }

                     // Machines are matched by computer name only (FindActiveMachine keys on it).
                     // When a later license row names the same machine, no second entry is made:
                     // the existing machine takes the newer LicenseId and, if the new record is
                     // licensed, adds its consumed amounts.
                     ExistingMachine = SummaryRecord.FindActiveMachine(ActivatedMachine.NICMAC, ActivatedMachine.SID, ActivatedMachine.ComputerName);
                     if (ExistingMachine != null)
                     {
                        // overlapping hardware ids (NIC, SID) in licenses not allowed
                        ExistingMachine.LicenseId = LicenseRow.LicenseId;
                        if (ActivatedMachine.IsLicensed)
                        {
                           ExistingMachine.Limit1Current += ActivatedMachine.Limit1Current;
                           ExistingMachine.Limit2Current += ActivatedMachine.Limit2Current;
                           ExistingMachine.Limit3Current += ActivatedMachine.Limit3Current;
                        }
                     }
                     else
                     {
                        ActivatedMachine.LicenseId = LicenseRow.LicenseId;
                        // The dictionary key is the upper-cased computer name and the dictionary
                        // also compares case-insensitively, so "pc1" and "PC1" are one machine.
                        SummaryRecord.ActiveMachines.Add(ActivatedMachine.Key, ActivatedMachine);
                     }
                  }
               }
            }


            // Remove temp activations records if their temp license was deleted
            foreach (DBLicense.ActivationsRow ActivationRow in LicenseDB.Activations.Select())
            {
               // Activations whose license row was removed or deleted above would otherwise stay
               // in the temporary dataset and be written back with it.
               if (LicenseDB.Licenses.FindByLicenseId(ActivationRow.LicenseId) == null)
               {
                  LicenseDB.Activations.Rows.Remove(ActivationRow);
               }
            }

            retval = true;
            return retval;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            // Runs on success and on failure. Reading PrimaryProductId here can itself add an
            // empty None summary when the package has no group rows.
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive && SPIBaseSource.cSPI.DebugMode)
            {
               SPIBaseSource.cSPI.cSPILog.InsertMsg("PrimaryProduct=" + PrimaryProductId.ToString());
               foreach (KeyValuePair<ProductIds, MELRADEX_LicenseSummary> cc in m_LicenseSummaries)
               {
                  SPIBaseSource.cSPI.cSPILog.InsertMsg(cc.Key.ToString() + " " + cc.Value.ToString());
               }
            }
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }

      /// <summary>
      /// Copies one typed id into the machine: ComputerName as given, SID upper-cased, and the
      /// OSVersionString value into the NICMAC field (ToString labels it NICMAC(OSVersion)). Every
      /// other type code leaves the machine unchanged. A null value for a SID slot throws on
      /// ToUpperInvariant.
      /// </summary>
      public void SystemIdValueFromRow(MELRADEX_ActiveMachine ActRec, SystemIdTypes SystemId, string SystemIdValue)
      {
         switch (SystemId)
         {
            case SystemIdTypes.ComputerName:
               {
                  ActRec.ComputerName = SystemIdValue;
                  break;
               }

            case SystemIdTypes.SID:
               {
                  ActRec.SID = SystemIdValue.ToUpperInvariant();
                  break;
               }

            case SystemIdTypes.OSVersionString:
               {
                  ActRec.NICMAC = SystemIdValue;
                  break;
               }
         }
      }

      /// <summary>
      /// Builds the temporary dataset as a copy of the primary one. The copy is stripped of
      /// request, product and activation rows, invalid and expired rows are dropped, and usage
      /// totals are zeroed. When TempLicenseString has text, its counters and activations are
      /// merged in. Expirations are then recomputed from TempLicenseDays, and the resulting current
      /// usage and machines are added to the existing summaries without resetting them. The primary
      /// license must be loaded first.
      /// </summary>
      public bool CreateTempLicenseDB(string TempLicenseString)
      {
         bool retval = false;

         int iEL = 0;

         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            // -------------------------------------------------------------
            m_TempLicenseDB = (DBLicense)m_PrimaryLicenseDB.Copy();
            m_TempLicenseDB.LicenseRequest.Clear();
            m_TempLicenseDB.Products.Clear();
            m_TempLicenseDB.Products_SummaryForOrgId.Clear();
            m_TempLicenseDB.Activations.Clear();
            // Configure Temp DB as Safety Net for purchase of license via Web
            // Remove any expired or back dated Trial licenses
            // Set trial limits to zero since they will be given back by the server anyway
            // If there is an existing Temp License that's still valid, merge in limit counters and activated machines
            var LicenseRows = m_TempLicenseDB.Licenses.Select();
            // Iterates a Select() snapshot so rows can be removed from the table during the loop.
            foreach (DBLicense.LicensesRow item in LicenseRows)
            {
               if (!item.IsValid)
               {
                  m_TempLicenseDB.Licenses.Rows.Remove(item);
               }
               else if (item.Expiration > SPIBase.DBDateZero && item.Expiration <= DateTime.Today)
               {
                  m_TempLicenseDB.Licenses.Rows.Remove(item);
               }
               else
               {
                  item.Limit1Total = 0M;
                  item.Limit2Total = 0M;
                  item.Limit3Total = 0M;
               }
            }

            m_TempLicenseDB.AcceptChanges();
            // A null or empty string skips the merge, leaving a clean copy of the primary with
            // zero usage.
            if ((TempLicenseString ?? "").Length > 0)
            {
               MergeInTempLicense(TempLicenseString);
               m_TempLicenseDB.AcceptChanges();
               var ActivationRows = m_TempLicenseDB.Activations.Select();
               foreach (DBLicense.ActivationsRow activation in ActivationRows)
               {
                  // After merging, activations that point at a license no longer present in the
                  // temporary dataset are removed before the commit.
                  if (m_TempLicenseDB.Licenses.FindByLicenseId(activation.LicenseId) == null)
                  {
                     m_TempLicenseDB.Activations.Rows.Remove(activation);
                  }
               }

               m_TempLicenseDB.AcceptChanges(); // Commit merge changes
            }

            // Mark license as new; It was cloned from the Primary License
            m_TempLicenseDB.LicensePackages[0].CreateDate = DateTime.UtcNow;
            MELRADEX_LicenseSummary SummaryRecord;
            foreach (DBLicense.LicensesRow LicenseRow in m_TempLicenseDB.Licenses.Rows)
            {
               // Deleted rows are skipped because their column values can no longer be read.
               if (LicenseRow.RowState == DataRowState.Deleted)
               {
               }
               else if (LicenseRow.IsValid)
               {
                  // TempLicenseDays only ever shortens the expiry (or sets one on a permanent
                  // row). For example, a row expiring in 60 days with TempLicenseDays 14 now
                  // expires in 14 days, while a row expiring in 7 days keeps 7.
                  if (LicenseRow.TempLicenseDays != 0)
                  {
                     DateTime NewExpirationDate;
                     NewExpirationDate = DateTime.Today.AddDays(LicenseRow.TempLicenseDays);
                     if (NewExpirationDate < LicenseRow.Expiration || LicenseRow.Expiration == SPIBase.DBDateZero)
                     {
                        LicenseRow.Expiration = NewExpirationDate;
                     }
                  }

                  // Rows that have already expired contribute no usage or machines to the
                  // summaries.
                  if (LicenseRow.Expiration > SPIBase.DBDateZero && LicenseRow.Expiration <= DateTime.Today)
                  {
                  }
                  else
                  {
                     SummaryRecord = LicenseSummary((ProductIds)LicenseRow.ProductIntId);
                     SummaryRecord.Limit1TotalCurrent += LicenseRow.Limit1Total;
                     SummaryRecord.Limit2TotalCurrent += LicenseRow.Limit2Total;
                     SummaryRecord.Limit3TotalCurrent += LicenseRow.Limit3Total;
                     // Unlike the rule in LoadLicenseString, a permanent row is not excluded here.
                     // Because real dates compare greater than DBDateZero, a permanent row sets
                     // the summary's expiry back to DBDateZero.
                     if (SummaryRecord.Expiration == SPIBase.DBDateZero || LicenseRow.Expiration < SummaryRecord.Expiration)
                     {
                        SummaryRecord.Expiration = DateTime.SpecifyKind(LicenseRow.Expiration, DateTimeKind.Unspecified);
                     }

                     // Builds an ActiveMachine for each temporary activation, with the same flag
                     // rules as LoadLicenseString. Here IsLicensed depends only on the
                     // activation's own expiry, and seat counts are copied without the one-seat
                     // default.
                     foreach (DBLicense.ActivationsRow ActRow in m_TempLicenseDB.Activations.Select("LicenseId='" + LicenseRow.LicenseId.ToString() + "'"))
                     {
                        if (SummaryRecord.ActiveMachines == null)
                        {
                           SummaryRecord.ActiveMachines = new Dictionary<string, MELRADEX_ActiveMachine>(16, StringComparer.OrdinalIgnoreCase);
                        }

                        var ActivatedMachine = new MELRADEX_ActiveMachine();
                        ActivatedMachine.ActivationId = ActRow.ActivationId;
                        ActivatedMachine.Flags = (Activations_Flags)ActRow.Flags;
                        if (LicenseRow.IsTrial)
                        {
                           ActivatedMachine.Flags |= Activations_Flags.FromTrial;
                        }
                        else
                        {
                           ActivatedMachine.Flags &= ~Activations_Flags.FromTrial;
                        }

                        if (LicenseRow.ServerCount > 0)
                        {
                           ActivatedMachine.Flags |= Activations_Flags.FromServerLicense;
                        }
                        else
                        {
                           ActivatedMachine.Flags &= ~Activations_Flags.FromServerLicense;
                        }

                        if (LicenseRow.ActivationRequired && !LicenseRow.IsTrial && (LicenseRow.LicOptions & (long)LicenseOptions.OptionalActivations) == 0)
                        {
                           ActivatedMachine.Flags |= Activations_Flags.MachineActivationRequired;
                        }
                        else
                        {
                           ActivatedMachine.Flags &= ~Activations_Flags.MachineActivationRequired;
                        }
                        // Activation requests don't make it into licenses
                        ActivatedMachine.Flags &= ~(Activations_Flags.ActivationRequest | Activations_Flags.DeActivationRequest);
                        ActivatedMachine.Expiration = DateTime.SpecifyKind(ActRow.Expiration, DateTimeKind.Unspecified);
                        ActivatedMachine.ServerCount = ActRow.ServerCount;
                        ActivatedMachine.WorkstationCount = ActRow.WorkstationCount;
                        SystemIdValueFromRow(ActivatedMachine, (SystemIdTypes)ActRow.SystemId1, ActRow.SystemIdValue1);
                        SystemIdValueFromRow(ActivatedMachine, (SystemIdTypes)ActRow.SystemId2, ActRow.SystemIdValue2);
                        SystemIdValueFromRow(ActivatedMachine, (SystemIdTypes)ActRow.SystemId3, ActRow.SystemIdValue3);
                        SystemIdValueFromRow(ActivatedMachine, (SystemIdTypes)ActRow.SystemId4, ActRow.SystemIdValue4);
                        SystemIdValueFromRow(ActivatedMachine, (SystemIdTypes)ActRow.SystemId5, ActRow.SystemIdValue5);
                        ActivatedMachine.FromPrimaryLicense = false;
                        ActivatedMachine.FromTempLicense = true;
                        ActivatedMachine.Limit1 = SummaryRecord.Limit1Each;
                        ActivatedMachine.Limit2 = SummaryRecord.Limit2Each;
                        ActivatedMachine.Limit3 = SummaryRecord.Limit3Each;
                        ActivatedMachine.Limit1Current = ActRow.Limit1;
                        ActivatedMachine.Limit2Current = ActRow.Limit2;
                        ActivatedMachine.Limit3Current = ActRow.Limit3;
                        ActivatedMachine.IsLicensed = ActivatedMachine.Expiration == SPIBase.DBDateZero || DateTime.Today < ActivatedMachine.Expiration;
                        if (ActivatedMachine.IsLicensed && LicenseRow.Expiration == SPIBase.DBDateZero)
                        {
                           // permanent license should over-ride activation record expiration
                           ActivatedMachine.Expiration = SPIBase.DBDateZero;
                        }

                        // A machine already known (usually from the primary license) absorbs this
                        // record's consumed amounts. If it was not licensed, it becomes licensed
                        // through the temporary license.
                        MELRADEX_ActiveMachine ExistingMachine = SummaryRecord.FindActiveMachine(ActivatedMachine.NICMAC, ActivatedMachine.SID, ActivatedMachine.ComputerName);
                        if (ExistingMachine != null)
                        {
                           // overlapping hardware ids (NIC, SID) in licenses not allowed
                           ExistingMachine.LicenseId = LicenseRow.LicenseId;
                           ExistingMachine.Limit1Current += ActivatedMachine.Limit1Current;
                           ExistingMachine.Limit2Current += ActivatedMachine.Limit2Current;
                           ExistingMachine.Limit3Current += ActivatedMachine.Limit3Current;
                           if (!ExistingMachine.IsLicensed)
                           {
                              ExistingMachine.IsLicensed = true;
                              ExistingMachine.FromTempLicense = true;
                              ExistingMachine.FromPrimaryLicense = false;
                              if (ActivatedMachine.IsLicensed && LicenseRow.Expiration == SPIBase.DBDateZero)
                              {
                                 // permanent license should over-ride activation record expiration
                                 ActivatedMachine.Expiration = SPIBase.DBDateZero;
                              }
                           }
                        }
                        else
                        {
                           ActivatedMachine.LicenseId = LicenseRow.LicenseId;
                           SummaryRecord.ActiveMachines.Add(ActivatedMachine.Key, ActivatedMachine);
                        }
                     }
                  }
               }
            }

            retval = true;
            return retval;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }
      // O---------------------------------------------------------------------O
      private void MergeInTempLicense(string TempLicenseString)
      {
         int iEL = 0;
         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            StringReader LicTR;
            DBLicense LicenseDB;
            SPICrypto.Signing Signer;
            LicTR = new StringReader(TempLicenseString);
            LicenseDB = new DBLicense();
            LicenseDB.ReadXml(LicTR);
            LicenseDB.AcceptChanges();
            LicTR.Dispose();
            LicTR = null;
            Signer = new SPICrypto.Signing();
            if (!Signer.VerifyXMLSignature(TempLicenseString, LicenseDB.LicensePackages[0].PublicKey))
            {
               throw new SPIException(SPIBaseSource.cSPI, SPIBaseSource.SPI_Msg(4124), 0);
            }

            // A stored temporary license for another organisation is silently ignored, leaving the
            // fresh copy of the primary unchanged.
            if (LicenseDB.LicensePackages[0].OrgId != m_LicensedOrgId.ToString())
            {
               if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               {
                  SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Ignoring temporary license file for OrgId={0}. Perm OrgId={1}", LicenseDB.LicensePackages[0].OrgId, m_LicensedOrgId));
               }

               return;
            }
            if (LicenseDB.LicensePackages[0].IsDBDateZeroNull()) LicenseDB.LicensePackages[0].DBDateZero = SPIBase.DBDateZero;
            // Adjust computed license dates for timezone differences; The license server has different time than the client
            TimeSpan TimeAdj = LicenseDB.LicensePackages[0].DBDateZero - SPIBase.DBDateZero;
            if (System.Math.Abs(TimeAdj.TotalMinutes) > 1)
            {
               DataHelper.AdjustTimeValues(TimeAdj, LicenseDB);
            }

            // Products that have a valid, unexpired trial row in the primary license; their lapsed
            // temporary activations are given a short extension below.
            var cTrialProdsWithCurrentLics = (from l in m_PrimaryLicenseDB.Licenses where l.IsTrial && l.IsValid && l.Expiration > DateTime.Now.Date select l.ProductId).Distinct().ToList();

            foreach (DBLicense.LicensesRow LicenseRow in LicenseDB.Licenses.Rows)
            {
               // Rows for another organisation are skipped; a non-numeric OrgId throws here and
               // aborts the merge.
               if (int.Parse(LicenseRow.OrgId) != m_LicensedOrgId)
                  continue; // ignore trial license of another user 

               DBLicense.LicensesRow MyLicenseRow = null;
               MyLicenseRow = m_TempLicenseDB.Licenses.FindByLicenseId(LicenseRow.LicenseId);
               var ProductAllowsActivation = AllProductsAllowingActivation.Contains((ProductIds)LicenseRow.ProductIntId);
               var TempActRecords = (from a in LicenseDB.Activations where a.LicenseId == LicenseRow.LicenseId && a.IsValid select a).ToList();
               // The old row has no counterpart in the new temporary dataset. A trial row with
               // usage is copied in with zeroed totals, and the totals are added back below. Any
               // other row is used only when it has valid activations for an activation product
               // and the new dataset still has a valid license of that product; in that case only
               // the activations are moved.
               if (MyLicenseRow == null)
               {
                  // prevent trial licenses that I was once active on from counting against me
                  if ((LicenseRow.Limit1Total != 0M || LicenseRow.Limit2Total != 0M || LicenseRow.Limit3Total != 0M) && LicenseRow.IsTrial && LicenseRow.IsValid)
                  {
                     MyLicenseRow = m_TempLicenseDB.Licenses.NewLicensesRow();
                     DataHelper.CopyDataRow(LicenseDB.Licenses, LicenseRow, MyLicenseRow);
                     m_TempLicenseDB.Licenses.AddLicensesRow(MyLicenseRow);
                     MyLicenseRow.Limit1Total = 0M;
                     MyLicenseRow.Limit2Total = 0M;
                     MyLicenseRow.Limit3Total = 0M;
                  }
                  else
                  {
                     // Don't count if there are no activated machines
                     // However, if another current license is available I will use it
                     if (TempActRecords.Count == 0 || (!ProductAllowsActivation))
                     {
                        continue;
                     }

                     if (!(from l in m_TempLicenseDB.Licenses where l.ProductIntId == LicenseRow.ProductIntId && l.IsValid select true).FirstOrDefault())
                     {
                        continue;
                     }
                  }
               }

               // Add the Trial license counters and found activation records to the newly purchased license, or to a temporary license
               ProductIds ProductId;
               if (MyLicenseRow != null)
               {
                  // Recomputes the expiry from TempLicenseDays as in CreateTempLicenseDB, then
                  // caps it at the stored row's real expiry. For example, if TempLicenseDays gives
                  // 14 days but the stored row expired in 9, the row keeps the 9-day date.
                  if (MyLicenseRow.TempLicenseDays != 0)
                  {
                     DateTime NewExpirationDate = DateTime.Today.AddDays(MyLicenseRow.TempLicenseDays);
                     if (NewExpirationDate < MyLicenseRow.Expiration || MyLicenseRow.Expiration == SPIBase.DBDateZero)
                     {
                        MyLicenseRow.Expiration = NewExpirationDate;
                     }

                     if (LicenseRow.Expiration != SPIBase.DBDateZero && LicenseRow.Expiration < MyLicenseRow.Expiration)
                     {
                        MyLicenseRow.Expiration = LicenseRow.Expiration;
                     }
                  }

                  // Consumed usage from the stored temporary license is added onto the row, so
                  // counters survive a rebuild from the primary license.
                  MyLicenseRow.Limit1Total += LicenseRow.Limit1Total;
                  MyLicenseRow.Limit2Total += LicenseRow.Limit2Total;
                  MyLicenseRow.Limit3Total += LicenseRow.Limit3Total;
               }

               ProductId = (ProductIds)LicenseRow.ProductIntId;
               if (AllProductsAllowingActivation.Contains(ProductId))
               {
                  // Valid rows of the same product in the new temporary dataset, oldest CreateDate
                  // first; FindLicenseForTempActivation picks the first with free seats.
                  var PrimaryLics = (from l in m_TempLicenseDB.Licenses where l.ProductIntId == LicenseRow.ProductIntId && l.IsValid orderby l.CreateDate select l).ToList();
                  foreach (DBLicense.ActivationsRow TempActRow in TempActRecords)
                  {
                     if (TempActRow.IsValid)
                     {
                        DBLicense.ActivationsRow PrimaryActRow = FindActivationsRow(ProductId, TempActRow, m_PrimaryLicenseDB.Activations, m_PrimaryLicenseDB.Licenses);
                        // Each stored activation is matched by computer name against current,
                        // non-trial primary activations. A stored activation is kept only when
                        // there is no match, or when the match is itself valid.
                        if (PrimaryActRow == null || PrimaryActRow.IsValid)
                        {
                           // If temp ActivatedMachine was limited while preserving activations, then clone the primary limits into the new temp rec
                           DBLicense.LicensesRow PrimaryLicenseRow;
                           DBLicense.ActivationsRow NewActRow;
                           if (PrimaryActRow != null)
                           {
                              // A machine already activated in the primary license is re-added to
                              // the temporary dataset only when it has consumed usage. It is added
                              // as a copy of the primary record that carries the stored Limit1 to
                              // Limit3 values.
                              if (TempActRow.Limit1 != 0M || TempActRow.Limit2 != 0M || TempActRow.Limit3 != 0M)
                              {
                                 var ExistingActRow = m_TempLicenseDB.Activations.NewActivationsRow();
                                 DataHelper.CopyDataRow(m_PrimaryLicenseDB.Activations, PrimaryActRow, ExistingActRow);
                                 ExistingActRow.Limit1 = TempActRow.Limit1;
                                 ExistingActRow.Limit2 = TempActRow.Limit2;
                                 ExistingActRow.Limit3 = TempActRow.Limit3;
                                 ExistingActRow.AlterDate = DateTime.UtcNow;
                                 ExistingActRow.AlteredBy = SPIBaseSource.cSPI.SPI_GetLogonId();
                                 if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                 {
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Adding ActivationsRow with counters ActivationId={0}, SystemId1={1}, LicenseId={2}", ExistingActRow.ActivationId, ExistingActRow.SystemId1, ExistingActRow.LicenseId));
                                 }

                                 m_TempLicenseDB.Activations.AddActivationsRow(ExistingActRow);
                              }
                           }
                           else if (ProductAllowsActivation)
                           {
                              // A lapsed temporary activation is extended to today plus 10 days
                              // when its product still has a current trial in the primary license.
                              if (TempActRow.Expiration != SPIBase.DBDateZero && TempActRow.Expiration < DateTime.Today)
                              {
                                 if (cTrialProdsWithCurrentLics.Contains(LicenseRow.ProductId))
                                 {
                                    TempActRow.Expiration = DateTime.Today.AddDays(10d);
                                 }
                              }
                              // Only allow one pc per license or server license
                              PrimaryLicenseRow = FindLicenseForTempActivation(PrimaryLics, TempActRow.ServerCount, TempActRow.WorkstationCount, TempActRow.SystemIdValue1);
                              if (PrimaryLicenseRow != null)
                              {
                                 NewActRow = m_TempLicenseDB.Activations.NewActivationsRow();
                                 DataHelper.CopyDataRow(LicenseDB.Activations, TempActRow, NewActRow);
                                 // A dated activation that ends before its newly chosen license is
                                 // extended to that license's expiry; an activation with no expiry
                                 // is left as it is.
                                 if (PrimaryLicenseRow.Expiration > NewActRow.Expiration && NewActRow.Expiration != SPIBase.DBDateZero)
                                 {
                                    NewActRow.Expiration = PrimaryLicenseRow.Expiration;
                                 }

                                 NewActRow.LicenseId = PrimaryLicenseRow.LicenseId;
                                 if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                 {
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Adding ActivationsRow primary clone ActivationId={0}, SystemId1={1}, LicenseId={2}", NewActRow.ActivationId, NewActRow.SystemId1, NewActRow.LicenseId));
                                 }

                                 m_TempLicenseDB.Activations.AddActivationsRow(NewActRow);
                              }
                           }
                        }
                     }
                  }
               }

            }
            return;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }
      // O---------------------------------------------------------------------O
      private DBLicense.LicensesRow FindLicenseForTempActivation(List<DBLicense.LicensesRow> LicRows, int ServerCount, int WorkstationCount, string ComputerName)
      {
         DBLicense.LicensesRow LicenseRow = null;
         LicenseRow = null;
         DBLicense.LicensesRow ExpiredLicenseRow;
         ExpiredLicenseRow = null;
         foreach (DBLicense.LicensesRow L in LicRows)
         {
            // Expired rows are never chosen while an unexpired one fits; only the first expired
            // row is remembered as a fallback.
            if (L.Expiration != SPIBase.DBDateZero && L.Expiration < DateTime.Today)
            {
               if (ExpiredLicenseRow == null)
               {
                  ExpiredLicenseRow = L;
               }
            }
            // Count activated machines using primary license
            else
            {
               System.Guid SearchLicenseId = L.LicenseId;
               // The where clause keeps a single LicenseId, so the grouping yields at most one
               // group and ElementAtOrDefault(0) reads its sums.
               var Counts = from a in m_PrimaryLicenseDB.Activations
                            where a.LicenseId == SearchLicenseId && a.IsValid && a.ServerCount + a.WorkstationCount > 0
                            group a by a.LicenseId into g
                            let NumServers = g.Sum(e => e.ServerCount)
                            let NumWrk = g.Sum(e => e.WorkstationCount)
                            select new { LicenseId = g.Key, NumServers, NumWrk };
               int UsedServers = 0;
               int UsedWrksta = 0;
               if (Counts.Count() > 0)
               {
                  UsedServers = Counts.ElementAtOrDefault(0).NumServers;
                  UsedWrksta = Counts.ElementAtOrDefault(0).NumWrk;
               }

               // First check, using primary activations only: a license with 5 servers and 3 used
               // can take a request for up to 2 servers.
               if (ServerCount > 0)
               {
                  if (L.ServerCount - UsedServers < ServerCount)
                  {
                     continue;
                  }
               }
               else if (L.WorkstationCount - UsedWrksta < WorkstationCount)
               {
                  continue;
               }

               // Count current activation records in the temporary license
               var TempCounts = from a in m_TempLicenseDB.Activations
                                where a.LicenseId == SearchLicenseId && a.IsValid && a.ServerCount + a.WorkstationCount > 0 && (a.Expiration == SPIBase.DBDateZero || a.Expiration >= DateTime.Today)
                                group a by a.LicenseId into g
                                let NumServers = g.Sum(e => e.ServerCount)
                                let NumWrk = g.Sum(e => e.WorkstationCount)
                                select new { LicenseId = g.Key, NumServers, NumWrk };

               // Second check, after adding current temporary activations. Continuing the example,
               // 1 temporary server leaves 5 - 4 = 1 free, so a 1-server request fits and a
               // 2-server request moves on to the next license.
               if (TempCounts.Count() > 0)
               {
                  UsedServers += TempCounts.ElementAtOrDefault(0).NumServers;
                  UsedWrksta += TempCounts.ElementAtOrDefault(0).NumWrk;
               }

               if (ServerCount > 0)
               {
                  if (L.ServerCount - UsedServers < ServerCount)
                  {
                     continue;
                  }
               }
               else if (L.WorkstationCount - UsedWrksta < WorkstationCount)
               {
                  continue;
               }

               LicenseRow = L;
               break;
            }
         }

         if (LicenseRow == null)
         {
            if (ExpiredLicenseRow != null)
            {
               LicenseRow = ExpiredLicenseRow;
            }
            else
            {
               LicenseRow = LicRows[0];
            }

            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("No license available to permit activating machine name '{0}'. ", ComputerName));
         }

         return LicenseRow;
      }
      // begin MELRADEXLicCalls
      // -----------------------------------------------------------------------------
      public string TempLicenseXML()
      {
         string retval = null;

         int iEL = 0;

         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

            RSACryptoServiceProvider RSAC = new RSACryptoServiceProvider();
            m_TempLicenseDB.LicensePackages[0].PublicKey = RSAC.ToXmlString(false);
            m_TempLicenseDB.AcceptChanges();
            retval = new SPICrypto.Signing().SignXmlDocument(m_TempLicenseDB.GetXml(), RSAC.ToXmlString(true));
            foreach(var item in LicenseSummaries)
            {
               item.Value.UpdatePending = false;
            }
            return retval;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }

      /// <summary>
      /// Returns the primary license text exactly as last loaded, including the signed text a
      /// successful ActivateLicenses loads; it is null before any primary load.
      /// </summary>
      public string PrimaryLicenseXML()
      {
         string retval = null;

         int iEL = 0;

         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

            retval = m_PrimaryLicenseString;
            return retval;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }

      /// <summary>
      /// Returns the embedded public-key resource that primary packages and service responses are
      /// checked against.
      /// </summary>
      public string VerifiedHash()
      {
         return Resources.MELRADEXLicenseKeyPublic;
      }


      /// <summary>
      /// Sends one request dataset to the license service and returns the parsed, signature-checked
      /// reply. A fresh AES key and IV are encrypted with the service's RSA public key, the request
      /// XML is encrypted with AES, and the reply is decrypted with the same key. The signed reply
      /// text is also returned through SignedLicense, which is cleared first so a failed call
      /// leaves it empty. The client is closed in every case.
      /// </summary>
      public DBLicense ExecuteServiceRequest(DBLicense RequestDB, ref string SignedLicense)
      {
         DBLicense RetDB = null;

         int iEL = 0;

         MELRADEXLicenseServiceSoapClient Client = null;
         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

            SignedLicense = "";

            Client = ConnectToLicenseService();
            SPICrypto.Data EncryptedResult = new SPICrypto.Data();

            using (SPICrypto.Asymmetric Asym = new SPICrypto.Asymmetric())
            {
               Asym.SetKeyFromXML(Client.MELRADEXLicenseServicePublicKey());
               var Message = new SPIEncryptedMessage();
               Message.EncryptType = (byte)SPICrypto.Symmetric.Provider.AesManaged;
               using (SPICrypto.Symmetric Sym = new SPICrypto.Symmetric((SPICrypto.Symmetric.Provider)Message.EncryptType, false))
               {
                  SPICrypto.Data SymKey = new SPICrypto.Data(Sym.Key.Bytes);
                  SPICrypto.Data SymIV = new SPICrypto.Data(Sym.IntializationVector.Bytes);
                  Message.SymmetricKey = Asym.Encrypt(SymKey).Bytes;
                  Message.SymmetricIV = Asym.Encrypt(SymIV).Bytes;
                  SPICrypto.Data RequestData = new SPICrypto.Data(RequestDB.GetXml());
                  Message.Data = Sym.Encrypt(RequestData).Bytes;
                  SPICrypto.Data LicenseResponse = new SPICrypto.Data();
                  LicenseResponse.Bytes = Client.LicenseRequest(Message);
                  EncryptedResult = Sym.Decrypt(LicenseResponse);
                  // The plaintext request, key and IV buffers are cleared as soon as the exchange
                  // is done.
                  RequestData.Clear();
                  SymKey.Clear();
                  SymIV.Clear();
               }
            }

            // The decrypted reply must carry a signature valid under the embedded public key;
            // otherwise message 4127 is raised and nothing is returned.
            if (!new SPICrypto.Signing().VerifyXMLSignature(EncryptedResult.Text, Resources.MELRADEXLicenseKeyPublic))
            {
               throw new SPIException(SPIBaseSource.cSPI, SPIBaseSource.SPI_Msg(4127), 0);
            }

            SignedLicense = EncryptedResult.Text;
            var TR = new StringReader(EncryptedResult.Text);
            RetDB = new DBLicense();
            RetDB.ReadXml(TR);
            EncryptedResult.Clear();
            TimeSpan TimeAdj = new TimeSpan();
            // Replies without a package (request-only results) take the zero date from their
            // LicenseRequest row instead, so the time shift is still computed.
            if (RetDB.LicensePackages != null && RetDB.LicensePackages.Rows.Count > 0)
            {
               if (RetDB.LicensePackages[0].IsDBDateZeroNull()) RetDB.LicensePackages[0].DBDateZero = SPIBase.DBDateZero;
               TimeAdj = RetDB.LicensePackages[0].DBDateZero - SPIBase.DBDateZero;
            }
            else
            {
               if (RetDB.LicenseRequest[0].IsDBDateZeroNull()) RetDB.LicenseRequest[0].DBDateZero = SPIBase.DBDateZero;
               TimeAdj = RetDB.LicenseRequest[0].DBDateZero - SPIBase.DBDateZero;
            }

            if (System.Math.Abs(TimeAdj.TotalMinutes) > 1)
            {
               DataHelper.AdjustTimeValues(TimeAdj, RetDB);
            }

            RetDB.AcceptChanges();
            TR.Dispose();
            TR = null;
            return RetDB;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            RetDB = null;
            throw;
         }
         finally
         {
            if (Client != null)
            {
               Client.Close();
               Client = null;
            }

            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }

      /// <summary>
      /// Opens a SOAP client on the configured license service URL. Each URL in the list is probed
      /// with ServiceVersion and the first that answers is used. If none answers, SPI_ErrRaise is
      /// called. The service must report version 1 or ApplicationException 4126 is thrown. The
      /// caller owns the returned client and must Close it.
      /// </summary>
      private MELRADEXLicenseServiceSoapClient ConnectToLicenseService()
      {
         MELRADEXLicenseServiceSoapClient Client = null;
         string[] ServiceUrls = new string[] { Settings.Default.NorriVik4_SPILicServ_SPILicenseService };
         int UrlIdx = 0;
         for (UrlIdx = 0; UrlIdx < ServiceUrls.Length; UrlIdx++)
         {
            try
            {
               string ServiceUrl = ServiceUrls[UrlIdx];
               BasicHttpBinding ServiceBinding = new BasicHttpBinding();
               ServiceBinding.MaxBufferSize = int.MaxValue;
               ServiceBinding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
               ServiceBinding.MaxReceivedMessageSize = int.MaxValue;
               ServiceBinding.AllowCookies = true;
               // HTTPS URLs use transport security; any other scheme is sent without it.
               ServiceBinding.Security.Mode = ServiceUrl.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None;
               ServiceBinding.UseDefaultWebProxy = true;
               // Each phase of the call times out after 30 seconds, except in debug mode where
               // there is no limit, so stepping through code does not abort the call.
               TimeSpan ServiceTimeout = SPIBaseSource.cSPI.DebugMode ? TimeSpan.MaxValue : TimeSpan.FromSeconds(30);
               ServiceBinding.OpenTimeout = ServiceTimeout;
               ServiceBinding.SendTimeout = ServiceTimeout;
               ServiceBinding.ReceiveTimeout = ServiceTimeout;
               ServiceBinding.CloseTimeout = ServiceTimeout;
               Client = new MELRADEXLicenseServiceSoapClient(ServiceBinding, new EndpointAddress(ServiceUrl));
               Client.ServiceVersion();
            }
            catch (Exception MELRADEXEx_Current)
            {
               SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
               // A failed probe is logged and the next URL is tried; after the last one UrlIdx
               // equals the array length, which triggers the error below.
               continue;
            }
            break;
         }

         if (UrlIdx >= ServiceUrls.Length)
         {
            SPIBaseSource.cSPI.SPI_ErrRaise();
         }

         if (Client.ServiceVersion() != 1)
         {
            throw new ApplicationException(SPIBaseSource.SPI_Msg(4126));
         }

         SPIBaseSource.SPI_MsgToken(15335191286947571110UL);
         return Client;
      }
      // End MELRADEXLicCalls

      public bool MELRADEX_InitV(ref string P1, ref int P2, ref int P3, ref DateTime P4, ref int P5, ref int P6, ref int P7, string P8)
      {
         // Both overloads forward the arguments unchanged, in order, to
         // MELRADEX_ValidateProdSerial; this one discards the failure reason.
         string FailureReason = "";
         return MELRADEX_InitV(ref P1, ref P2, ref P3, ref P4, ref P5, ref P6, ref P7, P8, ref FailureReason);
      }
      public bool MELRADEX_InitV(ref string P1, ref int P2, ref int P3, ref DateTime P4, ref int P5, ref int P6, ref int P7, string P8, ref string P9)
      {
         return MELRADEX_ValidateProdSerial(ref P1, ref P2, ref P3, ref P4, ref P5, ref P6, ref P7, P8, ref P9);
      }
      /// <summary>
      /// Decodes a five-part hyphenated numeric serial into product id, sequence, expiry, option
      /// bits and seat counts, and returns whether it is accepted. The serial is normalised and its
      /// digits are rearranged, a weighted digit checksum is tested, and each field is decoded from
      /// fixed digit positions. The serial must then be absent from the excluded list. Serials
      /// carrying bit 2 also have their expiry limited by a first-use date recorded in the options
      /// file at DBFilePath. FailReason explains a false result and is cleared on success.
      /// </summary>
      private bool MELRADEX_ValidateProdSerial(ref string ProdSerial, ref int ProductId, ref int Sequence, ref DateTime ExpireDate, ref int LicOptions, ref int ServerCount, ref int ClientCount, string DBFilePath, ref string FailReason)
      {
         bool retval = false;

         int iEL = 0;

         int Yera = 0;
         int HashSum = 0;
         int EncodedLicOptions = 0;
         int ExpDate = 0;
         int Hash1 = 0;
         int Hash2 = 0;
         int YearVar = 0;
         string LicData = null;
         int Ptr = 0;
         int SerialVar = 0;
         DateTime LIPDate;
         var SerialParts = new int[5];
         retval = false;
         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            retval = false;
            // The excluded list is read once from the application folder. The file holds an int
            // count, then count groups of five ints, then an int checksum, where each int adds
            // value % 7 + value / 100. For example, 123456 adds 4 + 1234 = 1238. A mismatch
            // empties the list.
            if (MELRADEX_ValidateProdSerial_LicExcludes == null || MELRADEX_ValidateProdSerial_LicExcludes.Length == 0)
            {
               MELRADEX_ValidateProdSerial_LicExcludes = new string[0];
               string FileName = SPIBaseSource.cSPI.SPI_GetAppPath() + "MELRADEXInit5A.bin";
               if (System.IO.File.Exists(FileName))
               {
                  var TF = new System.IO.FileStream(FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                  var BR = new System.IO.BinaryReader(TF);
                  int ExcCount = BR.ReadInt32();
                  MELRADEX_ValidateProdSerial_LicExcludes = new string[ExcCount];
                  int CalcChecksum = 0;
                  int[] ExcPart = new int[5];
                  int LoopTo = ExcCount - 1;
                  for (int ExcIdx = 0; ExcIdx <= LoopTo; ExcIdx++)
                  {
                     for (int j = 0; j <= 4; j++)
                     {
                        ExcPart[j] = BR.ReadInt32();
                        CalcChecksum += ExcPart[j] % 7 + ExcPart[j] / 100;
                     }

                     // Excluded entries use the same zero-padded widths as the normalised serial
                     // below, so the binary search compares like with like.
                     MELRADEX_ValidateProdSerial_LicExcludes[ExcIdx] = $"{ExcPart[0]:000000}-{ExcPart[1]:00000}-{ExcPart[2]:000000}-{ExcPart[3]:00000}-{ExcPart[4]:00000}";
                  }

                  int FileChecksum = BR.ReadInt32();
                  BR.Close();
                  TF.Close();
                  if (CalcChecksum != FileChecksum)
                  {
                     MELRADEX_ValidateProdSerial_LicExcludes = new string[0];
                  }
               }

               // With no usable list, every serial is refused with this reason; the list stays
               // empty, so the next call tries the file again.
               if (MELRADEX_ValidateProdSerial_LicExcludes.Length == 0)
               {
                  FailReason = "MELRADEXInit5A.bin was not found. ";
                  return retval;
               }

               // Sorted once so Array.BinarySearch can be used; sorting and searching both use the
               // default string comparer.
               Array.Sort(MELRADEX_ValidateProdSerial_LicExcludes);
            }

            LicData = ProdSerial;
            // Exactly five numeric tokens are taken from the serial. An empty token (a missing
            // hyphen) or a non-numeric token refuses the serial with a matching FailReason.
            for (int i = 0; i <= 4; i++)
            {
               string Token = SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref LicData, "-");
               if ((Token ?? "").Length == 0)
               {
                  FailReason = "Hyphen delimiter is missing. ";
                  return retval;
               }

               if (!int.TryParse(Token, out SerialParts[i]))
               {
                  FailReason = "Serial segment '" + Token + "' is not numeric. ";
                  return retval;
               }
            }

            // The serial is written back through the ref parameter in normalised form, each part
            // zero-padded to widths 6, 5, 6, 5, 5, so "12-3-..." becomes "000012-00003-...".
            ProdSerial = $"{SerialParts[0]:000000}-{SerialParts[1]:00000}-{SerialParts[2]:000000}-{SerialParts[3]:00000}-{SerialParts[4]:00000}";
            // The same padded digits are joined into one 27-character string and then rearranged.
            // The slices taken with the 1-based Mid have lengths 2, 2, 2, 5, 2, 3, 2, 2, 3, 2, 2,
            // which adds up to 27, so every digit lands in a fixed new position.
            LicData = $"{SerialParts[0]:000000}{SerialParts[1]:00000}{SerialParts[2]:000000}{SerialParts[3]:00000}{SerialParts[4]:00000}";
            LicData = SPIBase.Mid(LicData, 6, 2) + SPIBase.Mid(LicData, 15, 2) + SPIBase.Mid(LicData, 1, 2) + SPIBase.Mid(LicData, 10, 5) + SPIBase.Mid(LicData, 17, 2) + SPIBase.Mid(LicData, 21, 3) + SPIBase.Mid(LicData, 8, 2) + SPIBase.Mid(LicData, 24, 2) + SPIBase.Mid(LicData, 3, 3) + SPIBase.Mid(LicData, 26, 2) + SPIBase.Mid(LicData, 19, 2);
            // Encoded License variables extracted from license data
            Yera = System.Convert.ToInt16(SPIBase.Mid(LicData, 20, 2));
            Hash2 = System.Convert.ToInt16(SPIBase.Mid(LicData, 25, 2));
            Hash1 = System.Convert.ToInt16(SPIBase.Mid(LicData, 27, 1));
            // Hash License Digits, and check it's hash
            int LimitLoop = LicData.Length - 3;
            for (Ptr = 1; Ptr <= LimitLoop; Ptr++)
            {
               HashSum += Ptr * Convert.ToInt16(SPIBase.Mid(LicData, Ptr, 1));
            }

            // Both check fields must match the checksum. For a sum of 1234, 1234 / 11 = 112 and
            // 112 % 100 = 12 must equal the two digits at positions 25 and 26, and 1234 % 10 = 4
            // must equal the digit at position 27.
            if (HashSum / 11 % 100 != Hash2)
            {
               FailReason = "Hash1 is invalid. ";
               return retval;
            }

            if (HashSum % 10 != Hash1)
            {
               FailReason = "Hash2 is invalid. ";
               return retval;
            }

            // Decode Variables
            EncodedLicOptions = System.Convert.ToInt32(SPIBase.Mid(LicData, 22, 3));
            YearVar = Yera % 31;
            LicOptions = EncodedLicOptions - YearVar;
            ProductId = System.Convert.ToInt32(SPIBase.Mid(LicData, 2, 2)) - Yera / 3;
            SerialVar = System.Convert.ToInt32(SPIBase.Mid(LicData, 1, 1) + SPIBase.Mid(LicData, 6, 6));
            Sequence = SerialVar - 120746 - Yera * 5;
            // Bit 64, the same value as LicenseOptions.Servers, marks a server serial. Its
            // five-digit count must be at least 90 and the client count is fixed at 0; other
            // serials decode separate server and client counts.
            if ((LicOptions & 64) != 0)
            {
               // server
               ServerCount = System.Convert.ToInt32(SPIBase.Mid(LicData, 4, 2) + SPIBase.Mid(LicData, 12, 3)) - Yera % 10;
               if (ServerCount < 90)
               {
                  FailReason = "ServerCount is too low. ";
                  return retval;
               }

               ClientCount = 0;
            }
            else
            {
               ServerCount = System.Convert.ToInt32(SPIBase.Mid(LicData, 4, 2)) - Yera % 10;
               ClientCount = System.Convert.ToInt32(SPIBase.Mid(LicData, 12, 3)) - 5 - Yera / 2;
            }
            // uses LicOptions
            ExpDate = System.Convert.ToInt32(SPIBase.Mid(LicData, 15, 5)) - 257 - Yera * Yera / 7;
            if (ExpDate >= 90000)
            {
               ExpDate += 1900000;
            }
            else
            {
               ExpDate += 2000000;
            }

            if (ExpDate == 0)
            {
               // 0 Expire date
               ExpireDate = SPIBase.DBDateZero;
            }
            else
            {
               ExpireDate = new DateTime(ExpDate / 1000, 1, ExpDate % 1000);
            }

            // A negative or zero field makes the result false, but the checks below still run and
            // can replace FailReason.
            if (ProductId > 0 && ServerCount >= 0 && ClientCount >= 0 && Sequence > 0 && LicOptions >= 0)
            {
               retval = true;
            }
            else
            {
               FailReason = "Decoded values are invalid. ";
            }

            if (MELRADEX_ValidateProdSerial_LicExcludes.Length == 0)
            {
               FailReason = "License validation was suspended. ";
               retval = false;
               return retval;
            }

            // A serial found in the excluded list is refused even when it decoded correctly.
            if (Array.BinarySearch(MELRADEX_ValidateProdSerial_LicExcludes, ProdSerial) >= 0)
            {
               FailReason = "License has been invalidated. ";
               retval = false;
               return retval;
            }
            // Trial License
            if ((LicOptions & 2) == 0 || string.IsNullOrEmpty(DBFilePath))
            {
               return retval;
            }

            string RegValue;
            // The schema is declared before ReadXml so the file's columns load with these types,
            // and ProductId is the key that Rows.Find uses below.
            DataTable InitDataDB = new DataTable("Options");
            InitDataDB.Columns.Add("MaxWarnErrors", typeof(int));
            InitDataDB.Columns.Add("MaxSevereErrors", typeof(int));
            InitDataDB.Columns.Add("UITraceFolder", typeof(string));
            InitDataDB.Columns.Add("TraceUserInterface", typeof(bool));
            InitDataDB.Columns.Add("ProductId", typeof(int));
            InitDataDB.Columns.Add("Register5", typeof(string));
            InitDataDB.PrimaryKey = new DataColumn[] { InitDataDB.Columns["ProductId"] };
            // Open File for Reading
            RegValue = "";
            // When the options file does not exist yet, its folder is created so the WriteXml
            // below can succeed.
            if (File.Exists(DBFilePath))
            {
               InitDataDB.ReadXml(DBFilePath);
               InitDataDB.AcceptChanges();
            }
            else
            {
               // Create initial folder
               string DirPath = SPIBaseSource.cSPI.SPI_GetDirFromPath(DBFilePath);
               if (System.IO.Directory.Exists(DirPath) == false)
               {
                  System.IO.Directory.CreateDirectory(DirPath);
               }
            }

            // One row per product; the first use of a product adds a row with default values and
            // an empty Register5.
            System.Data.DataRow DBRow = InitDataDB.Rows.Find(ProductId);
            if (DBRow == null)
            {
               // 1st product open using data file
               DBRow = InitDataDB.NewRow();
               DBRow["MaxWarnErrors"] = 500;
               DBRow["MaxSevereErrors"] = 500;
               DBRow["UITraceFolder"] = "";
               DBRow["TraceUserInterface"] = false;
               DBRow["ProductId"] = ProductId;
               DBRow["Register5"] = "";
               InitDataDB.Rows.Add(DBRow);
            }
            else
            {
               RegValue = SPIBaseSource.cSPI.SPI_StringFromObj(DBRow["Register5"]);
            }

            if (!string.IsNullOrEmpty(RegValue))
            {
               // The stored value is decrypted and parsed as the first-use date; the window ends
               // 30 days later. A value that does not parse gives yesterday, so the expiry below
               // ends up in the past.
               LicData = SPICrypto.Symmetric.MELRADEX_Decrypt(RegValue, (int)SPICrypto.Symmetric.Provider.RC2, "<ENCRYPTION_KEY>");
               DateTime DTDBZ = SPIBase.DBDateZero;
               if (DateTime.TryParse(LicData, out DTDBZ))
               {
                  LIPDate = DTDBZ.AddDays(30);
               }
               else
               {
                  LIPDate = DateTime.UtcNow.AddDays(-1);
               }
            }
            else
            {
               // On first use the window ends 30 days from now, and today's date is encrypted and
               // stored in Register5 so later calls count from it.
               LIPDate = DateTime.UtcNow.AddDays(30);
               // save today's date
               LicData = DateTime.UtcNow.ToShortDateString();
               LicData = SPICrypto.Symmetric.MELRADEX_Encrypt(LicData, (int)SPICrypto.Symmetric.Provider.RC2, "<ENCRYPTION_KEY>");
               DBRow["Register5"] = LicData;
               InitDataDB.AcceptChanges();
               DataHelper.ForceAllUTCTimes(InitDataDB);
               DateTime CutOff = DateTime.UtcNow.AddSeconds(30);
               bool NeedTryCatch = false;
               // Writing is retried once a second while the file cannot be written, for up to 30
               // seconds from the first attempt. After that the last error stays logged and the
               // loop ends without saving.
               do
               {
                  try
                  {
                     NeedTryCatch = false;
                     InitDataDB.WriteXml(DBFilePath, XmlWriteMode.WriteSchema);
                  }
                  catch (Exception MELRADEXEx_Ignored)
                  {
                     SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.Success, SPIBase.EventCategory.Success, MELRADEXEx_Ignored, "");
                     if (DateTime.UtcNow < CutOff)
                     {
                        NeedTryCatch = true;
                        // retry for up to 30 seconds
                        System.Threading.Thread.Sleep(1000);
                     }
                  }
               }
               while (NeedTryCatch);
            }

            InitDataDB.Dispose();
            InitDataDB = null;
            // When the 30-day window outlasts the serial's own expiry, the serial's date wins and
            // bit 2 is cleared from LicOptions. Otherwise the expiry is cut to the window's end.
            // For example, a serial expiring in 90 days that was first used 5 days ago now expires
            // in 25 days.
            if (LIPDate > ExpireDate)
            {
               LIPDate = ExpireDate;
               LicOptions &= ~2;
            }

            if (LIPDate < ExpireDate)
            {
               ExpireDate = LIPDate;
            }

            return retval;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            // FailReason is cleared whenever the method returns true, so it only ever explains a
            // refusal.
            if (retval)
            {
               FailReason = "";
            }

            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }
      // O---------------------------------------------------------------------O
      public void ComputeUsageFromActivations(ProductIds ProductId)
      {
         int iEL = 0;
         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            MELRADEX_LicenseSummary SummaryRecord = LicenseSummary(ProductId);
            SummaryRecord.UsedServers = 0;
            SummaryRecord.UsedUndetermined = 0;
            SummaryRecord.UsedWrksta = 0;
            if (SummaryRecord.ActiveMachines != null)
            {
               foreach (var ActivatedMachine in SummaryRecord.ActiveMachines.Values)
               {
                  if (ActivatedMachine.IsLicensed || (!ActivatedMachine.FromPrimaryLicense))
                  {
                     SummaryRecord.UsedServers = SummaryRecord.UsedServers + ActivatedMachine.ServerCount;
                     if ((ActivatedMachine.Flags & Activations_Flags.FromServerLicense) == 0 || (!(SPIBaseSource.cSPI.SPI_ProductId == ProductIds.ClipperWeb || SPIBaseSource.cSPI.SPI_ProductId == ProductIds.FormFusionWeb || SPIBaseSource.cSPI.SPI_ProductId == ProductIds.MailLogWeb)))
                        SummaryRecord.UsedWrksta = SummaryRecord.UsedWrksta + ActivatedMachine.WorkstationCount;
                  }
               }
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
               SPIBaseSource.cSPI.cSPILog.InsertMsg(System.String.Format("ProductId={0}, Servers={1:n0}, UsedServers={2:n0}, Workstations={3:n0}, UsedWrksta={4:n0}", ProductId.ToString(), SummaryRecord.Servers, SummaryRecord.UsedServers, SummaryRecord.Workstations, SummaryRecord.UsedWrksta));
            }

            return;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }
      // -----------------------------------------------------------------------------
      public void IncrementLicenseUsage(ProductIds ProductId, decimal Limit1Increment, decimal Limit2Increment = 0, decimal Limit3Increment = 0, string NICMAC = "", string SID = "", string ComputerName = "")
      {
         int iEL = 0;

         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            if (Limit2Increment == 0M && Limit1Increment == 0M && Limit3Increment == 0M)
            {
               return;
            }

            NICMAC = NICMAC.ToUpperInvariant();
            SID = SID.ToUpperInvariant();
            MELRADEX_LicenseSummary SummaryRecord = LicenseSummary(ProductId);
            SummaryRecord.Limit1TotalCurrent += Limit1Increment;
            SummaryRecord.Limit2TotalCurrent += Limit2Increment;
            SummaryRecord.Limit3TotalCurrent += Limit3Increment;
            SummaryRecord.UpdatePending = true;
            if ((ComputerName ?? "").Length > 0)
            {
               if (SummaryRecord.ActiveMachines == null)
               {
                  SummaryRecord.ActiveMachines = new Dictionary<string, MELRADEX_ActiveMachine>(16, StringComparer.OrdinalIgnoreCase);
               }

               // FindActiveMachine also copies a non-empty NICMAC and SID onto an existing
               // machine, so repeated calls keep its ids current.
               MELRADEX_ActiveMachine ActivatedMachine = SummaryRecord.FindActiveMachine(NICMAC, SID, ComputerName);
               if (ActivatedMachine == null)
               {
                  ActivatedMachine = new MELRADEX_ActiveMachine();
                  ActivatedMachine.ActivationId = System.Guid.Empty;
                  ActivatedMachine.NICMAC = NICMAC;
                  ActivatedMachine.SID = SID;
                  ActivatedMachine.ComputerName = ComputerName;
                  SummaryRecord.ActiveMachines.Add(ActivatedMachine.Key, ActivatedMachine);
               }

               ActivatedMachine.Limit1Current += Limit1Increment;
               ActivatedMachine.Limit2Current += Limit2Increment;
               ActivatedMachine.Limit3Current += Limit3Increment;
            }

            return;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.Success, SPIBase.EventCategory.Success, MELRADEXEx_Current, "");
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }
      // -----------------------------------------------------------------------------
      public bool SaveLicenseChanges(ref bool UnsavedChanges, ref int NumActivated, ref int NumNeedActivation)
      {
         int iEL = 0;

         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            LockLicenses.WaitOne();
            UnsavedChanges = false;
            NumActivated = 0;
            NumNeedActivation = 0;
            bool retval = false;
            if (m_LicenseSummaries == null)
            {
               m_LicenseSummaries = new Dictionary<ProductIds, MELRADEX_LicenseSummary>();
            }
            // O---------------------O V Save in Tables V O---------------------O
            foreach (var SummaryInfo in m_LicenseSummaries)
            {
               ProductIds ProductIntId = SummaryInfo.Key;
               int ProductIdInt = System.Convert.ToInt32(ProductIntId);

               MELRADEX_LicenseSummary SummaryRecord = SummaryInfo.Value;
               bool ProductAllowsActivation = AllProductsAllowingActivation.Contains(ProductIntId);
               if (SummaryRecord.UpdatePending)
               {
                  // Save changes to Temp license history...
                  var NextLic = (from l in m_TempLicenseDB.Licenses where l.ProductIntId == ProductIdInt && l.IsValid orderby l.CreateDate select l).ToList();
                  // Without a valid temporary row there is nowhere to store the changes, so the
                  // pending flag is dropped and the product is skipped.
                  if (NextLic.Count == 0)
                  {
                     SummaryRecord.UpdatePending = false;
                     continue;
                  }

                  // Each limit is written only when it differs, so the row's AlterDate and
                  // AlteredBy change only on a real update.
                  if (NextLic[0].Limit1Total != SummaryRecord.Limit1TotalCurrent)
                  {
                     NextLic[0].Limit1Total = SummaryRecord.Limit1TotalCurrent;
                     NextLic[0].AlterDate = DateTime.UtcNow;
                     NextLic[0].AlteredBy = SPIBaseSource.cSPI.SPI_GetLogonId();
                  }

                  if (NextLic[0].Limit2Total != SummaryRecord.Limit2TotalCurrent)
                  {
                     NextLic[0].Limit2Total = SummaryRecord.Limit2TotalCurrent;
                     NextLic[0].AlterDate = DateTime.UtcNow;
                     NextLic[0].AlteredBy = SPIBaseSource.cSPI.SPI_GetLogonId();
                  }

                  if (NextLic[0].Limit3Total != SummaryRecord.Limit3TotalCurrent)
                  {
                     NextLic[0].Limit3Total = SummaryRecord.Limit3TotalCurrent;
                     NextLic[0].AlterDate = DateTime.UtcNow;
                     NextLic[0].AlteredBy = SPIBaseSource.cSPI.SPI_GetLogonId();
                  }
                  // We don't want any subsequently applied older temp licenses messing up our counters; They would mess up the current temp license when merged in
                  for (int L = 1, loopTo = NextLic.Count - 1; L <= loopTo; L++)
                  {
                     if (NextLic[L].Limit1Total + NextLic[L].Limit2Total + NextLic[L].Limit3Total > 0M)
                     {
                        NextLic[L].Limit1Total = 0M;
                        NextLic[L].Limit2Total = 0M;
                        NextLic[L].Limit3Total = 0M;
                     }
                  }
                  // Save changes to Temp license history (cont)...
                  if (SummaryRecord.ActiveMachines != null)
                  {
                     var DeleteActMachines = new List<string>();
                     foreach (var ActiveMachineIdx in SummaryRecord.ActiveMachines)
                     {
                        MELRADEX_ActiveMachine ActMachine = ActiveMachineIdx.Value;
                        // A deactivation request is recorded only for a machine with a current
                        // primary activation. That record is copied into the temporary dataset
                        // with the machine's flags, seats and ids and zero usage, replacing any
                        // temporary row with the same ActivationId.
                        if ((ActMachine.Flags & Activations_Flags.DeActivationRequest) != 0)
                        {
                           DBLicense.ActivationsRow MyActRow = FindActivationsRow(ProductIntId, ActMachine, m_PrimaryLicenseDB.Activations, m_PrimaryLicenseDB.Licenses);
                           if (MyActRow != null)
                           {
                              DBLicense.ActivationsRow NewRow = m_TempLicenseDB.Activations.NewActivationsRow();
                              DataHelper.CopyDataRow(m_PrimaryLicenseDB.Activations, MyActRow, NewRow);
                              NewRow.AlterDate = DateTime.UtcNow;
                              NewRow.AlteredBy = SPIBaseSource.cSPI.SPI_GetLogonId();
                              NewRow.Flags = (int)ActMachine.Flags;
                              NewRow.Limit1 = 0M;
                              NewRow.Limit2 = 0M;
                              NewRow.Limit3 = 0M;
                              NewRow.ServerCount = ActMachine.ServerCount;
                              // Standard slot layout for written rows: slot 1 computer name, slot
                              // 2 SID, slot 4 the NICMAC value under OSVersionString, and slots 3
                              // and 5 empty. SystemIdValueFromRow reads it back into the same
                              // fields.
                              NewRow.SystemId1 = (short)SystemIdTypes.ComputerName;
                              NewRow.SystemId2 = (short)SystemIdTypes.SID;
                              NewRow.SystemId3 = 0;
                              NewRow.SystemId4 = (short)SystemIdTypes.OSVersionString;
                              NewRow.SystemId5 = 0;
                              NewRow.SystemIdValue1 = ActMachine.ComputerName + "";
                              // this field cannot be empty
                              NewRow.SystemIdValue2 = ActMachine.SID.ToUpperInvariant() + "";
                              NewRow.SystemIdValue3 = "";
                              NewRow.SystemIdValue4 = ActMachine.NICMAC.ToUpperInvariant() + "";
                              // this field cannot be empty
                              NewRow.SystemIdValue5 = "";
                              NewRow.WorkstationCount = ActMachine.WorkstationCount;
                              DBLicense.ActivationsRow OldRow = m_TempLicenseDB.Activations.FindByActivationId(NewRow.ActivationId);
                              if (OldRow != null)
                              {
                                 m_TempLicenseDB.Activations.Rows.Remove(OldRow);
                                 UnsavedChanges = true;
                              }

                              if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                              {
                                 SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Adding ActivationsRow ActivationId={0}, SystemId1={1}, LicenseId={2}", NewRow.ActivationId, NewRow.SystemId1, NewRow.LicenseId));
                              }

                              m_TempLicenseDB.Activations.AddActivationsRow(NewRow);
                           }
                        }
                        else if (ActMachine.FromTempLicense && ((!ProductAllowsActivation) || (ActMachine.ServerCount == 0 && ActMachine.WorkstationCount == 0)))
                        {
                           // it's also possible to expire/de-activate in this way
                           DBLicense.ActivationsRow OldRow = m_TempLicenseDB.Activations.FindByActivationId(ActMachine.ActivationId);
                           if (OldRow == null)
                           {
                              continue;
                           }

                           m_TempLicenseDB.Activations.Rows.Remove(OldRow);
                           UnsavedChanges = true;
                           DeleteActMachines.Add(ActiveMachineIdx.Key);
                        }
                        else if (ActMachine.FromTempLicense && (ActMachine.ServerCount > 0 || ActMachine.WorkstationCount > 0))
                        {
                           DBLicense.ActivationsRow NewRow = null;
                           if (ActMachine.ActivationId != System.Guid.Empty)
                           {
                              NewRow = m_TempLicenseDB.Activations.FindByActivationId(ActMachine.ActivationId);
                              if (NewRow == null)
                              {
                                 // A stale ActivationId is cleared so the fallback lookups run and
                                 // the id is replaced with the row actually used.
                                 ActMachine.ActivationId = System.Guid.Empty;
                              }
                           }

                           DBLicense.LicensesRow PrimaryLicenseRow = FindLicenseForTempActivation(NextLic, ActMachine.ServerCount, ActMachine.WorkstationCount, ActMachine.ComputerName);
                           if (NewRow == null)
                           {
                              NewRow = FindActivationsRow(ProductIntId, ActMachine, m_TempLicenseDB.Activations, m_TempLicenseDB.Licenses);
                              if (NewRow == null)
                              {
                                 DBLicense.ActivationsRow PrimaryRow = FindActivationsRow(ProductIntId, ActMachine, m_PrimaryLicenseDB.Activations, m_PrimaryLicenseDB.Licenses);
                                 if (PrimaryRow != null)
                                 {
                                    NewRow = m_TempLicenseDB.Activations.NewActivationsRow();
                                    DataHelper.CopyDataRow(m_PrimaryLicenseDB.Activations, PrimaryRow, NewRow);
                                    NewRow.AlterDate = DateTime.UtcNow;
                                    NewRow.AlteredBy = SPIBaseSource.cSPI.SPI_GetLogonId();
                                    NewRow.Limit1 = 0M;
                                    NewRow.Limit2 = 0M;
                                    NewRow.Limit3 = 0M;
                                    NewRow.ServerCount = ActMachine.ServerCount;
                                    NewRow.SystemId1 = (short)SystemIdTypes.ComputerName;
                                    NewRow.SystemId2 = (short)SystemIdTypes.SID;
                                    NewRow.SystemId3 = 0;
                                    NewRow.SystemId4 = (short)SystemIdTypes.OSVersionString;
                                    NewRow.SystemId5 = 0;
                                    NewRow.SystemIdValue1 = ActMachine.ComputerName + "";
                                    // this field cannot be empty
                                    NewRow.SystemIdValue2 = ActMachine.SID.ToUpperInvariant() + "";
                                    NewRow.SystemIdValue3 = "";
                                    NewRow.SystemIdValue4 = ActMachine.NICMAC.ToUpperInvariant() + "";
                                    // this field cannot be empty
                                    NewRow.SystemIdValue5 = "";

                                    NewRow.WorkstationCount = ActMachine.WorkstationCount;
                                    DBLicense.ActivationsRow OldRow = m_TempLicenseDB.Activations.FindByActivationId(NewRow.ActivationId);
                                    if (OldRow != null)
                                    {
                                       m_TempLicenseDB.Activations.Rows.Remove(OldRow);
                                    }

                                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    {
                                       SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Adding ActivationsRow ActivationId={0}, SystemId1={1}, LicenseId={2}", NewRow.ActivationId, NewRow.SystemId1, NewRow.LicenseId));
                                    }

                                    m_TempLicenseDB.Activations.AddActivationsRow(NewRow);
                                 }
                              }

                              // Save out new record
                              if (NewRow == null)
                              {
                                 NewRow = m_TempLicenseDB.Activations.NewActivationsRow();
                                 NewRow.AlterDate = DateTime.UtcNow;
                                 NewRow.AlteredBy = SPIBaseSource.cSPI.SPI_GetLogonId();
                                 // A brand-new activation gets a new id, no expiry and the license
                                 // chosen above; its remaining fields are overwritten again below.
                                 NewRow.ActivationId = System.Guid.NewGuid();
                                 NewRow.ActivationDate = DateTime.UtcNow;
                                 NewRow.CreatedBy = NewRow.AlteredBy;
                                 NewRow.Expiration = SPIBase.DBDateZero;
                                 NewRow.Flags = (int)ActMachine.Flags;
                                 NewRow.IsValid = true;
                                 NewRow.LicenseId = PrimaryLicenseRow.LicenseId;
                                 NewRow.Limit1 = 0M;
                                 NewRow.Limit2 = 0M;
                                 NewRow.Limit3 = 0M;
                                 NewRow.ServerCount = ActMachine.ServerCount;
                                 NewRow.SystemId1 = (short)SystemIdTypes.ComputerName;
                                 NewRow.SystemId2 = (short)SystemIdTypes.SID;
                                 NewRow.SystemId3 = 0;
                                 NewRow.SystemId4 = (short)SystemIdTypes.OSVersionString;
                                 NewRow.SystemId5 = 0;
                                 NewRow.SystemIdValue1 = ActMachine.ComputerName + "";
                                 // this field cannot be empty
                                 NewRow.SystemIdValue2 = ActMachine.SID.ToUpperInvariant() + "";
                                 NewRow.SystemIdValue3 = "";
                                 NewRow.SystemIdValue4 = ActMachine.NICMAC.ToUpperInvariant() + "";
                                 // this field cannot be empty
                                 NewRow.SystemIdValue5 = "";
                                 NewRow.WorkstationCount = ActMachine.WorkstationCount;
                                 if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                 {
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Adding ActivationsRow ActivationId={0}, SystemId1={1}, LicenseId={2}", NewRow.ActivationId, NewRow.SystemId1, NewRow.LicenseId));
                                 }

                                 m_TempLicenseDB.Activations.AddActivationsRow(NewRow);
                              }
                           }

                           // The found or created row is brought in line with the machine. Flags,
                           // seats, expiry and consumed amounts are written, and the row moves to
                           // the chosen license when it differs. The machine takes the row's
                           // ActivationId so the next save finds the row directly.
                           NewRow.Flags = (int)ActMachine.Flags;
                           ActMachine.ActivationId = NewRow.ActivationId;
                           NewRow.ServerCount = ActMachine.ServerCount;
                           NewRow.WorkstationCount = ActMachine.WorkstationCount;
                           NewRow.Expiration = ActMachine.Expiration;
                           if (NewRow.LicenseId != PrimaryLicenseRow.LicenseId)
                           {
                              if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                              {
                                 SPIBaseSource.cSPI.cSPILog.InsertMsg($"Product={ProductIntId}, ActivationId={NewRow.ActivationId}, changed LicenseId from {NewRow.LicenseId} to {PrimaryLicenseRow.LicenseId}");
                              }

                              NewRow.LicenseId = PrimaryLicenseRow.LicenseId;
                           }

                           NewRow.Limit1 = ActMachine.Limit1Current;
                           NewRow.Limit2 = ActMachine.Limit2Current;
                           NewRow.Limit3 = ActMachine.Limit3Current;
                           NewRow.AlterDate = DateTime.UtcNow;
                           NewRow.AlteredBy = SPIBaseSource.cSPI.SPI_GetLogonId();
                           NewRow.SystemId1 = (short)SystemIdTypes.ComputerName;
                           NewRow.SystemId2 = (short)SystemIdTypes.SID;
                           NewRow.SystemId3 = 0;
                           NewRow.SystemId4 = (short)SystemIdTypes.OSVersionString;
                           NewRow.SystemId5 = 0;
                           NewRow.SystemIdValue1 = ActMachine.ComputerName;
                           NewRow.SystemIdValue2 = ActMachine.SID.ToUpperInvariant();
                           NewRow.SystemIdValue3 = "";
                           NewRow.SystemIdValue4 = ActMachine.NICMAC.ToUpperInvariant() + "";
                           // this field cannot be empty
                           NewRow.SystemIdValue5 = "";
                        }
                     }

                     // Deferred removals for machines whose temporary rows were deleted above.
                     foreach (string s in DeleteActMachines)
                     {
                        SummaryRecord.ActiveMachines.Remove(s);
                     }
                  }

                  SummaryRecord.UpdatePending = false;
               }

               // The counting pass runs for every product, pending or not. Only machines that are
               // licensed or need activation and hold at least one seat are counted.
               if (SummaryRecord.ActiveMachines != null)
               {
                  foreach (var ActMachine in SummaryRecord.ActiveMachines.Values)
                  {
                     if (ActMachine.IsLicensed || (ActMachine.Flags & Activations_Flags.MachineActivationRequired) != 0)
                     {
                        if (ActMachine.ServerCount > 0 || ActMachine.WorkstationCount > 0)
                        {
                           if ((ActMachine.Flags & (Activations_Flags.ActivationRequest | Activations_Flags.DeActivationRequest)) != 0)
                           {
                              retval = true;
                           }

                           // Licensed primary machines count as activated. Temporary machines that
                           // need activation and are not from a trial count as needing activation,
                           // except server-license machines on the three web products listed
                           // above.
                           if (ActMachine.FromPrimaryLicense)
                           {
                              if (ActMachine.IsLicensed)
                              {
                                 NumActivated += 1;
                              }
                           }
                           else if (ActMachine.FromTempLicense && (ActMachine.Flags & Activations_Flags.MachineActivationRequired) != 0 && (ActMachine.Flags & Activations_Flags.FromTrial) == 0)
                           {
                              if ((ActMachine.Flags & Activations_Flags.FromServerLicense) == 0 || (!(SPIBaseSource.cSPI.SPI_ProductId == ProductIds.ClipperWeb || SPIBaseSource.cSPI.SPI_ProductId == ProductIds.FormFusionWeb || SPIBaseSource.cSPI.SPI_ProductId == ProductIds.MailLogWeb)))
                              {
                                 NumNeedActivation += 1;
                              }
                           }
                        }
                     }
                  }
               }
            }

            // Usage is recomputed for every product after reconciling, so the Used counts reflect
            // any machines removed above.
            foreach (var SummaryInfo in m_LicenseSummaries)
            {
               ProductIds ProductIntId = SummaryInfo.Key;
               ComputeUsageFromActivations(ProductIntId);
               if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               {
                  SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("LicenseSummary entry Key={0}", SummaryInfo.Key.ToString()) + "\r\n" + SummaryInfo.Value.ToString());
               }
            }

            // The temporary dataset's HasChanges also reports edits made since its last
            // AcceptChanges; TempLicenseXML accepts them, so the flag clears once the license has
            // been written out.
            UnsavedChanges = UnsavedChanges || m_TempLicenseDB.HasChanges();

            return retval;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            // Failures are logged and reported as false; the out counters keep whatever values
            // they had reached.
            return false;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
            LockLicenses.ReleaseMutex();
         }
      }

      // -----------------------------------------------------------------------------
      /// <summary>
      /// Saves a .NET temporary license to file _All licenses are backed-up in application shared data folder.
      /// The primary license.config file is only saved when there are changes
      /// </summary>
      /// <param name="LicFileName"></param>
      /// <param name="TempLicFileName"></param>
      /// <remarks></remarks>
      public bool SaveLicenseChangesToFile(string LicFileName, string TempLicFileName, string AuditFilePath)
      {
         int X = 0;
         int Y = 0;
         return SaveLicenseChangesToFile(LicFileName, TempLicFileName, AuditFilePath, ref X, ref Y, false, true);
      }

      // -----------------------------------------------------------------------------
      /// <summary>
      /// Saves a .NET temporary license to file _All licenses are backed-up in application shared data folder.
      /// The primary license.config file is only saved when there are changes
      /// </summary>
      /// <param name="LicFileName"></param>
      /// <param name="TempLicFileName"></param>
      /// <remarks></remarks>
      public bool SaveLicenseChangesToFile(string LicFileName, string TempLicFileName, string AuditFilePath, ref int NumActivated)
      {
         // Same as the shorter overload but returns the number of activated machines through
         // NumActivated.
         int NumNeedActivation = 0;
         return SaveLicenseChangesToFile(LicFileName, TempLicFileName, AuditFilePath, ref NumActivated, ref NumNeedActivation, false, true);
      }

      // -----------------------------------------------------------------------------
      /// <summary>
      /// Saves a .NET temporary license to file _All licenses are backed-up in application shared data folder.
      /// The primary license.config file is only saved when there are changes
      /// </summary>
      /// <param name="LicFileName"></param>
      /// <param name="TempLicFileName"></param>
      /// <remarks></remarks>
      public bool SaveLicenseChangesToFile(string LicFileName, string TempLicFileName, string AuditFilePath, ref int NumActivated, ref int NumNeedActivation)
      {
         // Writes only when changes are pending and returns both activation counts.
         return SaveLicenseChangesToFile(LicFileName, TempLicFileName, AuditFilePath, ref NumActivated, ref NumNeedActivation, false, true);
      }
      // -----------------------------------------------------------------------------
      /// <summary>
      /// Saves a .NET temporary license to file _All licenses are backed-up in application shared data folder.
      /// The primary license.config file is only saved when there are changes.
      /// </summary>
      /// <param name="LicFileName"></param>
      /// <param name="TempLicFileName"></param>
      /// <remarks></remarks>
      public bool SaveLicenseChangesToFile(string LicFileName, string TempLicFileName, string AuditFilePath, ref int NumActivated, ref int NumNeedActivation, bool ForceWrite)
      {
         // ForceWrite true writes the files even when nothing is pending.
         return SaveLicenseChangesToFile(LicFileName, TempLicFileName, AuditFilePath, ref NumActivated, ref NumNeedActivation, ForceWrite, true);
      }

      // -----------------------------------------------------------------------------
      /// <summary>
      /// Saves a .NET temporary license to file _All licenses are backed-up in application shared data folder.
      /// The primary license.config file is only saved when there are changes.
      /// </summary>
      /// <param name="LicFileName"></param>
      /// <param name="TempLicFileName"></param>
      /// <remarks></remarks>
      public bool SaveLicenseChangesToFile(string LicFileName, string TempLicFileName, string AuditFilePath, ref int NumActivated, ref int NumNeedActivation, bool ForceWrite, bool RefreshLicenses)
      {
         // Checks for pending changes, runs SaveLicenseChanges, and then writes three files when
         // something changed or ForceWrite is set. The primary text and a freshly signed temporary
         // license go into the shared data folder, and the same temporary text also goes to
         // AuditFilePath as a hidden system file. The return value is SaveLicenseChanges' result
         // (a request is pending), not whether files were written.
         int iEL = 0;

         bool Saved = false;
         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

            foreach (KeyValuePair<ProductIds, MELRADEX_LicenseSummary> SummaryInfo in LicenseSummaries)
            {
               if (SummaryInfo.Value.UpdatePending)
               {
                  Saved = true;
                  break;
               }
            }

            // With nothing pending and no force, it returns false at once: no reconciling, no
            // counts and no file writes.
            if (!Saved && !ForceWrite)
            {
               return false;
            }

            // Saved is reused as the UnsavedChanges output, so temporary dataset changes found
            // during the save also trigger the file writes.
            bool retval = SaveLicenseChanges(ref Saved, ref NumActivated, ref NumNeedActivation);
            if (Saved || ForceWrite)
            {

               // File names are appended directly to this folder string, which must therefore end
               // in a path separator.
               string DataPath = SPIBaseSource.cSPI.SharedDataFolderForProductVersion;

               if (!Directory.Exists(DataPath))
               {
                  Directory.CreateDirectory(DataPath);
               }

               if (File.Exists(DataPath + LicFileName))
               {
                  File.Delete(DataPath + LicFileName);
               }

               File.WriteAllText(DataPath + LicFileName, PrimaryLicenseXML(), new UTF8Encoding(true, true));

               if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               {
                  SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Saved: {0}", DataPath + LicFileName));
               }

               // TempLicenseXML signs with a new key and clears UpdatePending on every summary, so
               // it must run after SaveLicenseChanges has stored those changes.
               string TempLicense = TempLicenseXML();
               if (File.Exists(DataPath + TempLicFileName))
               {
                  File.Delete(DataPath + TempLicFileName);
               }

               File.WriteAllText(DataPath + TempLicFileName, TempLicense, new UTF8Encoding(true, true));

               if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               {
                  SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Saved: {0}", DataPath + TempLicFileName));
               }

               // The audit copy is deleted before writing because File.WriteAllText cannot
               // overwrite a file marked hidden; the attributes are set again after each write.
               if (File.Exists(AuditFilePath))
               {
                  File.Delete(AuditFilePath);
               }
               File.WriteAllText(AuditFilePath, TempLicense, new UTF8Encoding(true, true));
               File.SetAttributes(AuditFilePath, FileAttributes.Hidden | FileAttributes.System);
            }

            return retval;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }

      // -----------------------------------------------------------------------------
      /// <summary>
      /// Uses the loaded license for the local machine and updates the product
      /// usage counters; marks the machine as licensed when a seat is available.
      /// </summary>
      /// <param name="AsServer"></param>
      /// <remarks></remarks>
      public void UseLicense(bool AsServer)
      {
         int iEL = 0;

         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

            MELRADEX_LicenseSummary SummaryRecord = LicenseSummary(SPIBaseSource.cSPI.SPI_ProductId);
            DateTime Today = DateTime.Today;
            SummaryRecord.UsedServers = 0;
            SummaryRecord.UsedWrksta = 0;
            SummaryRecord.UsedUndetermined = 0;
            if (SummaryRecord.ActiveMachines == null)
            {
               SummaryRecord.ActiveMachines = new Dictionary<string, MELRADEX_ActiveMachine>(16, StringComparer.OrdinalIgnoreCase);
            }

            foreach (MELRADEX_ActiveMachine ActivatedMachine in SummaryRecord.ActiveMachines.Values)
            {
               // A machine whose real expiry is today or earlier loses its licence before the
               // counts are taken.
               if (ActivatedMachine.Expiration != SPIBase.DBDateZero && ActivatedMachine.Expiration <= Today)
               {
                  ActivatedMachine.IsLicensed = false;
               }

               if (ActivatedMachine.FromPrimaryLicense && ActivatedMachine.IsLicensed)
               {
                  SummaryRecord.UsedServers = SummaryRecord.UsedServers + ActivatedMachine.ServerCount;
                  SummaryRecord.UsedWrksta = SummaryRecord.UsedWrksta + ActivatedMachine.WorkstationCount;
               }
            }

            // Temporary machines count toward usage whether or not they are licensed, which
            // reserves their seats.
            foreach (MELRADEX_ActiveMachine ActivatedMachine in SummaryRecord.ActiveMachines.Values)
            {
               if (ActivatedMachine.FromTempLicense)
               {
                  SummaryRecord.UsedServers = SummaryRecord.UsedServers + ActivatedMachine.ServerCount;
                  SummaryRecord.UsedWrksta = SummaryRecord.UsedWrksta + ActivatedMachine.WorkstationCount;
               }
            }

            MELRADEX_ActiveMachine CurrentMachine = SummaryRecord.FindActiveMachine("", "", MachineName.LocalMachine.ComputerName);
            bool NewMachine = false;
            if (CurrentMachine == null)
            {
               // A machine seen for the first time gets a new ActivationId, no expiry and one
               // server or workstation seat, and the summary is marked for saving so
               // SaveLicenseChanges can record it.
               CurrentMachine = new MELRADEX_ActiveMachine();
               CurrentMachine.ActivationId = System.Guid.NewGuid();
               CurrentMachine.ComputerName = MachineName.LocalMachine.ComputerName;
               CurrentMachine.Expiration = DateTime.SpecifyKind(SPIBase.DBDateZero, DateTimeKind.Unspecified);
               CurrentMachine.Flags = Activations_Flags.None;
               CurrentMachine.FromTempLicense = false;
               CurrentMachine.FromPrimaryLicense = false;
               CurrentMachine.SID = "";
               CurrentMachine.NICMAC = "";
               if (AsServer)
               {
                  CurrentMachine.ServerCount = 1;
               }
               else
               {
                  CurrentMachine.WorkstationCount = 1;
               }

               SummaryRecord.ActiveMachines.Add(CurrentMachine.Key, CurrentMachine);
               NewMachine = true;
               SummaryRecord.UpdatePending = true;
            }

            // A primary machine whose activation no longer licenses it is treated as a temporary
            // one, which lets the grace-period rules below apply.
            if (CurrentMachine.FromPrimaryLicense && (!CurrentMachine.IsLicensed))
            {
               CurrentMachine.FromPrimaryLicense = false;
               CurrentMachine.FromTempLicense = true;
            }

            CurrentMachine.IsLicensed = false;
            // Activation is needed when the product requires it, the machine is not licensed
            // through the primary license, OptionalActivations is not set, and the machine did not
            // come from a trial.
            bool bActivation = SummaryRecord.ActivationRequired && (!CurrentMachine.FromPrimaryLicense) && (SummaryRecord.LicOptions & LicenseOptions.OptionalActivations) == 0;
            if ((CurrentMachine.Flags & Activations_Flags.FromTrial) != 0)
            {
               bActivation = false;
            }

            if (bActivation)
            {
               CurrentMachine.Flags = CurrentMachine.Flags | Activations_Flags.MachineActivationRequired;
               CurrentMachine.FromTempLicense = true; // Activated machines that become inactivated, will use grace period
               SummaryRecord.UpdatePending = true;
               // A machine without an expiry gets a grace period: TempActivationDays when
               // positive, otherwise 10 days from today.
               if (CurrentMachine.Expiration == SPIBase.DBDateZero)
               {
                  if (SummaryRecord.TempActivationDays > 0)
                  {
                     CurrentMachine.Expiration = DateTime.SpecifyKind(Today.AddDays(SummaryRecord.TempActivationDays), DateTimeKind.Unspecified);
                  }
                  else
                  {
                     CurrentMachine.Expiration = DateTime.SpecifyKind(Today.AddDays(10), DateTimeKind.Unspecified);
                  }
               }
            }
            else if (NewMachine && ProductsAllowingActivation.Contains(SPIBaseSource.cSPI.SPI_ProductId))
            {
               CurrentMachine.FromTempLicense = true;
               SummaryRecord.UpdatePending = true;
            }

            // The machine never outlives the license. For example, a summary expiring in 5 days
            // cuts a 10-day grace period down to 5 days. A machine with no expiry is not cut,
            // because DBDateZero compares below any real date.
            if (SummaryRecord.Expiration != SPIBase.DBDateZero && SummaryRecord.Expiration < CurrentMachine.Expiration)
            {
               CurrentMachine.Expiration = DateTime.SpecifyKind(SummaryRecord.Expiration, DateTimeKind.Unspecified);
               SummaryRecord.UpdatePending = true;
            }

            if (bActivation)
            {
               // A machine that needs activation gets no seat when there is no grace period or its
               // grace period has run out. A machine without that need gets no seat once the
               // summary's expiry has passed.
               if ((SummaryRecord.TempActivationDays == 0 && (!CurrentMachine.FromPrimaryLicense)) || (CurrentMachine.Expiration != SPIBase.DBDateZero && CurrentMachine.Expiration <= Today))
               {
                  return;
               }
            }
            else if (SummaryRecord.Expiration != SPIBase.DBDateZero && DateTime.UtcNow >= SummaryRecord.Expiration)
            {
               // license no longer licenses a machine
               return;
            }

            // The seat test allows the count to equal the limit. For example, Workstations 5 and
            // UsedWrksta 5 still licenses the machine, while 6 does not. Temporary machines were
            // already counted above, so only a non-temporary machine adds its seats here.
            if (AsServer)
            {
               if (SummaryRecord.UsedServers <= SummaryRecord.Servers)
               {
                  CurrentMachine.IsLicensed = true;
                  if (!CurrentMachine.FromTempLicense)
                  {
                     SummaryRecord.UsedServers += CurrentMachine.ServerCount;
                  }
               }
            }
            else if (SummaryRecord.UsedWrksta <= SummaryRecord.Workstations)
            {
               CurrentMachine.IsLicensed = true;
               if (!CurrentMachine.FromTempLicense)
               {
                  SummaryRecord.UsedWrksta += CurrentMachine.WorkstationCount;
               }
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
               SPIBaseSource.cSPI.cSPILog.InsertMsg(SummaryRecord.ToString());
            }

            return;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }

      // -----------------------------------------------------------------------------
      [DataContract()]
      public class MELRADEX_ActiveMachine
      {
         [DataMember(Order = 19)]
         public Guid LicenseId { get; set; }
         [DataMember(Order = 1)]
         public Guid ActivationId;
         [DataMember(Order = 2)]
         public string ComputerName;
         [DataMember(Order = 3)]
         public string SID;
         [DataMember(Order = 4)]
         public string NICMAC;
         [DataMember(Order = 5)]
         public DateTime Expiration;
         [DataMember(Order = 6)]
         public short ServerCount;
         [DataMember(Order = 7)]
         public short WorkstationCount;
         [DataMember(Order = 8)]
         public bool FromPrimaryLicense;
         [DataMember(Order = 9)]
         public bool FromTempLicense;
         [DataMember(Order = 10)]
         public bool IsLicensed;
         [DataMember(Order = 11)]
         public Activations_Flags Flags;

         [DataMember(Order = 12)]
         public decimal Limit1;
         [DataMember(Order = 13)]
         public decimal Limit1Current;
         [DataMember(Order = 14)]
         public decimal Limit2;
         [DataMember(Order = 15)]
         public decimal Limit2Current;
         [DataMember(Order = 16)]
         public decimal Limit3;
         [DataMember(Order = 17)]
         public decimal Limit3Current;
         /// <summary>
         /// Extra exception data; Clone copies it separately, so a clone never shares this object
         /// with the original.
         /// </summary>
         [DataMember(Order = 18)]
         public LicExceptionData Exception;

         /// <summary>
         /// Dictionary key for ActiveMachines: the computer name upper-cased, so one machine has
         /// one entry whatever its name's case.
         /// </summary>
         public string Key
         {
            get
            {
               return ComputerName.ToUpperInvariant();
            }
         }
         /// <summary>
         /// MemberwiseClone copies every field; strings are shared, which is harmless because they
         /// are immutable, and Exception gets its own copy.
         /// </summary>
         public MELRADEX_ActiveMachine Clone()
         {
            MELRADEX_ActiveMachine Clone = this.MemberwiseClone() as MELRADEX_ActiveMachine;
            if (Exception != null)
            {
               Clone.Exception = Exception.Clone();
            }

            return Clone;
         }
         /// <summary>
         /// Estimated size in bytes: a fixed 79 plus two bytes per character, plus one terminator
         /// character, for each of the three strings. For example, ComputerName "PC1" adds (3 + 1)
         /// * 2 = 8.
         /// </summary>
         public int ClassSize
         {

            get
            {
               int Size = 0;
               Size = 24 + 32 + 7 + 16;
               Size += (((ComputerName ?? "").Length + 1) * 2) + (((SID ?? "").Length + 1) * 2) + (((NICMAC ?? "").Length + 1) * 2);
               return Size;
            }
         }
         /// <summary>
         /// Strings start empty rather than null so Key and the ToUpperInvariant calls elsewhere
         /// work on a fresh instance.
         /// </summary>
         public MELRADEX_ActiveMachine()
         {
            ActivationId = System.Guid.Empty;
            Expiration = SPIBase.DBDateZero;
            ComputerName = "";
            NICMAC = "";
            SID = "";
         }
         public override string ToString()
         {
            string temp_ToString = null;
            temp_ToString = string.Format("MELRADEX_ActiveMachine ActivationId={0}, ComputerName={1}, SID={2}, NICMAC(OSVersion)={3}", ActivationId.ToString(), ComputerName, SID, NICMAC) + "\r\n" + string.Format("    Expiration={0:yyyy-MM-dd}, ServerCount={1:n0}, WorkstationCount={2:n0}, FromPrimaryLicense={3}, FromTempLicense={4}", Expiration, ServerCount, WorkstationCount, FromPrimaryLicense, FromTempLicense) + "\r\n" + string.Format("    IsLicensed={0}, Flags={1}, Limit1={2:n0}, Limit1Current={3:n0}, Key={4}, LicenseId={5}", IsLicensed, Flags.ToString(), Limit1, Limit1Current, Key, LicenseId);
            if (Exception != null)
               temp_ToString += "\r\n" + Exception.ToString();
            return temp_ToString;
         }
      }

      // -----------------------------------------------------------------------------
      public class MELRADEX_LicenseSummary
      {
         // These are used for license installation and license info
         public int Servers, Workstations, TrialServers, TrialWrksta;
         public int UsedServers, UsedWrksta, UsedUndetermined;
         public DateTime Expiration;
         public LicenseOptions LicOptions;
         public bool ActivationRequired, UpdatePending;
         public decimal Limit1Each;
         public decimal Limit1Total, Limit1TotalCurrent;
         public decimal Limit2Each;
         public decimal Limit2Total, Limit2TotalCurrent;
         public decimal Limit3Each;
         public decimal Limit3Total, Limit3TotalCurrent;


         public MELRADEX_LicenseSummary()
         {
            // DBDateZero means no expiry; LoadLicenseString and CreateTempLicenseDB lower it to
            // the earliest real expiry they see.
            Expiration = SPIBase.DBDateZero;
         }

         public override string ToString()
         {
            var Msg = new StringBuilder(1024);
            Msg.Append(string.Format("MELRADEX_LicenseSummary Servers={0:n0}, Workstations={1:n0}, TrialServers={2:n0}, TrialWrksta={3:n0}", Servers, Workstations, TrialServers, TrialWrksta));
            Msg.Append("\r\n");
            Msg.Append(string.Format("    UsedServers={0:n0}, UsedWrksta={1:n0}, UsedUndetermined={2:n0}, Expiration={3:yyyy-MM-dd}", UsedServers, UsedWrksta, UsedUndetermined, Expiration));
            Msg.Append("\r\n");
            Msg.Append(string.Format("    LicOptions={0}, ActivationRequired={1}, UpdatePending={2}, Limit1Each={3:n0}, Limit1Total={4:n0}, Limit1TotalCurrent={5:n0}, TempActivationDays={6:n0}", LicOptions.ToString(), ActivationRequired, UpdatePending, Limit1Each, Limit1Total, Limit1TotalCurrent, TempActivationDays));
            Msg.Append("\r\n");
            if (ActiveMachines != null)
            {
               foreach (KeyValuePair<string, MELRADEX_ActiveMachine> NextActiveMachine in ActiveMachines)
               {
                  Msg.Append("\r\n");
                  Msg.Append("ActiveMachine Key=" + NextActiveMachine.Key + "\r\n" + NextActiveMachine.Value.ToString());
                  Msg.Append("\r\n");
               }
            }
            Msg.Append("\r\n");
            return Msg.ToString();
         }
         public int TempServers { get; set; }
         public int TempWorkstations { get; set; }
         /// <summary>
         /// Largest grace period in days over the product's primary rows; UseLicense falls back to
         /// 10 days when it is zero.
         /// </summary>
         public short TempActivationDays;
         /// <summary>
         /// Machines keyed by upper-cased computer name, created on first need; null until a
         /// license row with activations or a run-time machine is added.
         /// </summary>
         public Dictionary<string, MELRADEX_ActiveMachine> ActiveMachines;
         /// <summary>
         /// Looks a machine up by computer name only, and returns null when there are no machines
         /// or no match. On a match, non-empty NICMAC and SID arguments overwrite the stored
         /// values, so the lookup also refreshes the machine's ids. ComputerName must not be null.
         /// </summary>
         public MELRADEX_ActiveMachine FindActiveMachine(string NICMAC, string SID, string ComputerName)
         {
            MELRADEX_ActiveMachine retval = null;
            retval = null;
            string Key;
            if (!(ActiveMachines == null))
            {
               Key = ComputerName.ToUpperInvariant();
               if (ActiveMachines.TryGetValue(Key, out retval))
               {
                  if ((NICMAC ?? "").Length > 0)
                  {
                     retval.NICMAC = NICMAC;
                  }

                  if ((SID ?? "").Length > 0)
                  {
                     retval.SID = SID;
                  }
               }
            }

            return retval;
         }
      }
      // -----------------------------------------------------------------------------
      public void LoadLicenses(string LicFileName, string TempLicFileName, string TrialFileName, string AuditFilePath)
      {
         int iEL = 0;

         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);

            string DataPath = SPIBaseSource.cSPI.SharedDataFolderForProductVersion;
            string LicText = "";
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("LicFilePath={0}", DataPath + LicFileName));
            }

            if (File.Exists(DataPath + LicFileName))
            {
               LicText = File.ReadAllText(DataPath + LicFileName);
               // Text that does not start with "<?" is read again as UTF-16, which covers license
               // files saved in that encoding without a byte-order mark.
               if (!LicText.StartsWith("<?"))
               {
                  LicText = File.ReadAllText(DataPath + LicFileName, new UnicodeEncoding());
               }
            }

            if (LicText.Length == 0)
            {
               if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               {
                  SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("TrialPath={0}", SPIBaseSource.AppPath + TrialFileName));
               }

               if (File.Exists(SPIBaseSource.AppPath + TrialFileName))
               {
                  LicText = File.ReadAllText(SPIBaseSource.AppPath + TrialFileName);
                  if (!LicText.StartsWith("<?"))
                  {
                     LicText = File.ReadAllText(SPIBaseSource.AppPath + TrialFileName, new UnicodeEncoding());
                  }
               }
               else if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               {
                  SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("{0} was not found. ", SPIBaseSource.AppPath + TrialFileName));
               }
            }

            // The primary must be loaded before the temporary license, because loading or creating
            // the temporary one reads the primary dataset.
            LoadLicenseString(LicText);
            string TempLicText = "";
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("TempLicFilePath={0}", DataPath + TempLicFileName));
            }

            if (File.Exists(DataPath + TempLicFileName))
            {
               TempLicText = File.ReadAllText(DataPath + TempLicFileName);
               if (!TempLicText.StartsWith("<?"))
               {
                  TempLicText = File.ReadAllText(DataPath + TempLicFileName, new UnicodeEncoding());
               }
            }
            // The hidden audit copy is used only when the temporary file is missing or empty.
            if ((TempLicText ?? "").Length == 0 && File.Exists(AuditFilePath))
            {
               TempLicText = File.ReadAllText(AuditFilePath);
               if (!TempLicText.StartsWith("<?"))
               {
                  TempLicText = File.ReadAllText(AuditFilePath, new UnicodeEncoding());
               }
               if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               {
                  SPIBaseSource.cSPI.cSPILog.InsertMsg("Loaded audit file.");
               }
            }

            // Create a new m_TempLicenseDB, or load the existing temporary license
            if (TempLicText.Length == 0)
            {
               CreateTempLicenseDB(TempLicText);
               TempPackageCreateDate = m_TempLicenseDB.LicensePackages[0].CreateDate;
            }
            else
            {
               LoadLicenseString(TempLicText, true);
            }

            // The temporary license is re-signed and rewritten on every load, so its signing key
            // changes each time.
            TempLicText = TempLicenseXML();
            // Save the new Temp License
            if (!Directory.Exists(DataPath))
            {
               Directory.CreateDirectory(DataPath);
            }

            if (File.Exists(DataPath + TempLicFileName))
            {
               File.Delete(DataPath + TempLicFileName);
            }

            File.WriteAllText(DataPath + TempLicFileName, TempLicText, new UTF8Encoding(true, true));
            // The old audit file is deleted first because File.WriteAllText cannot overwrite a
            // hidden file.
            if (File.Exists(AuditFilePath))
            {
               File.Delete(AuditFilePath);
            }
            File.WriteAllText(AuditFilePath, TempLicText, new UTF8Encoding(true, true));
            File.SetAttributes(AuditFilePath, FileAttributes.Hidden | FileAttributes.System);
            return;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }

      /// <summary>
      /// Returns the first non-deleted activation row whose license is valid, unexpired, not a
      /// trial and for the given product, and whose computer name slot matches the machine's name
      /// regardless of case. The row's own IsValid is not checked, so callers test it. Every
      /// activation's LicenseId must resolve in LookupLicensesTable.
      /// </summary>
      public DBLicense.ActivationsRow FindActivationsRow(ProductIds ProductIntId, MELRADEX_ActiveMachine ActMachine, DBLicense.ActivationsDataTable LookupActivationsTable, DBLicense.LicensesDataTable LookupLicensesTable)
      {
         DBLicense.ActivationsRow retval = null;

         int iEL = 0;

         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            foreach (DBLicense.ActivationsRow ActRow1 in LookupActivationsTable.Rows)
            {
               if (ActRow1.RowState != DataRowState.Deleted)
               {
                  DBLicense.LicensesRow LicenseRow = LookupLicensesTable.FindByLicenseId(ActRow1.LicenseId);
                  if (LicenseRow.IsValid)
                  {
                     if (!(LicenseRow.Expiration != SPIBase.DBDateZero && LicenseRow.Expiration < DateTime.Today))
                     {
                        if (!LicenseRow.IsTrial)
                        {
                           if (LicenseRow.ProductIntId == (int)ProductIntId)
                           {
                              MELRADEX_ActiveMachine ActRow2 = new MELRADEX_ActiveMachine();
                              SystemIdValueFromRow(ActRow2, (SystemIdTypes)ActRow1.SystemId1, ActRow1.SystemIdValue1);
                              SystemIdValueFromRow(ActRow2, (SystemIdTypes)ActRow1.SystemId2, ActRow1.SystemIdValue2);
                              SystemIdValueFromRow(ActRow2, (SystemIdTypes)ActRow1.SystemId3, ActRow1.SystemIdValue3);
                              SystemIdValueFromRow(ActRow2, (SystemIdTypes)ActRow1.SystemId4, ActRow1.SystemIdValue4);
                              SystemIdValueFromRow(ActRow2, (SystemIdTypes)ActRow1.SystemId5, ActRow1.SystemIdValue5);
                              if (ActRow2.ComputerName.ToUpperInvariant() == ActMachine.ComputerName.ToUpperInvariant())
                              {
                                 retval = ActRow1;
                                 return retval;
                              }
                           }
                        }
                     }
                  }
               }
            }

            retval = null;
            return retval;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }
      /// <summary>
      /// Builds a machine from the row's typed id slots and matches on it, so in practice the
      /// comparison is by the row's computer name slot.
      /// </summary>
      public DBLicense.ActivationsRow FindActivationsRow(ProductIds ProductIntId, DBLicense.ActivationsRow MatchActivationsRow, DBLicense.ActivationsDataTable LookupActivationsTable, DBLicense.LicensesDataTable LookupLicensesTable)
      {
         DBLicense.ActivationsRow retval = null;

         int iEL = 0;

         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            MELRADEX_ActiveMachine ComparingActRow = new MELRADEX_ActiveMachine();
            SystemIdValueFromRow(ComparingActRow, (SystemIdTypes)MatchActivationsRow.SystemId1, MatchActivationsRow.SystemIdValue1);
            SystemIdValueFromRow(ComparingActRow, (SystemIdTypes)MatchActivationsRow.SystemId2, MatchActivationsRow.SystemIdValue2);
            SystemIdValueFromRow(ComparingActRow, (SystemIdTypes)MatchActivationsRow.SystemId3, MatchActivationsRow.SystemIdValue3);
            SystemIdValueFromRow(ComparingActRow, (SystemIdTypes)MatchActivationsRow.SystemId4, MatchActivationsRow.SystemIdValue4);
            SystemIdValueFromRow(ComparingActRow, (SystemIdTypes)MatchActivationsRow.SystemId5, MatchActivationsRow.SystemIdValue5);
            retval = FindActivationsRow(ProductIntId, ComparingActRow, LookupActivationsTable, LookupLicensesTable);
            return retval;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }

      // -----------------------------------------------------------------------------
      public string FormatLicenseSummary(DBLicense LicenseDB, DBLicense.ProductsDataTable ProductsTable, bool IncludeActivations)
      {
         string retval = null;
         int iEL = 0;
         StringBuilder sbFormatLicenseSummary = new StringBuilder(4096);
         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            DBLicense.LicensesRow[] LicenseRows = (DBLicense.LicensesRow[])LicenseDB.Licenses.Select("IsValid=1", "ProductIntId, AlterDate");
            DateTime NextExpiration = SPIBase.DBDateZero;
            FormatLicenses(LicenseRows, LicenseDB, ProductsTable, sbFormatLicenseSummary, true, ref NextExpiration, IncludeActivations);
            FormatLicenses(LicenseRows, LicenseDB, ProductsTable, sbFormatLicenseSummary, false, ref NextExpiration, IncludeActivations);
            if (NextExpiration != SPIBase.DBDateZero)
            {
               sbFormatLicenseSummary.Append("\r\n");
               sbFormatLicenseSummary.AppendLine(string.Format("Your next license expiration date is {0:yyyy-MM-dd}. ", NextExpiration));
            }
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            retval = sbFormatLicenseSummary.ToString();
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
         return retval;
      }
      // -----------------------------------------------------------------------------
      private void FormatLicenses(DBLicense.LicensesRow[] LicenseRows, DBLicense LicenseDB, DBLicense.ProductsDataTable ProductsTable, StringBuilder Msg, bool ForPrimaryLicense, ref DateTime NextExpiration, bool IncludeActivations)
      {
         System.Guid lastProductId = System.Guid.Empty;
         var PrevLicenseRows = new List<DBLicense.LicensesRow>();
         var PrevActivatedMachines = new List<DBLicense.ActivationsRow>();
         foreach (DBLicense.LicensesRow LicenseRow in LicenseDB.Licenses.Rows)
         {
            if (LicenseRow.RowState != DataRowState.Deleted && LicenseRow.IsValid)
            {
               if (!(LicenseRow.ProductId == LicenseDB.LicenseGroups[0].PrimaryProductId) || ForPrimaryLicense)
               {
                  if (!(LicenseRow.ProductId != LicenseDB.LicenseGroups[0].PrimaryProductId & ForPrimaryLicense))
                  {
                     if (LicenseRow.ProductId != lastProductId)
                     {
                        GenerateSummaryLines(Msg, PrevLicenseRows, PrevActivatedMachines, ProductsTable, IncludeActivations, LicenseDB);
                        PrevLicenseRows.Clear();
                        PrevActivatedMachines.Clear();
                        lastProductId = LicenseRow.ProductId;
                     }

                     if (NextExpiration == SPIBase.DBDateZero || LicenseRow.Expiration < NextExpiration)
                     {
                        if (LicenseRow.Expiration >= DateTime.UtcNow)
                           NextExpiration = LicenseRow.Expiration;
                     }

                     PrevLicenseRows.Add(LicenseRow);
                  }
               }
            }
         }

         GenerateSummaryLines(Msg, PrevLicenseRows, PrevActivatedMachines, ProductsTable, IncludeActivations, LicenseDB);
      }
      // -----------------------------------------------------------------------------
      private void GenerateSummaryLines(StringBuilder Msg, List<DBLicense.LicensesRow> LicensesForProduct, List<DBLicense.ActivationsRow> ActivatedMachines, DBLicense.ProductsDataTable ProductsTable, bool IncludeActivations, DBLicense LicenseDB)
      {
         if (LicensesForProduct.Count == 0)
         {
            return;
         }

         DateTime CurDate = DateTime.UtcNow;
         DBLicense.ProductsRow ProductRow = ProductsTable.FindByProductId(LicensesForProduct[0].ProductId);
         if (Msg.Length > 0)
         {
            Msg.Append("\r\n");
         }

         Msg.AppendLine(string.Format(SPIBaseSource.SPI_Msg(4832), ProductRow.ProductFullName) + "\t");
         int TotalServers = (from l in LicensesForProduct where l.Expiration == SPIBase.DBDateZero || l.Expiration >= CurDate select l.ServerCount).Sum();
         int TotalWrksta = (from l in LicensesForProduct where l.Expiration == SPIBase.DBDateZero || l.Expiration >= CurDate select l.WorkstationCount).Sum();
         if (TotalServers > 0 && TotalWrksta > 0)
         {
            Msg.AppendLine(string.Format(SPIBaseSource.SPI_Msg(4829), ProductRow.ProductFullName, TotalServers, TotalWrksta) + "\t");
         }
         else if (TotalServers > 0)
         {
            Msg.AppendLine(string.Format(SPIBaseSource.SPI_Msg(4830), ProductRow.ProductFullName, TotalServers) + "\t");
         }
         else
         {
            Msg.AppendLine(string.Format(SPIBaseSource.SPI_Msg(4831), ProductRow.ProductFullName, TotalWrksta) + "\t");
         }

         int TrialServers = (from l in LicensesForProduct where l.IsTrial && (l.Expiration == SPIBase.DBDateZero || l.Expiration >= CurDate) select l.ServerCount).Sum();
         int TrialWrksta = (from l in LicensesForProduct where l.IsTrial && (l.Expiration == SPIBase.DBDateZero || l.Expiration >= CurDate) select l.WorkstationCount).Sum();
         if (TrialServers > 0 && TrialWrksta > 0)
         {
            Msg.AppendLine(string.Format(SPIBaseSource.SPI_Msg(6877), TrialServers, TrialWrksta) + "\t");
         }
         else if (TrialServers > 0)
         {
            Msg.AppendLine(string.Format(SPIBaseSource.SPI_Msg(6878), TrialServers) + "\t");
         }
         else if (TrialWrksta > 0)
         {
            Msg.AppendLine(string.Format(SPIBaseSource.SPI_Msg(6879), TrialWrksta) + "\t");
         }

         foreach (DBLicense.LicensesRow LicenseRow in LicensesForProduct)
         {
            if (LicenseRow.Expiration != SPIBase.DBDateZero && LicenseRow.Expiration >= CurDate)
            {
               Msg.AppendFormat("A license expires on {0:yyyy-MM-dd} for {1:n0} servers and {2:n0} workstations. ", LicenseRow.Expiration, LicenseRow.ServerCount, LicenseRow.WorkstationCount);
               if (LicenseRow.IsTrial)
               {
                  if (LicenseRow.TempLicenseDays > 0) // days temporarily unlocked for
                  {
                     Msg.AppendFormat(SPIBaseSource.SPI_Msg(6881), LicenseRow.TempLicenseDays);
                  }
               }

               Msg.Append('\t');
               Msg.Append(Environment.NewLine);
            }
         }

         if ((from l in LicensesForProduct where l.ActivationRequired select true).FirstOrDefault())
         {
            Msg.AppendLine(SPIBaseSource.SPI_Msg(4838));
         }

         if (IncludeActivations && ProductRow.ActivationRequired)
         {
            var LicenseIds = (from l in LicensesForProduct select l.LicenseId).ToList();
            // Activation lines are listed only when requested and the product itself requires
            // activation; invalid activations appear as deactivated on their AlterDate.
            var Activations = (from a in LicenseDB.Activations where a.RowState != DataRowState.Deleted && LicenseIds.Contains(a.LicenseId) select a).ToList();
            int TotalServerActs = (from a in Activations where a.IsValid select Convert.ToInt32(a.ServerCount)).Sum();
            int TotalWrkstaActs = (from a in Activations where a.IsValid select Convert.ToInt32(a.WorkstationCount)).Sum();
            if (TotalServers > 0 && TotalWrksta > 0)
            {
               Msg.AppendLine(string.Format(SPIBaseSource.SPI_Msg(6882), TotalServerActs, TotalServers, TotalWrkstaActs, TotalWrksta, ProductRow.ProductFullName) + "\t");
            }
            else if (TotalServers > 0)
            {
               Msg.AppendLine(string.Format(SPIBaseSource.SPI_Msg(6883), TotalServerActs, TotalServers, ProductRow.ProductFullName) + "\t");
            }
            else
            {
               Msg.AppendLine(string.Format(SPIBaseSource.SPI_Msg(6884), TotalWrkstaActs, TotalWrksta, ProductRow.ProductFullName) + "\t");
            }

            foreach (DBLicense.ActivationsRow ActivationRow in Activations)
            {
               if (ActivationRow.IsValid)
               {
                  Msg.AppendFormat("                '{0}' was activated on {1:yyyy-MM-dd}", ActivationRow.SystemIdValue1, ActivationRow.ActivationDate);
               }
               else
               {
                  Msg.AppendFormat("                Deactivated '{0}' on {1:yyyy-MM-dd}", ActivationRow.SystemIdValue1, ActivationRow.AlterDate);
               }

               Msg.Append('\t');
               Msg.Append("\r\n");
            }
         }
      }

      // -----------------------------------------------------------------------------
      public string ReportOnLatestVersion(ref bool MustDisplay, string RunningVersionString = null, bool ReturnInternalBuilds = false)
      {
         string saErr = null;
         int iEL = 0;
         saErr = "";
         // consider blank a successful check
         MustDisplay = false;
         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            string ProductName = SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(SPIBaseSource.cSPI.SPI_ProductId);
            List<ProductVersionInfo> ListPVI = GetProductVersions();
            if ((RunningVersionString ?? "").Length == 0)
            {
               RunningVersionString = SPIBaseSource.SPI_ProductVersion();
            }

            string[] VersionParts = RunningVersionString.Split('.');
            short RunningMajor = 0;
            short RunningMinor = 0;
            short RunningSP = 0;
            // A version string without exactly three parts leaves all three numbers at 0.
            if (VersionParts.Length == 3)
            {
               short.TryParse(VersionParts[0], out RunningMajor);
               short.TryParse(VersionParts[1], out RunningMinor);
               short.TryParse(VersionParts[2], out RunningSP);
            }

            int I = 0;
            for (I = 0; I < ListPVI.Count; I++)
            {
               if (ListPVI[I].MajorVersion > RunningMajor || (ListPVI[I].MajorVersion == RunningMajor && ListPVI[I].MinorVersion > RunningMinor) || (ListPVI[I].MajorVersion == RunningMajor && ListPVI[I].MinorVersion == RunningMinor && ListPVI[I].CurrentVersion >= RunningSP))
               {
                  break;
               }
            }

            // No entry at or above the running version means it is unknown, unless the last entry
            // has the same major and minor, in which case that entry is used. An empty list always
            // gives the unknown-version message.
            if (I >= ListPVI.Count)
            {
               if (ListPVI.Count > 0 && RunningMajor == ListPVI[ListPVI.Count - 1].MajorVersion && RunningMinor == ListPVI[ListPVI.Count - 1].MinorVersion)
               {
                  I = ListPVI.Count - 1;
               }
               else
               {
                  saErr += string.Format(SPIBaseSource.SPI_Msg(6887), ProductName, RunningVersionString);
                  return saErr;
               }
            }

            int J = 0;
            for (J = ListPVI.Count - 1; J >= 0; J--)
            {
               if (ReturnInternalBuilds || (ListPVI[J].Flags & ProductVersionInfo.ProductVersionInfo_Flags.InternalBuild) == 0)
               {
                  break;
               }
            }

            // When every entry is an internal build and those are not wanted, the running
            // version's own entry serves as the target.
            if (J < 0)
            {
               J = I;
            }

            if (RunningMajor != ListPVI[J].MajorVersion || RunningMinor != ListPVI[J].MinorVersion || RunningSP < ListPVI[J].CurrentVersion)
            {
               MustDisplay = true;
               saErr = saErr + string.Format(SPIBaseSource.SPI_Msg(6888), RunningVersionString, ProductName) + string.Format(SPIBaseSource.SPI_Msg(6889), ListPVI[J].MajorVersion, ListPVI[J].MinorVersion, ListPVI[J].CurrentVersion, ListPVI[J].CurrentRelease);
            }
            else if (ReturnInternalBuilds)
            {
               if ((ListPVI[J].Flags & ProductVersionInfo.ProductVersionInfo_Flags.InternalBuild) != 0)
               {
                  saErr += string.Format(SPIBaseSource.SPI_Msg(6890), ListPVI[J].MajorVersion, ListPVI[J].MinorVersion, ListPVI[J].CurrentVersion, ListPVI[J].CurrentRelease);
               }
               else
               {
                  saErr += string.Format(SPIBaseSource.SPI_Msg(6891), ProductName, RunningVersionString);
               }
            }
            else
            {
               saErr += string.Format(SPIBaseSource.SPI_Msg(6891), ProductName, RunningVersionString);
            }

            // The support end date and message come from the running version's entry; either one
            // forces MustDisplay.
            if (ListPVI[I].SupportEndDate != SPIBase.DBDateZero)
            {
               MustDisplay = true;
               if (DateTime.Today > ListPVI[I].SupportEndDate)
               {
                  saErr = saErr + Environment.NewLine + string.Format("Support for your version ended {0:yyyy-MM-dd}. ", ListPVI[I].SupportEndDate);
               }
               else
               {
                  saErr = saErr + Environment.NewLine + string.Format("Support for your version is scheduled to end on {0:yyyy-MM-dd}. ", ListPVI[I].SupportEndDate);
               }
            }

            if ((ListPVI[I].Message ?? "").Length > 0)
            {
               MustDisplay = true;
               saErr = saErr + Environment.NewLine + ListPVI[I].Message;
            }

            if ((ListPVI[J].UpdateURL ?? "").Length > 0)
            {
               saErr = saErr + Environment.NewLine + string.Format(SPIBaseSource.SPI_Msg(6894), ListPVI[J].UpdateURL);
            }

            return saErr;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }
      // -----------------------------------------------------------------------------
      public List<ProductVersionInfo> GetProductVersions(ProductIds ProductIntId = ProductIds.None)  // ProductIds.None=invoking products id
      {
         int iEL = 0;

         MELRADEXLicenseServiceSoapClient Client = null;

         List<ProductVersionInfo> retval = null;

         retval = null;
         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            if (ProductIntId == ProductIds.None)
            {
               ProductIntId = SPIBaseSource.cSPI.SPI_ProductId;
            }

            Client = ConnectToLicenseService();
            List<NorriVik.SPILicServ.ProductVersionInfo> ListPVI = Client.GetProductVersions(System.Convert.ToInt32(ProductIntId));
            retval = new List<ProductVersionInfo>();
            foreach (NorriVik.SPILicServ.ProductVersionInfo PVI in ListPVI)
            {
               var PV = new ProductVersionInfo();
               PV.CurrentRelease = PVI.CurrentRelease;
               PV.CurrentVersion = PVI.CurrentVersion;
               PV.CurrentVersionString = PVI.CurrentVersionString;
               PV.Flags = (ProductVersionInfo.ProductVersionInfo_Flags)PVI.Flags;
               PV.MajorVersion = PVI.MajorVersion;
               PV.Message = PVI.Message;
               PV.MinorVersion = PVI.MinorVersion;
               PV.ProductIntId = (ProductIds)PVI.ProductIntId;
               PV.SupportEndDate = PVI.SupportEndDate;
               PV.UpdateURL = PVI.UpdateURL;
               retval.Add(PV);
            }

            return retval;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            throw;
         }
         finally
         {
            if (Client != null)
            {
               Client.Close();
               Client = null;
            }

            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }

      /// <summary>
      /// Sends the given temporary license to the service as an ActivateLicenses request and
      /// returns whether the service accepted it. The request's dates are shifted to the local zero
      /// date, and any earlier request rows are replaced by one carrying the UI culture and logon
      /// id. On success, the signed reply becomes the primary license and the temporary license is
      /// rebuilt from the primary plus the submitted one. Failures return false with an explanatory
      /// Messages text.
      /// </summary>
      public bool ActivateLicenses(string TempLicenseXML, ref string Messages)
      {
         bool retval = false;

         int iEL = 0;
         DBLicense RequestDB = null;
         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            Messages = "";
            StringReader LicTR;
            LicTR = new StringReader(TempLicenseXML);
            RequestDB = new DBLicense();
            RequestDB.ReadXml(LicTR);
            // Adjust computed license dates for timezone differences...
            if (RequestDB.LicensePackages[0].IsDBDateZeroNull()) RequestDB.LicensePackages[0].DBDateZero = SPIBase.DBDateZero;
            TimeSpan TimeAdj = RequestDB.LicensePackages[0].DBDateZero - SPIBase.DBDateZero;
            if (System.Math.Abs(TimeAdj.TotalMinutes) > 1)
            {
               DataHelper.AdjustTimeValues(TimeAdj, RequestDB);
            }

            LicTR.Dispose();
            LicTR = null;
            RequestDB.LicenseRequest.Clear();
            var ThreadCulture = Thread.CurrentThread.CurrentUICulture;
            RequestDB.LicenseRequest.AddLicenseRequestRow((int)LicenseRequestType.ActivateLicenses, ThreadCulture.Name, SPIBaseSource.cSPI.SPI_GetLogonId(), "", "", "", 0, 0, "", SPIBase.DBDateZero);
            RequestDB.AcceptChanges();
            DBLicense LicResponseDB = null;
            string SignedLicense = "";
            LicResponseDB = ExecuteServiceRequest(RequestDB, ref SignedLicense);
            // O-----------------------O V Activate V O-----------------------O
            if (LicResponseDB == null)
            {
               throw new ApplicationException(SPIBaseSource.SPI_Msg(4179));
            }

            // ResultCode 0 means accepted; the service's message is returned in either case.
            retval = LicResponseDB.LicenseRequest[0].ResultCode == 0;
            Messages = LicResponseDB.LicenseRequest[0].ResultMessage;
            if (retval)
            {
               // The reply replaces the primary license, which discards the old temporary dataset,
               // so the temporary one is rebuilt straight after, merging the submitted text.
               LoadLicenseString(SignedLicense);
               CreateTempLicenseDB(TempLicenseXML);
               TempPackageCreateDate = m_TempLicenseDB.LicensePackages[0].CreateDate;
            }

            return retval;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            retval = false;
            // Failures are reported in Messages, built from message 4180, the SPI error
            // description and the stack trace, ahead of any service message.
            Messages = SPIBaseSource.SPI_Msg(4180) + "\r\n" + SPIBaseSource.cSPI.SPIErr_Description + "\r\nSource=" + MELRADEXEx_Current.StackTrace + "\r\n" + Messages;
            return retval;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }

      /// <summary>
      /// Releases the datasets and summaries now, and stops the finalizer from running later.
      /// </summary>
      public void Dispose()
      {
         Dispose(false);
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// With FromFinalize false, the summaries are cleared and both datasets are disposed and
      /// released. With true, only the trace enter and exit run, because other managed objects may
      /// already be finalized.
      /// </summary>
      protected virtual void Dispose(bool FromFinalize)
      {
         int iEL = 0;

         try
         {
            iEL = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + " FromFinalize=" + FromFinalize);
            if (!FromFinalize)
            {
               if (m_LicenseSummaries != null)
               {
                  m_LicenseSummaries.Clear();
                  m_LicenseSummaries = null;
               }

               if (m_PrimaryLicenseDB != null)
               {
                  m_PrimaryLicenseDB.Dispose();
                  m_PrimaryLicenseDB = null;
               }

               if (m_TempLicenseDB != null)
               {
                  m_TempLicenseDB.Dispose();
                  m_TempLicenseDB = null;
               }
            }

            return;
         }
         catch (Exception MELRADEXEx_Current)
         {
            SPIBaseSource.SPI_AssertErrAttach(MELRADEXEx_Current);
            return;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(iEL);
         }
      }
      /// <summary>
      /// Runs only when Dispose was never called, and leaves the datasets to the garbage collector.
      /// </summary>
      ~MELRADEXLicense()
      {
         Dispose(true);
      }
   }

}
