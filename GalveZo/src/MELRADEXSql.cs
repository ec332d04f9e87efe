/*
 * Answers a browse request and sends it back through the reply callback. For a database
 * enumeration it connects to the request's SQL Server with either the request's SQL login or
 * Windows integrated security, reads the name and state of each database and stores them on the
 * request. Any other request type gets an empty list. Success and failure both end with one reply
 * marked as the end of the enumeration.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using JalmeDor;
using LandaRia;

namespace MELRADEXSqlLib
{
    /// <summary>
    /// SQL Server side of a browse: lists the databases of BrowseRequest.SQLServer (StartSQLDb-
    /// Enumeration); server and staging path enumerations end with an empty list.
    /// </summary>
    public class SPISql
    {
        private readonly SPIBase m_cSPI;
        private readonly Action<BrowseRequest> m_ReturnBrowseRequest;         // Sends a reply back to the requester.
        /// <summary>
        /// Set only while the query runs and cleared in the finally block; null means there is
        /// nothing to cancel.
        /// </summary>
        private SqlCommand m_ActiveCommand;                                     // Command running now, cancelled by CancelActiveTask.

        public SPISql(SPIBase cSPI, Action<BrowseRequest> ReturnBrowseRequest)
        {
            m_cSPI = cSPI;
            m_ReturnBrowseRequest = ReturnBrowseRequest;
        }

        public Guid SpiSqlId { get; } = Guid.NewGuid();

        /// <summary>
        /// Answers one request of a SQL enumeration through the reply callback.
        /// </summary>
        public void ProcessBrowseRequest(BrowseRequest Request)
        {
            int EnterId = m_cSPI.SPIEnter("SPISql.ProcessBrowseRequest");
            try
            {
                List<object> Entries = new List<object>();
                if (Request.RequestType == BrowseRequest.RequestTypes.StartSQLDbEnumeration)
                {
                    SqlConnectionStringBuilder Csb = new SqlConnectionStringBuilder() { DataSource = Request.SQLServer };
                    // With UseSQLAuthorization set, SQLReg1 and SQLReg2 become the user id and
                    // password; otherwise integrated security is used.
                    if ((Request.Flags & BrowseRequest.BrowseFlags.UseSQLAuthorization) != 0)
                    {
                        Csb.UserID = Request.SQLReg1;
                        Csb.Password = Request.SQLReg2;
                    }
                    else
                        Csb.IntegratedSecurity = true;
                    using (SqlConnection Conn = new SqlConnection(Csb.ConnectionString))
                    using (SqlCommand Cmd = new SqlCommand("SELECT name, state FROM sys.databases", Conn))
                    {
                        Conn.Open();
                        // Assigned after Open, so a cancel while the connection is opening finds
                        // no command.
                        m_ActiveCommand = Cmd;
                        using (SqlDataReader Rdr = Cmd.ExecuteReader())
                            while (Rdr.Read())
                                Entries.Add(new MELRADEXSqlDatabase() { DBName = Rdr.GetString(0), Status = Convert.ToInt32(Rdr.GetValue(1)) });
                    }
                }
                Request.EnumeratedObjects = Entries.ToArray();
            }
            catch (Exception ex)
            {
                // EnumeratedObjects stays unset on failure; the error travels back in
                // ExceptionData.
                Request.ExceptionData = new MELRADEXExceptionData(ex);
            }
            finally
            {
                m_ActiveCommand = null;
                m_cSPI.SPIExit(EnterId);
            }
            // Runs after success and failure alike, so the requester always gets its final reply.
            Request.Flags |= BrowseRequest.BrowseFlags.EndOfEnumeration;
            Request.RequestType = BrowseRequest.RequestTypes.BrowseDone;
            m_ReturnBrowseRequest(Request);
        }

        /// <summary>
        /// Cancels the command running now, if any.
        /// </summary>
        public void CancelActiveTask(ref SPIException Ex)
        {
            try
            {
                m_ActiveCommand?.Cancel();
            }
            catch (Exception e)
            {
                // Ex is only written when Cancel throws; it stays untouched otherwise.
                Ex = new SPIException(m_cSPI, e);
            }
        }
    }
}
