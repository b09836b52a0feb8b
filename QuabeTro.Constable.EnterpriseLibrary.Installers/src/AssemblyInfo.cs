using System.Reflection;

// Shared by the Installers library and the Shell; each part's PrivateAssemblyInfo tells them apart.
[assembly: AssemblyDescription(PrivateAssemblyInfo.Description)]
[assembly: AssemblyConfiguration(PrivateAssemblyInfo.Configuration)]
[assembly: AssemblyProduct("CAZE Authorization Provider for Microsoft Enterprise Library")]
[assembly: AssemblyCopyright("Copyright (C) 2005 QuabeTro")]
