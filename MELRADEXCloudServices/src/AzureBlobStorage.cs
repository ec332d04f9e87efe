using System;
using System.Diagnostics;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using JalmeDor;
using LandaRia;

namespace MELRADEXCloudServices
{
    /// <summary>An Azure storage account: its name or endpoint and the account name and key (Reg1, Reg2).</summary>
    public class AzureStorageAccountProfile
    {
        public enum AccountTypes
        {
            BlobStore = 0
        }

        /// <summary>The storage account's name, or its blob endpoint URL.</summary>
        public string AccessName { get; set; }
        public string AccountName { get; set; }
        public AccountTypes AccountType { get; set; }
        /// <summary>Account name of the shared key.</summary>
        public string Reg1 { get; set; }
        /// <summary>Account key.</summary>
        public string Reg2 { get; set; }
    }

    /// <summary>Azure Blob storage of a root path: blob names, existence and folder deletes.</summary>
    public class AzureBlobStorage
    {
        const string ModuleName = "AzureBlobStorage";
        // A folder delete stops after this long and reports it through DeleteTimeAllowedReached.
        static readonly TimeSpan DeleteTimeAllowed = TimeSpan.FromMinutes(5);

        private readonly SPIBase m_cSPI;
        private readonly Lazy<BlobServiceClient> m_Service;

        public AzureBlobStorage(SPIBase cSPI, AzureStorageAccountProfile Profile)
        {
            m_cSPI = cSPI;
            m_Service = new Lazy<BlobServiceClient>(() =>
            {
                string lAccount = !string.IsNullOrEmpty(Profile.AccountName) ? Profile.AccountName
                    : !string.IsNullOrEmpty(Profile.Reg1) ? Profile.Reg1 : Profile.AccessName;
                string lEndpoint = (Profile.AccessName ?? "").Contains("://") ? Profile.AccessName
                    : "https://" + lAccount + ".blob.core.windows.net";
                return new BlobServiceClient(new Uri(lEndpoint), new StorageSharedKeyCredential(lAccount, Profile.Reg2 ?? ""));
            });
        }

        /// <summary>Name of FileName's blob in the container (see CloudPaths).</summary>
        public static string BlobFileName(ActionPath ActnPath, string Subfolder, string FileName)
        {
            return CloudPaths.ObjectKey(ActnPath, Subfolder, FileName);
        }

        /// <summary>True when the container holds this blob.</summary>
        public bool BlobExists(string ContainerName, string BlobName)
        {
            int Depth = 0;
            try
            {
                Depth = m_cSPI?.SPIEnter(ModuleName + ".BlobExists") ?? 0;
                return m_Service.Value.GetBlobContainerClient(ContainerName).GetBlobClient(CloudPaths.FolderKey(BlobName)).Exists().Value;
            }
            finally
            {
                m_cSPI?.SPIExit(Depth);
            }
        }

        /// <summary>
        /// Deletes every blob under the folder; when that takes longer than allowed it stops and sets
        /// DeleteTimeAllowedReached, so some blobs may remain.
        /// </summary>
        public void DeleteBlobsInFolder(string ContainerName, string FolderPath, ref bool DeleteTimeAllowedReached)
        {
            int Depth = 0;
            try
            {
                Depth = m_cSPI?.SPIEnter(ModuleName + ".DeleteBlobsInFolder") ?? 0;
                BlobContainerClient lContainer = m_Service.Value.GetBlobContainerClient(ContainerName);
                string lPrefix = CloudPaths.FolderKey(FolderPath);
                Stopwatch lTimer = Stopwatch.StartNew();
                foreach (BlobItem lBlob in lContainer.GetBlobs(prefix: lPrefix.Length > 0 ? lPrefix + "/" : null))
                {
                    if (lTimer.Elapsed > DeleteTimeAllowed)
                    {
                        DeleteTimeAllowedReached = true;
                        return;
                    }
                    lContainer.DeleteBlobIfExists(lBlob.Name, DeleteSnapshotsOption.IncludeSnapshots);
                }
            }
            finally
            {
                m_cSPI?.SPIExit(Depth);
            }
        }
    }
}
