/*
 * The identity a local project takes in the online account's project register: a new random
 * project id, and the register's mode for projects processed in the cloud (mode 3, the only mode
 * LocalCloudProjectClient accepts in a reply).
 */
namespace Torveto.Local.Web;

/// <summary>
/// New cloud project ids and the mode the register must report.
/// </summary>
internal static class ProjectCloudIdentity
{
    /// <summary>
    /// Mode 3 · cloud AI, the same number as a local project's Mode.
    /// </summary>
    internal const int Mode = 3;

    /// <summary>
    /// A fresh random project id, never Guid.Empty.
    /// </summary>
    internal static Guid Create() => Guid.NewGuid();
}
