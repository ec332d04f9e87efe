using System;
using System.IO;
using System.Web.Mvc;
using System.Web.WebPages;

namespace StatusWebWebsite
{
    /// <summary>
    /// Finds the precompiled views by name: a view path such as ~/Views/Home/Index.cshtml maps to
    /// the class ASP._Page_Views_Home_Index_cshtml in this assembly. As the virtual path factory it
    /// also serves _ViewStart; other paths (the layout) go on to the Razor build.
    /// </summary>
    public class PrecompiledViewEngine : RazorViewEngine, IVirtualPathFactory
    {
        public static Type ViewType(string virtualPath)
        {
            if (string.IsNullOrEmpty(virtualPath) || !virtualPath.StartsWith("~/"))
                return null;
            string lName = "ASP._Page_" + virtualPath.Substring(2).Replace('/', '_').Replace('.', '_');
            return typeof(PrecompiledViewEngine).Assembly.GetType(lName, false, true);
        }

        public bool Exists(string virtualPath)
        {
            return ViewType(virtualPath) != null;
        }

        public object CreateInstance(string virtualPath)
        {
            return Activator.CreateInstance(ViewType(virtualPath));
        }

        protected override bool FileExists(ControllerContext controllerContext, string virtualPath)
        {
            return Exists(virtualPath) || base.FileExists(controllerContext, virtualPath);
        }

        protected override IView CreateView(ControllerContext controllerContext, string viewPath, string masterPath)
        {
            if (!Exists(viewPath))
                return base.CreateView(controllerContext, viewPath, masterPath);
            return new PrecompiledView(controllerContext, viewPath, masterPath, FileExtensions);
        }

        /// <summary>
        /// A Razor view whose page is made from its precompiled class instead of the build manager.
        /// </summary>
        private class PrecompiledView : RazorView, IView
        {
            public PrecompiledView(ControllerContext controllerContext, string viewPath, string layoutPath, string[] fileExtensions)
                : base(controllerContext, viewPath, layoutPath, true, fileExtensions)
            {
            }

            void IView.Render(ViewContext viewContext, TextWriter writer)
            {
                RenderView(viewContext, writer, Activator.CreateInstance(ViewType(ViewPath)));
            }
        }
    }
}
