/*
 * Declares a file I/O request type and its response types as data contracts sharing one XML
 * namespace, which sets the names they serialize under, so both ends must use the same value.
 */
using System;
using System.Runtime.Serialization;

namespace JalmeDor
{
    /// <summary>
    /// A file I/O request and its responses, as the file task code names them.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class FileRequest
    {
    }

    /// <summary>
    /// Each response type is a separate contract name within that namespace.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class FileResponse
    {
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class FileReadResponse
    {
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class FileSecurityResponse
    {
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class FileGetSecurityInfoResponse
    {
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class FileSetSecurityInfoResponse
    {
    }
}
