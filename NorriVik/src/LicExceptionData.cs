using System.Runtime.Serialization;

namespace NorriVik
{
   /// <summary>
   /// A licensing exception noted on an activated machine (MELRADEX_ActiveMachine.Exception).
   /// </summary>
   [DataContract()]
   public class LicExceptionData
   {
      [DataMember(Order = 1)]
      public string Message;

      public LicExceptionData Clone()
      {
         return this.MemberwiseClone() as LicExceptionData;
      }
      public override string ToString()
      {
         return "LicExceptionData Message=" + Message;
      }
   }
}
