/*
 * Groups several StatusPackage objects into one data contract message along with a ComServiceId
 * Guid; the Order values fix their wire order.
 */
using System;
using System.ServiceModel;
using System.Runtime.Serialization;
using LandaRia;

namespace JalmeDor
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class StatusPackages
    {
        [DataMember(Order = 1)]
        public StatusPackage[]      Packages { get; set; }
        
        [DataMember(Order = 2)]
        public Guid                 ComServiceId { get; set; }
    }
}
