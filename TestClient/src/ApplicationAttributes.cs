/*
 * Reads descriptive metadata from the process's entry assembly once, in a static constructor, and
 * exposes it through read-only static properties for banners such as the one Main prints. String
 * properties start empty and Version starts null. Callers see those defaults when there is no
 * entry assembly, or when reading the attributes throws, since every exception is swallowed.
 */
using System;
using System.Reflection;

namespace TestClient
{
    public static class ApplicationAttributes
    {
        public static string AssemblyName { get; private set; }
        public static string Title { get; private set; }
        public static string Location { get; private set; }
        public static string CompanyName { get; private set; }
        public static string Copyright { get; private set; }
        public static string ProductName { get; private set; }
        public static Version Version { get; private set; }

        /// <summary>
        /// Runs once, before the first access to any property. The defaults are set first so that a
        /// failure part way through still leaves defined values.
        /// </summary>
        static ApplicationAttributes()
        {
            try
            {
                Title = string.Empty;
                CompanyName = string.Empty;
                Copyright = string.Empty;
                ProductName = string.Empty;
                Version = null;

                Assembly assembly = Assembly.GetEntryAssembly();

                // The entry assembly is null when managed code is started from an unmanaged host.
                // AssemblyName and Location are then left null rather than empty.
                if (assembly != null)
                {
                    AssemblyName = assembly.GetName().Name;
                    Location = assembly.Location;

                    object[] attributes = assembly.GetCustomAttributes(false);
                    Type type;
                    //Go through all the assembly attributes and update the properties
                    foreach (object attribute in attributes)
                    {
                        type = attribute.GetType();

                        // Exact type equality is used, so attribute subclasses are not matched. If
                        // an attribute appears twice, the last one read wins.
                        if (type == typeof(AssemblyTitleAttribute))
                        {
                            Title = ((AssemblyTitleAttribute)attribute).Title;
                        }
                        else if (type == typeof(AssemblyCompanyAttribute))
                        {
                            CompanyName = ((AssemblyCompanyAttribute)attribute).Company;
                        }
                        else if (type == typeof(AssemblyCopyrightAttribute))
                        {
                            Copyright = ((AssemblyCopyrightAttribute)attribute).Copyright;
                        }
                        else if (type == typeof(AssemblyProductAttribute))
                        {
                            ProductName = ((AssemblyProductAttribute)attribute).Product;
                        }
                    }

                    Version = assembly.GetName().Version;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
