// MFTDbHubLib.MFTDbHub.InitializeHubDBOptions.cs

using System;

namespace MFTDbHubLib;

public partial class MFTDbHub
    { // MFTDbHub Public Class
//==========================

/// <summary>Options that control the initialization of the hub database.</summary>
[Flags]
public enum InitializeHubDBOptions : int
    {
    /// <summary>
    /// Flags may be combined, e.g. TrustServerCertificate | RetryFailedDBOpen gives 34.
    /// </summary>
    None                       = 0,
    AcceptPriorVersion         = 1,
    TrustServerCertificate     = 2,
    EncryptConnectionOptional  = 4,
    EncryptConnectionMandatory = 8,
    EncryptConnectionStrict    = 16,
    RetryFailedDBOpen          = 32,
    ReplaceExistingHubRecord   = 64,
    }   // End Enum MFTDbHub.InitializeHubDBOptions

//-----------------------------
}   // End Public Class MFTDbHub
