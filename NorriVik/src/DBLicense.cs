/*
 * Defines a typed DataSet whose seven tables are built in its constructor and reached through
 * typed properties. A shared generic base turns each table's alternating name/type list into
 * columns. Through reflection it also lets DataTable create rows and table clones of the right
 * typed classes. Row classes wrap the column indexer with casts, so reading a DBNull column throws
 * unless the matching Is...Null test is used first. Three tables (Licenses, Activations, Products)
 * carry a one-column primary key with Find methods; the other typed tables are plain row lists
 * read by position.
 */
using System;
using System.Data;

namespace NorriVik
{
   /// <summary>
   /// The typed licence DataSet: one licence package (the organisation, its public key and the
   /// service's DBDateZero), its licence group, the licences per product, the machine activations,
   /// the products and the request/result row exchanged with the licence service. Its XML (GetXml)
   /// is what a licence file holds before it is signed.
   /// </summary>
   public class DBLicense : DataSet
   {
      /// <summary>
      /// Each table is added under the name its own constructor gives it, and the properties below
      /// look tables up by those same names, so renaming a table means changing both places.
      /// </summary>
      public DBLicense()
      {
         // DataSetName and Namespace become the root element name and its namespace in GetXml and
         // WriteXml, so changing either changes every licence XML this set produces.
         DataSetName = "DBLicense";
         Namespace = "http://tempuri.org/DBLicense.xsd";
         Tables.Add(new LicensePackagesDataTable());
         Tables.Add(new LicenseGroupsDataTable());
         Tables.Add(new LicensesDataTable());
         Tables.Add(new ActivationsDataTable());
         Tables.Add(new LicenseRequestDataTable());
         Tables.Add(new ProductsDataTable());
         // This table has no typed class and starts with no columns, so it holds nothing until
         // columns are added to it; its property below returns it as a plain DataTable.
         Tables.Add(new DataTable("Products_SummaryForOrgId"));
      }

      /// <summary>
      /// Each property casts the table found by name; a missing name gives null, and the cast holds
      /// only while that name still refers to the typed instance added in the constructor.
      /// </summary>
      public LicensePackagesDataTable LicensePackages { get { return (LicensePackagesDataTable)Tables["LicensePackages"]; } }
      public LicenseGroupsDataTable LicenseGroups { get { return (LicenseGroupsDataTable)Tables["LicenseGroups"]; } }
      public LicensesDataTable Licenses { get { return (LicensesDataTable)Tables["Licenses"]; } }
      public ActivationsDataTable Activations { get { return (ActivationsDataTable)Tables["Activations"]; } }
      public LicenseRequestDataTable LicenseRequest { get { return (LicenseRequestDataTable)Tables["LicenseRequest"]; } }
      public ProductsDataTable Products { get { return (ProductsDataTable)Tables["Products"]; } }
      public DataTable Products_SummaryForOrgId { get { return Tables["Products_SummaryForOrgId"]; } }

      // -----------------------------------------------------------------------------
      /// <summary>
      /// Base of the typed tables: typed rows, typed row arrays from Select() and clones of the same
      /// table type (Copy/Clone).
      /// </summary>
      public abstract class DBLicenseTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
      {
         /// <summary>
         /// NamesAndTypes alternates column name and CLR type, e.g. ("OrgId", typeof(string),
         /// "PkgVersion", typeof(int)) adds two columns in that order; an odd count throws
         /// IndexOutOfRangeException at the last name, and a swapped pair throws
         /// InvalidCastException.
         /// </summary>
         protected DBLicenseTable(string TableName, params object[] NamesAndTypes)
         {
            // The parameter shadows the inherited TableName property, hence the explicit this.
            this.TableName = TableName;
            for (int i = 0; i < NamesAndTypes.Length; i += 2)
            {
               Columns.Add((string)NamesAndTypes[i], (Type)NamesAndTypes[i + 1]);
            }
         }
         /// <summary>
         /// Reads rows by position in Rows; an index outside 0 to Count-1 throws, and rows marked
         /// deleted still occupy their positions until AcceptChanges removes them.
         /// </summary>
         public TRow this[int index] { get { return (TRow)Rows[index]; } }
         /// <summary>
         /// Tells DataTable which row class its rows are, so typed Select results and row arrays
         /// are of TRow.
         /// </summary>
         protected override Type GetRowType() { return typeof(TRow); }
         /// <summary>
         /// Called by NewRow; reflection needs a public constructor taking a DataRowBuilder, which
         /// every row class here declares, and a row type without one fails at NewRow with
         /// MissingMethodException.
         /// </summary>
         protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return (DataRow)Activator.CreateInstance(typeof(TRow), builder); }
         /// <summary>
         /// Used by Clone and Copy: it builds a new instance of the concrete subclass through its
         /// parameterless constructor, which re-adds the columns and any primary key, so the copy
         /// is typed as well.
         /// </summary>
         protected override DataTable CreateInstance() { return (DataTable)Activator.CreateInstance(GetType()); }
      }

