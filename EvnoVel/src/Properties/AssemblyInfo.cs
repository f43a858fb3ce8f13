using System.Reflection;

// The add-in's version, which About shows and CheckVersion compares with the server's versions.
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
