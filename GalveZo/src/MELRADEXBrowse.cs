/*
 * Serves a remote browse of a local folder one page at a time, keeping the folder's listing and a
 * cursor between requests. The first request, or one that arrives with no listing yet, builds the
 * list: subfolders first, then files when asked. Each later request takes the next page from the
 * cursor. Every request gets exactly one reply through the callback, whether it is a page, a close
 * or an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalmeDor;
using LandaRia;

namespace MELRADEXBrowseLib
{
    /// <summary>
    /// Lists a folder of this machine for a remote browse, a page of NumberToReturn entries per
    /// request (StartEnumeration, then ContinueEnumeration until EndOfEnumeration is flagged),
    /// each entry as a ShellObject: subfolders, and files when ReturnFiles is set.
    /// </summary>
    public class Browse
    {
        /// <summary>
        /// Attribute bits put on each entry: folders get both bits, files only the file-system bit.
        /// </summary>
        private const int SFGAO_FOLDER = 0x20000000;
        private const int SFGAO_FILESYSTEM = 0x40000000;
        private readonly SPIBase m_cSPI;
        private readonly Action<BrowseRequest> m_ReturnBrowseRequest;         // Sends a reply back to the requester.
        private List<ShellObject> m_Entries;                                    // Entries of the folder being listed.
        private int m_NextEntry;                                                // First entry of the next page.

        public Browse(ref SPIBase cSPI, Action<BrowseRequest> ReturnBrowseRequest)
        {
            m_cSPI = cSPI;
            m_ReturnBrowseRequest = ReturnBrowseRequest;
        }

        public Guid BrowseId { get; } = Guid.NewGuid();

        /// <summary>
        /// Answers one request of the enumeration through the reply callback.
        /// </summary>
        public void ProcessBrowseRequest(BrowseRequest Request)
        {
            int EnterId = m_cSPI.SPIEnter("Browse.ProcessBrowseRequest");
            try
            {
                // Cleared first so that close and error replies carry no page.
                Request.EnumeratedObjects = null;
                if (Request.RequestType == BrowseRequest.RequestTypes.CloseEnumeration)
                {
                    Request.Flags |= BrowseRequest.BrowseFlags.EndOfEnumeration;
                    Request.RequestType = BrowseRequest.RequestTypes.BrowseDone;
                    m_ReturnBrowseRequest(Request);
                    return;
                }
                // The m_Entries check means a continue that arrives before any start still lists
                // the folder and starts at entry 0.
                if (Request.RequestType == BrowseRequest.RequestTypes.StartEnumeration || m_Entries == null)
                {
                    bool ReturnFiles = (Request.Flags & BrowseRequest.BrowseFlags.ReturnFiles) != 0;
                    DirectoryInfo Folder = new DirectoryInfo(Request.Path);
                    m_Entries = Folder.EnumerateDirectories().Select(d => Entry(d, ShellObject.SHDID.SHDID_FS_DIRECTORY, SFGAO_FOLDER | SFGAO_FILESYSTEM))
                        .Concat(ReturnFiles ? Folder.EnumerateFiles().Select(f => Entry(f, ShellObject.SHDID.SHDID_FS_FILE, SFGAO_FILESYSTEM)) : Enumerable.Empty<ShellObject>())
                        .ToList();
                    m_NextEntry = 0;
                }
                // A NumberToReturn of 0 or less returns everything left. Example: 25 entries and
                // NumberToReturn 10 give pages of 10, 10 and 5.
                int Count = Request.NumberToReturn > 0 ? Math.Min(Request.NumberToReturn, m_Entries.Count - m_NextEntry) : m_Entries.Count - m_NextEntry;
                Request.EnumeratedObjects = m_Entries.Skip(m_NextEntry).Take(Count).Cast<object>().ToArray();
                m_NextEntry += Count;
                // An empty folder ends here on its first request, with an empty array, since 0 >=
                // 0.
                if (m_NextEntry >= m_Entries.Count)
                {
                    Request.Flags |= BrowseRequest.BrowseFlags.EndOfEnumeration;
                    Request.RequestType = BrowseRequest.RequestTypes.BrowseDone;
                }
            }
            catch (Exception ex)
            {
                Request.ExceptionData = new MELRADEXExceptionData(ex);
                Request.Flags |= BrowseRequest.BrowseFlags.EndOfEnumeration;
                // Any failure while listing or paging ends the enumeration with the exception
                // attached.
                Request.RequestType = BrowseRequest.RequestTypes.TreeDoneError;
            }
            finally
            {
                m_cSPI.SPIExit(EnterId);
            }
            // The reply is sent after SPIExit. A close has already replied and returned inside the
            // try.
            m_ReturnBrowseRequest(Request);
        }

        private static ShellObject Entry(FileSystemInfo Info, ShellObject.SHDID DescriptionId, int Attributes)
        {
            return new ShellObject() { DisplayName = Info.Name, ParseName = Info.FullName, DescriptionId = DescriptionId, Attributes = Attributes };
        }
    }
}
