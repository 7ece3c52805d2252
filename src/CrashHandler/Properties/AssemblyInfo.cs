using System.Reflection;
using Ixnevia.Client;

[assembly: AssemblyTitle("IxneVia.Client.CrashHandler")]
[assembly: AssemblyProduct(VersionNumber.PRODUCT_NAME)]
[assembly: AssemblyCompany(VersionNumber.COMPANY_NAME)]
[assembly: AssemblyCopyright(VersionNumber.COPYRIGHT)]
[assembly: AssemblyConfiguration(VersionNumber.ASSEMBLY_CONFIGURATION)]
[assembly: AssemblyVersion(VersionNumber.VERSION_NUMBER)]
[assembly: AssemblyFileVersion(VersionNumber.VERSION_NUMBER)]
