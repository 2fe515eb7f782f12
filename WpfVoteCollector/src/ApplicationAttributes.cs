/*
 * Reads descriptive metadata of the process's entry assembly once, in a static constructor, and
 * exposes it through read-only static properties. Any exception during reading is swallowed, so
 * callers get whatever was filled in before the failure.
 */
using System;
using System.Reflection;

namespace WpfVoteCollector
{
  public static class ApplicationAttributes
  {
    static ApplicationAttributes()
    {
      try
      {
        // Defaults are set before any reflection, so the four string properties are non-null even
        // if a later step throws; AssemblyName and Location get no default and stay null when
        // there is no entry assembly.
        Title = String.Empty;
        CompanyName = String.Empty;
        Copyright = String.Empty;
        ProductName = String.Empty;
        Version = null;

        Assembly assembly = Assembly.GetEntryAssembly();
        if (assembly != null)
        {
          AssemblyName = assembly.GetName().Name;
          Location = assembly.Location;
          object[] attributes = assembly.GetCustomAttributes(false);
          foreach (object attribute in attributes)
          {
            Type attributeType = attribute.GetType();
            // Exact type equality is used, so only these four attribute types match; if one occurs
            // more than once, the last one read wins.
            if (attributeType == typeof(AssemblyTitleAttribute))
              Title = ((AssemblyTitleAttribute)attribute).Title;
            else if (attributeType == typeof(AssemblyCompanyAttribute))
              CompanyName = ((AssemblyCompanyAttribute)attribute).Company;
            else if (attributeType == typeof(AssemblyCopyrightAttribute))
              Copyright = ((AssemblyCopyrightAttribute)attribute).Copyright;
            else if (attributeType == typeof(AssemblyProductAttribute))
              ProductName = ((AssemblyProductAttribute)attribute).Product;
          }
          // Version stays null when GetEntryAssembly returns null.
          Version = assembly.GetName().Version;
        }
      }
      catch (Exception)
      {
      }
    }

    public static string AssemblyName { get; private set; }

    public static string Title { get; private set; }

    public static string Location { get; private set; }

    public static string CompanyName { get; private set; }

    public static string Copyright { get; private set; }

    public static string ProductName { get; private set; }

    public static Version Version { get; private set; }
  }
}