      // -----------------------------------------------------------------------------
      public class LicensePackagesDataTable : DBLicenseTable<LicensePackagesRow>
      {
         /// <summary>
         /// No primary key here, so duplicate package rows are accepted and rows are read by
         /// position through the indexer.
         /// </summary>
         public LicensePackagesDataTable() : base("LicensePackages", "OrgId", typeof(string), "OrgName", typeof(string), "PkgVersion", typeof(int), "CreateDate", typeof(DateTime), "PublicKey", typeof(string), "DBDateZero", typeof(DateTime)) { }
      }
      public class LicensePackagesRow : DataRow
      {
         public LicensePackagesRow(DataRowBuilder rb) : base(rb) { }
         /// <summary>
         /// Each getter casts the stored value, so a DBNull column throws InvalidCastException; in
         /// this row only DBDateZero has a null test.
         /// </summary>
         public string OrgId { get { return (string)this["OrgId"]; } set { this["OrgId"] = value; } }
         public string OrgName { get { return (string)this["OrgName"]; } set { this["OrgName"] = value; } }
         public int PkgVersion { get { return (int)this["PkgVersion"]; } set { this["PkgVersion"] = value; } }
         public DateTime CreateDate { get { return (DateTime)this["CreateDate"]; } set { this["CreateDate"] = value; } }
         public string PublicKey { get { return (string)this["PublicKey"]; } set { this["PublicKey"] = value; } }
         public DateTime DBDateZero { get { return (DateTime)this["DBDateZero"]; } set { this["DBDateZero"] = value; } }
         public bool IsDBDateZeroNull() { return IsNull("DBDateZero"); }
      }

      // -----------------------------------------------------------------------------
      public class LicenseGroupsDataTable : DBLicenseTable<LicenseGroupsRow>
      {
         /// <summary>
         /// Holds the primary product of the group twice, as a Guid and as an int id; there is no
         /// key and no null test, so every column read must hold a value.
         /// </summary>
         public LicenseGroupsDataTable() : base("LicenseGroups", "GroupName", typeof(string), "PrimaryProductId", typeof(Guid), "PrimaryProductIntId", typeof(int)) { }
      }
      public class LicenseGroupsRow : DataRow
      {
         public LicenseGroupsRow(DataRowBuilder rb) : base(rb) { }
         public string GroupName { get { return (string)this["GroupName"]; } set { this["GroupName"] = value; } }
         public Guid PrimaryProductId { get { return (Guid)this["PrimaryProductId"]; } set { this["PrimaryProductId"] = value; } }
         public int PrimaryProductIntId { get { return (int)this["PrimaryProductIntId"]; } set { this["PrimaryProductIntId"] = value; } }
      }

