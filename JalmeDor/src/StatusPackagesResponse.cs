/*
 * Holds a list of status packages returned to a caller and renders them for logging: a count line,
 * then each package's full ToString output, with a blank line before each package.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ServiceModel;
using System.Runtime.Serialization;
using LandaRia;

namespace JalmeDor
{
    public class StatusPackagesResponse
    {
        [DataMember(Order = 2)]
        public List<StatusPackage> StatusPackageList { get; set; }

        public override string ToString()
        {
            StringBuilder Results = new StringBuilder();
            Results.AppendFormat("{0} ", nameof(StatusPackagesResponse));
            // A null StatusPackageList is logged as a count of zero.
            Results.AppendFormat("StatusPackageList.Count={0:n0}", StatusPackageList?.Count ?? 0);

            // The null fallback makes the loop run zero times instead of throwing.
            foreach(StatusPackage SP in StatusPackageList ?? new List<StatusPackage>())
            {
                Results.Append(Environment.NewLine);
                Results.Append(Environment.NewLine);
                Results.Append(SP.ToString());
            }

            return Results.ToString();
        }

    }
}
