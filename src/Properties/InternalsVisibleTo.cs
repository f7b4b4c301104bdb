using System.Runtime.CompilerServices;

// GenerateAssemblyInfo is off (CodexInstallationDiscovery.cs holds the assembly attributes), so the test
// project's access to internal classes is declared here.
[assembly: InternalsVisibleTo("UsageWidget.Tests")]
