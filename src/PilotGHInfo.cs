/*
 * Describes the plugin to Grasshopper with its name, description, a fixed id and author fields,
 * plus a version read from the assembly when asked.
 */
using System;
using System.Drawing;
using System.Reflection;
using Grasshopper.Kernel;

namespace PilotGH
{
  public class PilotGHInfo : GH_AssemblyInfo
  {
    public const string BuildDate = "2026-08-13";

    public override string Name => "Pilot";
    public override string Description =>
      "AI Grasshopper assistant with atomic, collision-checked canvas edits.";
    /// <summary>
    /// A fixed Guid keeps the plugin's identity the same across loads; changing it makes
    /// Grasshopper see a different plugin.
    /// </summary>
    public override Guid Id => new Guid("F7A2B3C4-D5E6-4F78-9A0B-C1D2E3F4A5B6");
    public override string AuthorName => "Northwind Studio";
    public override string AuthorContact => "https://plugin-author.example";
    // Resolve version at runtime from the assembly metadata. Prefers
    // AssemblyInformationalVersion, falls back to the assembly version.
    public override string Version
    {
      // Evaluated on each read; 0.0.0 is returned only when neither the attribute nor an assembly
      // version is present.
      get
      {
        Assembly asm = Assembly.GetExecutingAssembly();
        AssemblyInformationalVersionAttribute info =
          asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        return info?.InformationalVersion
          ?? asm.GetName().Version?.ToString()
          ?? "0.0.0";
      }
    }
    public override Bitmap Icon => null;
  }
}
