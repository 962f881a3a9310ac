using System;
using System.IO;
using System.Reflection;

namespace X2View.GUI.Utilities
{
    public static class AssemblyInfoRetriever
    {
        /// <summary>
        /// The per-user folder %APPDATA%\Company\Product of the program, created when missing;
        /// the same folder the domain keeps its files in.
        /// </summary>
        public static string GetUserStoragePath()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var company = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            if (company != null)
                path = Path.Combine(path, company.Company);
            var product = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));
            if (product != null)
                path = Path.Combine(path, product.Product);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
