#pragma warning disable

using System;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.139.59561")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The informational version of the assembly.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.4+ab2970ef96";
    /// <summary>
    /// The commit hash of the most recent commit in the source code.
    /// </summary>
    internal const string GitCommitId = "ab2970ef962c84f3fe10b58ea7485f5d011c79e4";
    /// <summary>
    /// The full date of the most recent commit in the source code.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(638865283800000000L, DateTimeKind.Utc);
    /// <summary>
    /// The version.
    /// </summary>
    internal const string AssemblyVersion = "1.0.0.0";
    /// <summary>
    /// The file version.
    /// </summary>
    internal const string AssemblyFileVersion = "1.0.4.43817";
    /// <summary>
    /// The assembly title.
    /// </summary>
    internal const string AssemblyTitle = "Resto.Front.Api.JoFotaraPlugin";
    /// <summary>
    /// The assembly configuration.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    /// <summary>
    /// The root namespace.
    /// </summary>
    internal const string RootNamespace = "Resto.Front.Api.JoFotaraPlugin";
    /// <summary>
    /// The name of this assembly.
    /// </summary>
    internal const string AssemblyName = "Resto.Front.Api.JoFotaraPlugin";
    /// <summary>
    /// Whether this build is considered a public release.
    /// </summary>
    internal const bool IsPublicRelease = true;
    /// <summary>
    /// Whether the current release is a pre-release (as opposed to a public release).
    /// </summary>
    internal const bool IsPrerelease = false;
}
#pragma warning restore