      // -----------------------------------------------------------------------------
      public class LicensesDataTable : DBLicenseTable<LicensesRow>
      {
         /// <summary>
         /// Column order here is the order in the XML schema of the table and in each row's
         /// ItemArray.
         /// </summary>
         public LicensesDataTable() : base("Licenses", "LicenseId", typeof(Guid), "OrgId", typeof(string), "ProductId", typeof(Guid), "ProductIntId", typeof(int),
            "ServerCount", typeof(int), "WorkstationCount", typeof(int), "ServersUpgraded", typeof(int), "WorkstationsUpgraded", typeof(int),
            "Expiration", typeof(DateTime), "IsTrial", typeof(bool), "IsValid", typeof(bool), "LicenseType", typeof(int), "LicOptions", typeof(int),
            "TempLicenseDays", typeof(short), "TempActivationDays", typeof(short), "ActivationRequired", typeof(bool),
            "Limit1Each", typeof(decimal), "Limit2Each", typeof(decimal), "Limit3Each", typeof(decimal),
            "Limit1Total", typeof(decimal), "Limit2Total", typeof(decimal), "Limit3Total", typeof(decimal),
            "CreateDate", typeof(DateTime), "AlterDate", typeof(DateTime), "AlteredBy", typeof(string))
         {
            // The key makes LicenseId unique and non-null, so adding a second row with an id
            // already present throws ConstraintException, and Find can look rows up by it.
            PrimaryKey = new DataColumn[] { Columns["LicenseId"] };
         }
         /// <summary>
         /// The new row is detached and only joins the table through AddLicensesRow, which is where
         /// the key is checked.
         /// </summary>
         public LicensesRow NewLicensesRow() { return (LicensesRow)NewRow(); }
         public void AddLicensesRow(LicensesRow row) { Rows.Add(row); }
         /// <summary>
         /// Returns null when no row has that id rather than throwing.
         /// </summary>
         public LicensesRow FindByLicenseId(Guid LicenseId) { return (LicensesRow)Rows.Find(LicenseId); }
      }
      public class LicensesRow : DataRow
      {
         public LicensesRow(DataRowBuilder rb) : base(rb) { }
         /// <summary>
         /// As in the other row classes, each getter casts the raw value and throws
         /// InvalidCastException on DBNull.
         /// </summary>
         public Guid LicenseId { get { return (Guid)this["LicenseId"]; } set { this["LicenseId"] = value; } }
         public string OrgId { get { return (string)this["OrgId"]; } set { this["OrgId"] = value; } }
         public Guid ProductId { get { return (Guid)this["ProductId"]; } set { this["ProductId"] = value; } }
         public int ProductIntId { get { return (int)this["ProductIntId"]; } set { this["ProductIntId"] = value; } }
         public int ServerCount { get { return (int)this["ServerCount"]; } set { this["ServerCount"] = value; } }
         public int WorkstationCount { get { return (int)this["WorkstationCount"]; } set { this["WorkstationCount"] = value; } }
         public int ServersUpgraded { get { return (int)this["ServersUpgraded"]; } set { this["ServersUpgraded"] = value; } }
         public int WorkstationsUpgraded { get { return (int)this["WorkstationsUpgraded"]; } set { this["WorkstationsUpgraded"] = value; } }
         public DateTime Expiration { get { return (DateTime)this["Expiration"]; } set { this["Expiration"] = value; } }
         public bool IsTrial { get { return (bool)this["IsTrial"]; } set { this["IsTrial"] = value; } }
         public bool IsValid { get { return (bool)this["IsValid"]; } set { this["IsValid"] = value; } }
         public int LicenseType { get { return (int)this["LicenseType"]; } set { this["LicenseType"] = value; } }
         public int LicOptions { get { return (int)this["LicOptions"]; } set { this["LicOptions"] = value; } }
         /// <summary>
         /// Day counts are short columns; the casts unbox exactly Int16, which holds because the
         /// column converts each assigned value to its own type.
         /// </summary>
         public short TempLicenseDays { get { return (short)this["TempLicenseDays"]; } set { this["TempLicenseDays"] = value; } }
         public short TempActivationDays { get { return (short)this["TempActivationDays"]; } set { this["TempActivationDays"] = value; } }
         public bool ActivationRequired { get { return (bool)this["ActivationRequired"]; } set { this["ActivationRequired"] = value; } }
         /// <summary>
         /// LimitNEach and LimitNTotal pair by their number 1 to 3; all six are decimal.
         /// </summary>
         public decimal Limit1Each { get { return (decimal)this["Limit1Each"]; } set { this["Limit1Each"] = value; } }
         public decimal Limit2Each { get { return (decimal)this["Limit2Each"]; } set { this["Limit2Each"] = value; } }
         public decimal Limit3Each { get { return (decimal)this["Limit3Each"]; } set { this["Limit3Each"] = value; } }
         public decimal Limit1Total { get { return (decimal)this["Limit1Total"]; } set { this["Limit1Total"] = value; } }
         public decimal Limit2Total { get { return (decimal)this["Limit2Total"]; } set { this["Limit2Total"] = value; } }
         public decimal Limit3Total { get { return (decimal)this["Limit3Total"]; } set { this["Limit3Total"] = value; } }
         public DateTime CreateDate { get { return (DateTime)this["CreateDate"]; } set { this["CreateDate"] = value; } }
         public DateTime AlterDate { get { return (DateTime)this["AlterDate"]; } set { this["AlterDate"] = value; } }
         public string AlteredBy { get { return (string)this["AlteredBy"]; } set { this["AlteredBy"] = value; } }
         /// <summary>
         /// Null tests exist only for ServersUpgraded, WorkstationsUpgraded and LicenseType; every
         /// other getter of this row throws on DBNull.
         /// </summary>
         public bool IsServersUpgradedNull() { return IsNull("ServersUpgraded"); }
         public bool IsWorkstationsUpgradedNull() { return IsNull("WorkstationsUpgraded"); }
         public bool IsLicenseTypeNull() { return IsNull("LicenseType"); }
      }

