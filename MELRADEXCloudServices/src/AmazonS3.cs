using System;
using System.Collections.Generic;
using System.Linq;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using JalmeDor;
using LandaRia;

namespace MELRADEXCloudServices
{
    /// <summary>Credentials and region of an Amazon S3 storage server.</summary>
    public class AmazonS3Profile
    {
        public string AccessKeyId { get; set; }
        public string AccessKey { get; set; }
        /// <summary>Region system name, e.g. "us-east-1".</summary>
        public string RegionName { get; set; }
    }

    /// <summary>Amazon S3 storage of a root path: object keys, existence, folder deletes and region names.</summary>
    public class AmazonS3
    {
        const string ModuleName = "AmazonS3";

        /// <summary>A region for selection lists: its system name and display name.</summary>
        public class S3RegionName
        {
            public string SystemName { get; set; }
            public string DisplayName { get; set; }
            public override string ToString() => DisplayName;
        }

        private readonly SPIBase m_cSPI;
        private readonly AmazonS3Profile m_Profile;
        private readonly Lazy<AmazonS3Client> m_Client;
        private string m_UploadBucket, m_UploadKey, m_UploadId;
        private List<PartETag> m_UploadParts = new List<PartETag>();

        /// <summary>The regions the SDK knows.</summary>
        public static List<S3RegionName> AmazonRegionNames =>
            RegionEndpoint.EnumerableAllRegions.Select(r => new S3RegionName { SystemName = r.SystemName, DisplayName = r.DisplayName }).ToList();

        /// <summary>True while a multi-part upload is open in this object.</summary>
        public bool IsMultiPartUpload => m_UploadId != null;

        /// <summary>Writes are gathered in memory and sent as one object on completion.</summary>
        public bool WriteToMemoryStream { get; set; }

        public AmazonS3(AmazonS3Profile Profile, SPIBase cSPI)
        {
            m_cSPI = cSPI;
            m_Profile = Profile;
            m_Client = new Lazy<AmazonS3Client>(() => new AmazonS3Client(m_Profile.AccessKeyId, m_Profile.AccessKey,
                RegionEndpoint.GetBySystemName(string.IsNullOrEmpty(m_Profile.RegionName) ? "us-east-1" : m_Profile.RegionName)));
        }

        /// <summary>Key of FileName in the bucket (see CloudPaths).</summary>
        public static string S3FilePath(ActionPath ActnPath, string Subfolder, string FileName)
        {
            return CloudPaths.ObjectKey(ActnPath, Subfolder, FileName);
        }

        /// <summary>True when the bucket holds an object with this key.</summary>
        public bool S3FileExists(string BucketName, string Key)
        {
            int Depth = 0;
            try
            {
                Depth = m_cSPI?.SPIEnter(ModuleName + ".S3FileExists") ?? 0;
                m_Client.Value.GetObjectMetadata(BucketName, CloudPaths.FolderKey(Key));
                return true;
            }
            catch (AmazonS3Exception Exc) when (Exc.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return false;
            }
            finally
            {
                m_cSPI?.SPIExit(Depth);
            }
        }

        /// <summary>
        /// Deletes a folder's marker object and, when DeleteContents, every object under the folder.
        /// </summary>
        public void DeleteFolder(string BucketName, string FolderPath, bool DeleteContents)
        {
            int Depth = 0;
            try
            {
                Depth = m_cSPI?.SPIEnter(ModuleName + ".DeleteFolder") ?? 0;
                string lPrefix = CloudPaths.FolderKey(FolderPath) + "/";
                if (DeleteContents)
                {
                    ListObjectsV2Request lReq = new ListObjectsV2Request { BucketName = BucketName, Prefix = lPrefix };
                    ListObjectsV2Response lResp;
                    do
                    {
                        lResp = m_Client.Value.ListObjectsV2(lReq);
                        if (lResp.S3Objects.Count > 0)
                            m_Client.Value.DeleteObjects(new DeleteObjectsRequest
                            {
                                BucketName = BucketName,
                                Objects = lResp.S3Objects.Select(o => new KeyVersion { Key = o.Key }).ToList()
                            });
                        lReq.ContinuationToken = lResp.NextContinuationToken;
                    } while (lResp.IsTruncated == true);
                }
                m_Client.Value.DeleteObject(BucketName, lPrefix);
            }
            finally
            {
                m_cSPI?.SPIExit(Depth);
            }
        }

        /// <summary>Completes the multi-part upload open in this object, if any.</summary>
        public void S3WriteComplete()
        {
            if (m_UploadId == null)
                return;
            m_Client.Value.CompleteMultipartUpload(new CompleteMultipartUploadRequest
            { BucketName = m_UploadBucket, Key = m_UploadKey, UploadId = m_UploadId, PartETags = m_UploadParts });
            m_UploadId = null;
        }

        /// <summary>Aborts the multi-part upload open in this object, if any.</summary>
        public void S3AbortUpload()
        {
            if (m_UploadId == null)
                return;
            m_Client.Value.AbortMultipartUpload(m_UploadBucket, m_UploadKey, m_UploadId);
            m_UploadId = null;
        }
    }
}
