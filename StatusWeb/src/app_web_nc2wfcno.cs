/*
 * A factory creates the view-start page, and the page's Execute sets the shared layout path that
 * views rendered under this start page use.
 */
namespace __ASP {
    
    
    internal class FastObjectFactory_app_web_nc2wfcno {
        
        private FastObjectFactory_app_web_nc2wfcno() {
        }
        
        private static object Create_ASP__Page_Views__ViewStart_cshtml() {
            return new ASP._Page_Views__ViewStart_cshtml();
        }
    }
}
namespace ASP {
    
    
    public class _Page_Views__ViewStart_cshtml : System.Web.Mvc.ViewStartPage {
        
        public _Page_Views__ViewStart_cshtml() {
        }
        
        /// <summary>
        /// The cast throws InvalidCastException if the current application instance is not a
        /// global_asax.
        /// </summary>
        protected global_asax ApplicationInstance {
            get {
                return ((global_asax)(this.Context.ApplicationInstance));
            }
        }
        
        public override void Execute() {
            
            #line 1 "..\..\Views\_ViewStart.cshtml"
            // The leading tilde resolves the path from the application root.
            this.Layout = "~/Views/Shared/_Layout.cshtml";
            
            #line default
            #line hidden
        }
    }
}
