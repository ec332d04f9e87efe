using System;
using System.Diagnostics;
using StatusWebConfigurationLib;

namespace StatusWebWebsite.Hubs
{
    /// <summary>
    /// Holds the site's shared Status Web configuration, which the home page reads for its login
    /// choices. Only this static part of the job status hub is here.
    /// </summary>
    public class JobStatusHub
    {
        /// <summary>
        /// Loaded by global_asax.Application_Start from StatusWebConfiguration.json in the folder
        /// StatusWebConfig saves it to.
        /// </summary>
        public static StatusWebConfiguration g_SWebConfig;

        /// <summary>
        /// StatusWebConfig's save folder, SPIBase.SharedDataFolderForProductVersion for the product
        /// named "StatusWeb": the public folder (else common application data), then
        /// \BravaDor\StatusWeb plus the major product version when it is not 0. Worked out here as
        /// SPIBase does, because SPIBase's constructor does not pass its signature check in this build.
        /// </summary>
        public static string ConfigFolder
        {
            get
            {
                string lShared = Environment.GetEnvironmentVariable("PUBLIC");
                if (string.IsNullOrWhiteSpace(lShared))
                    lShared = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                int lMajorVersion;
                int.TryParse((FileVersionInfo.GetVersionInfo(typeof(JobStatusHub).Assembly.Location).ProductVersion ?? "").Split('.')[0], out lMajorVersion);
                return lShared.TrimEnd('\\') + @"\BravaDor\StatusWeb" + (lMajorVersion == 0 ? "" : lMajorVersion.ToString()) + @"\";
            }
        }
    }
}
