/*
 * Factory with a private constructor whose static method returns a new home index page.
 */
namespace __ASP {
    
    
    internal class FastObjectFactory_app_web_mf5ymgen {
        
        private FastObjectFactory_app_web_mf5ymgen() {
        }
        
        private static object Create_ASP__Page_Views_Home_Index_cshtml() {
            return new ASP._Page_Views_Home_Index_cshtml();
        }
    }
}