      // -----------------------------------------------------------------------------
      public class ActivationsDataTable : DBLicenseTable<ActivationsRow>
      {
         /// <summary>
         /// Up to five identification slots per activation, each a SystemIdN code paired with the
         /// SystemIdValueN text of the same number.
         /// </summary>
         public ActivationsDataTable() : base("Activations", "ActivationId", typeof(Guid), "LicenseId", typeof(Guid), "ActivationDate", typeof(DateTime), "CreatedBy", typeof(string),
            "AlterDate", typeof(DateTime), "AlteredBy", typeof(string), "Expiration", typeof(DateTime), "Flags", typeof(int), "IsValid", typeof(bool),
            "Limit1", typeof(decimal), "Limit2", typeof(decimal), "Limit3", typeof(decimal), "ServerCount", typeof(short), "WorkstationCount", typeof(short),
            "SystemId1", typeof(short), "SystemIdValue1", typeof(string), "SystemId2", typeof(short), "SystemIdValue2", typeof(string),
            "SystemId3", typeof(short), "SystemIdValue3", typeof(string), "SystemId4", typeof(short), "SystemIdValue4", typeof(string),
            "SystemId5", typeof(short), "SystemIdValue5", typeof(string))
         {
            // Same key rule as Licenses: ActivationId is unique and non-null, and a duplicate
            // throws ConstraintException on add.
            PrimaryKey = new DataColumn[] { Columns["ActivationId"] };
         }
         public ActivationsRow NewActivationsRow() { return (ActivationsRow)NewRow(); }
         public void AddActivationsRow(ActivationsRow row) { Rows.Add(row); }
         /// <summary>
         /// Returns null when no activation has that id.
         /// </summary>
         public ActivationsRow FindByActivationId(Guid ActivationId) { return (ActivationsRow)Rows.Find(ActivationId); }
      }
      public class ActivationsRow : DataRow
      {
         public ActivationsRow(DataRowBuilder rb) : base(rb) { }
         public Guid ActivationId { get { return (Guid)this["ActivationId"]; } set { this["ActivationId"] = value; } }
         public Guid LicenseId { get { return (Guid)this["LicenseId"]; } set { this["LicenseId"] = value; } }
         public DateTime ActivationDate { get { return (DateTime)this["ActivationDate"]; } set { this["ActivationDate"] = value; } }
         public string CreatedBy { get { return (string)this["CreatedBy"]; } set { this["CreatedBy"] = value; } }
         public DateTime AlterDate { get { return (DateTime)this["AlterDate"]; } set { this["AlterDate"] = value; } }
         public string AlteredBy { get { return (string)this["AlteredBy"]; } set { this["AlteredBy"] = value; } }
         public DateTime Expiration { get { return (DateTime)this["Expiration"]; } set { this["Expiration"] = value; } }
         public int Flags { get { return (int)this["Flags"]; } set { this["Flags"] = value; } }
         public bool IsValid { get { return (bool)this["IsValid"]; } set { this["IsValid"] = value; } }
         public decimal Limit1 { get { return (decimal)this["Limit1"]; } set { this["Limit1"] = value; } }
         public decimal Limit2 { get { return (decimal)this["Limit2"]; } set { this["Limit2"] = value; } }
         public decimal Limit3 { get { return (decimal)this["Limit3"]; } set { this["Limit3"] = value; } }
         public short ServerCount { get { return (short)this["ServerCount"]; } set { this["ServerCount"] = value; } }
         public short WorkstationCount { get { return (short)this["WorkstationCount"]; } set { this["WorkstationCount"] = value; } }
         /// <summary>
         /// No null tests exist in this row, so reading an unused SystemId slot that holds DBNull
         /// throws InvalidCastException.
         /// </summary>
         public short SystemId1 { get { return (short)this["SystemId1"]; } set { this["SystemId1"] = value; } }
         public short SystemId2 { get { return (short)this["SystemId2"]; } set { this["SystemId2"] = value; } }
         public short SystemId3 { get { return (short)this["SystemId3"]; } set { this["SystemId3"] = value; } }
         public short SystemId4 { get { return (short)this["SystemId4"]; } set { this["SystemId4"] = value; } }
         public short SystemId5 { get { return (short)this["SystemId5"]; } set { this["SystemId5"] = value; } }
         public string SystemIdValue1 { get { return (string)this["SystemIdValue1"]; } set { this["SystemIdValue1"] = value; } }
         public string SystemIdValue2 { get { return (string)this["SystemIdValue2"]; } set { this["SystemIdValue2"] = value; } }
         public string SystemIdValue3 { get { return (string)this["SystemIdValue3"]; } set { this["SystemIdValue3"] = value; } }
         public string SystemIdValue4 { get { return (string)this["SystemIdValue4"]; } set { this["SystemIdValue4"] = value; } }
         public string SystemIdValue5 { get { return (string)this["SystemIdValue5"]; } set { this["SystemIdValue5"] = value; } }
      }

