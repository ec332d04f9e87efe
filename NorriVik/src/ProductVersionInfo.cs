using System;
using LandaRia;
using ProductIds = LandaRia.SPIBase.ProductIds;

namespace NorriVik
{
   /// <summary>
   /// One released version of a product as the licence service reports it (GetProductVersions),
   /// with the product id and flags in their typed forms.
   /// </summary>
   public class ProductVersionInfo
   {
      [Flags]
      public enum ProductVersionInfo_Flags
      {
         None = 0,
         InternalBuild = 1
      }

      public ProductIds ProductIntId;
      public short MajorVersion;
      public short MinorVersion;
      public short CurrentVersion;
      public short CurrentRelease;
      public string CurrentVersionString;
      public string UpdateURL;
      public DateTime SupportEndDate;
      public string Message;
      public ProductVersionInfo_Flags Flags;
   }
}
