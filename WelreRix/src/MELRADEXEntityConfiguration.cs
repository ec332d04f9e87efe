using System;
using System.Data.Entity;
using System.Runtime.Remoting.Messaging;

namespace WelreRix {
    /// <summary>
    /// Registers the retrying strategy for the SqlClient provider unless the current logical call
    /// context has suspended it.
    /// </summary>
    public class MELRADEXEntityConfiguration : DbConfiguration {
        public MELRADEXEntityConfiguration() {
            // We can set the execution strategy used whenever the provider is "System.Data.SqlClient" (Sql Server)
            SetExecutionStrategy("System.Data.SqlClient", () => {
                // The factory runs each time a strategy is needed, so the flag is read per call
                // context at that moment, not once at startup.
                return SuspendExecutionStrategy 
                    ? new System.Data.Entity.Infrastructure.DefaultExecutionStrategy()
                    : (System.Data.Entity.Infrastructure.IDbExecutionStrategy)new SPIDBExecutionStrategy(5, System.TimeSpan.FromSeconds(15));
            });
        }


        /// <summary>
        /// Stored in the logical call context, so the value flows to async continuations and child
        /// calls but not to unrelated threads; unset reads as false.
        /// </summary>
        public static bool SuspendExecutionStrategy {
            get {
                // To suspend the execution strategy the consumer will wrap their calls 
                // in a call to MELRADEXEntityConfiguration.SuspendExecutionStrategy = true
                object oVal = CallContext.LogicalGetData("SuspendExecutionStrategy");
                return oVal == null ? false : Convert.ToBoolean(oVal);
            }
            set {
                object oVal = CallContext.LogicalGetData("SuspendExecutionStrategy");
                // Writes only when the value actually changes, so setting false on an unset
                // context stores nothing and logs nothing.
                if ((oVal == null && value) || (oVal != null && Convert.ToBoolean(oVal) != value)) {
                    CallContext.LogicalSetData("SuspendExecutionStrategy", value);
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("SuspendExecutionStrategy={0}", value), true, true);
                        
                    }
                }
            }
        }
    }

}