      // -----------------------------------------------------------------------------
      public class LicenseRequestDataTable : DBLicenseTable<LicenseRequestRow>
      {
         /// <summary>
         /// The ten columns are listed in the exact order AddLicenseRequestRow writes them.
         /// </summary>
         public LicenseRequestDataTable() : base("LicenseRequest", "RequestType", typeof(int), "CultureName", typeof(string), "RequestedBy", typeof(string),
            "RequestData1", typeof(string), "RequestData2", typeof(string), "RequestData3", typeof(string), "RequestFlags", typeof(int),
            "ResultCode", typeof(int), "ResultMessage", typeof(string), "DBDateZero", typeof(DateTime)) { }
         public LicenseRequestRow AddLicenseRequestRow(int RequestType, string CultureName, string RequestedBy, string RequestData1, string RequestData2, string RequestData3, int RequestFlags, int ResultCode, string ResultMessage, DateTime DBDateZero)
         {
            LicenseRequestRow row = (LicenseRequestRow)NewRow();
            // ItemArray fills columns by position, so this array must keep the constructor's
            // column order; putting a column anywhere but the end would shift every later value.
            row.ItemArray = new object[] { RequestType, CultureName, RequestedBy, RequestData1, RequestData2, RequestData3, RequestFlags, ResultCode, ResultMessage, DBDateZero };
            Rows.Add(row);
            return row;
         }
      }
      /// <summary>
      /// Only the result columns and DBDateZero have typed properties; request columns are read and
      /// written through the untyped indexer.
      /// </summary>
      public class LicenseRequestRow : DataRow
      {
         public LicenseRequestRow(DataRowBuilder rb) : base(rb) { }
         public int ResultCode { get { return (int)this["ResultCode"]; } set { this["ResultCode"] = value; } }
         public string ResultMessage { get { return (string)this["ResultMessage"]; } set { this["ResultMessage"] = value; } }
         public DateTime DBDateZero { get { return (DateTime)this["DBDateZero"]; } set { this["DBDateZero"] = value; } }
         /// <summary>
         /// Test this before reading DBDateZero, whose getter throws on DBNull.
         /// </summary>
         public bool IsDBDateZeroNull() { return IsNull("DBDateZero"); }
      }

      // -----------------------------------------------------------------------------
      public class ProductsDataTable : DBLicenseTable<ProductsRow>
      {
         public ProductsDataTable() : base("Products", "ProductId", typeof(Guid), "ProductFullName", typeof(string), "ActivationRequired", typeof(bool))
         {
            // ProductId is the key, unique and non-null, which FindByProductId relies on.
            PrimaryKey = new DataColumn[] { Columns["ProductId"] };
         }
         /// <summary>
         /// Returns null when the product id is not in the table.
         /// </summary>
         public ProductsRow FindByProductId(Guid ProductId) { return (ProductsRow)Rows.Find(ProductId); }
      }
      public class ProductsRow : DataRow
      {
         /// <summary>
         /// This row has no typed ProductId property; the id is read through the indexer or used
         /// via Find.
         /// </summary>
         public ProductsRow(DataRowBuilder rb) : base(rb) { }
         public string ProductFullName { get { return (string)this["ProductFullName"]; } set { this["ProductFullName"] = value; } }
         public bool ActivationRequired { get { return (bool)this["ActivationRequired"]; } set { this["ActivationRequired"] = value; } }
      }
   }
}
