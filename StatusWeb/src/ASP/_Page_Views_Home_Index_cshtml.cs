/*
 * Renders the home page HTML: a header with the logo, a panel describing the status web, and login
 * buttons that appear only when the shared configuration enables Entra Id or Windows login.
 * Execute reads both login flags once from a static configuration on JobStatusHub, then writes
 * markup in document order through WriteLiteral and WriteAttribute, so the output order is the
 * order of the calls. A closing script stores the browser's time zone offset in a cookie for later
 * requests.
 */
namespace ASP {
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.Web;
    using System.Web.Helpers;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Routing;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.WebPages;


    /// <summary>
    /// View page typed on object; Execute never reads the model, only ViewBag and the static
    /// configuration.
    /// </summary>
    public class _Page_Views_Home_Index_cshtml : System.Web.Mvc.WebViewPage<object> {

        public _Page_Views_Home_Index_cshtml() {
        }

/// <summary>
/// Returns the running application instance cast to global_asax; the cast throws
/// InvalidCastException if the instance is of another type.
/// </summary>
protected global_asax ApplicationInstance {
            get {
                return ((global_asax)(this.Context.ApplicationInstance));
            }
        }

        public override void Execute()
        {
 // Sets the title in ViewBag only; Execute itself never writes it into the markup.
 ViewBag.Title = "SureSync Status Web"; 

// Both flags come from a static field shared by all requests, so each render reflects its state at
// that moment.
bool AllowEntraIdLogin = StatusWebWebsite.Hubs.JobStatusHub.g_SWebConfig.AllowEntraIdLogin; 
bool AllowWindowsLogin = StatusWebWebsite.Hubs.JobStatusHub.g_SWebConfig.AllowWindowsLogin;

WriteLiteral("\r\n\r\n<div");

WriteLiteral(" class=\"form-horizontal LargeFonts\"");

WriteLiteral(" style=\"margin:20px;\"");

WriteLiteral(">\r\n    <div");

WriteLiteral(" id=\"divHeaderWrapper\"");

WriteLiteral(">\r\n        <header>\r\n            <table");

WriteLiteral(" style=\"width:100%;\"");

WriteLiteral(">\r\n                <tr>\r\n                    <td");

WriteLiteral(" style=\"vertical-align:middle;width:auto;\"");

WriteLiteral(">\r\n                        <h2>SureSync Status Web</h2>\r\n                    </td>\r\n " +
"                   <td>\r\n                        <div");

WriteLiteral(" style=\"float:right;\"");

WriteLiteral(">\r\n                            <img");

// Writes the src attribute from its prefix, suffix and value, each paired with a position number;
// Url.Content turns the app-relative ~ path into a URL, and the false flag marks that value as not
// literal, so it is HTML-encoded.
WriteAttribute("src", Tuple.Create(" src='", 673), Tuple.Create("'", 728)
            
            #line 22 "..\..\Views\Home\Index.cshtml"
, Tuple.Create(Tuple.Create("", 679), Tuple.Create<System.Object, System.Int32>(Url.Content("~/Images/SureSyncLogo-350x131.png")
            
            #line default
            #line hidden
, 679), false)
);

WriteLiteral("\r\n                                 alt=\"SureSync Logo\"");

WriteLiteral(" />\r\n                        </div>\r\n                    </td>\r\n                " +
"</tr>\r\n            </table>\r\n        </header>\r\n    </div>\r\n\r\n    <div");

WriteLiteral(" style=\"margin-left:auto;margin-right:auto;width:500px;\"");

WriteLiteral(">\r\n\r\n        <div");

WriteLiteral(" class=\"HighlightTextPanel\"");

WriteLiteral(">\r\n            <h4>SureSync Status Web</h4>\r\n            <p>\r\n                The S" +
"ureSync Status Web allows you to monitor your\r\n                SureSync and Sur" +
"eSync MFT jobs from multiple servers using any browser.\r\n                Permis" +
"sions for accessing jobs are set by an administrator\r\n                using th" +
"e SureSync or SureSync MFT desktop applications.\r\n            </p>\r\n         " +
"   <p>\r\n                Depending on your permissions, you may start and stop " +
"jobs,\r\n                view the log entries from the latest or prior job execu" +
"tions,\r\n                and view Alerts associated with jobs. For Alerts, you m" +
"ay trigger retries\r\n                or mark an issue as resolved.\r\n            " +
"</p>\r\n\r\n");

            
            #line 44 "..\..\Views\Home\Index.cshtml"
             // Entra Id button appears only when enabled; if both flags are false the panel shows
             // no login link at all.
             if (AllowEntraIdLogin)
            {

            
            #line default
            #line hidden
WriteLiteral("                <div");

WriteLiteral(" style=\"text-align:center;margin-top: 8px;\"");

WriteLiteral(">\r\n                    <a");

WriteLiteral(" class=\"btn btn-primary\"");

// Link targets the UseEntraIdClick action of the Home controller, with the URL built from the
// current route table.
WriteAttribute("href", Tuple.Create(" href=\"", 1910), Tuple.Create("\"", 1955)
                    
                    #line 47 "..\..\Views\Home\Index.cshtml"
, Tuple.Create(Tuple.Create("", 1917), Tuple.Create<System.Object, System.Int32>(Url.Action("UseEntraIdClick", "Home")
                    
                    #line default
                    #line hidden
, 1917), false)
);

WriteLiteral(">\r\n                        Login with Azure Entra Id\r\n                    </" +
"a>\r\n                    <br />\r\n                    If you are already logged " +
"in, the login step will be skipped.\r\n                </div>\r\n");

            
            #line 53 "..\..\Views\Home\Index.cshtml"
            }

            
            #line default
            #line hidden
WriteLiteral("\r\n");

            
            #line 55 "..\..\Views\Home\Index.cshtml"
             // Checked separately, so both buttons can appear together.
             if (AllowWindowsLogin)
            {

            
            #line default
            #line hidden
WriteLiteral("                <div");

WriteLiteral(" style=\"text-align:center;margin-top: 16px;\"");

WriteLiteral(">\r\n                    <a");

WriteLiteral(" class=\"btn btn-primary\"");

// Same pattern as the Entra Id link, targeting the UseWindowsClick action.
WriteAttribute("href", Tuple.Create(" href=\"", 2348), Tuple.Create("\"", 2393)
                    
                    #line 57 "..\..\Views\Home\Index.cshtml"
, Tuple.Create(Tuple.Create("", 2355), Tuple.Create<System.Object, System.Int32>(Url.Action("UseWindowsClick", "Home")
                    
                    #line default
                    #line hidden
, 2355), false)
);

WriteLiteral(">\r\n                        Login with Windows Credentials\r\n                    <" +
"/a>\r\n                </div>\r\n");

            
            #line 61 "..\..\Views\Home\Index.cshtml"
            }

            
            #line default
            #line hidden
WriteLiteral("\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n<script");

WriteLiteral(" type=\"text/javascript\"");

// getTimezoneOffset is positive west of UTC, so the script negates it: at UTC+2 it returns -120
// and the cookie stores 120. The cookie has no expiry, so it lasts for the browser session, and
// path=/ sends it with every request to the site.
WriteLiteral(">\r\n    $(document).ready(function () {\r\n        // Create a cookie to save the" +
" browser\'s time zone offset needed by\r\n        // other page accesses.\r\n      " +
"  // Cookie will expire at the end of the session.\r\n        var ZoneOffset = -" +
"1 * new Date().getTimezoneOffset(); // Correct the sign\r\n        document.cooki" +
"e = \"ZoneOffsetMinutes=\" + ZoneOffset + \"; path=/\";\r\n    })\r\n</script>\r\n\r\n\r\n\r\n" +
"");

        }
    }
}
#pragma warning restore 1591
