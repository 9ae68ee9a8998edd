/*
 * Resolves a project's source root and state folder to absolute paths, with InSource placing the
 * state folder in a hidden subfolder of the source. Every read of StateDirectory walks from the
 * state path up to its root and throws if any existing component is a reparse point. Because the
 * check runs on each read, a link created later is still caught.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Torveto.Local.Pilot;

internal sealed class ProjectPaths(
    string sourceRoot,
    string stateDirectory,
    string? expectedProjectId = null)
{
    private readonly string stateDirectory = Path.GetFullPath(stateDirectory);

    public string SourceRoot { get; } = Path.GetFullPath(sourceRoot);

    /// <summary>The source root under the name the research logs use.</summary>
    public string RootPath => SourceRoot;

    /// <summary>Folder for the project's run logs, inside the state folder.</summary>
    public string LogDirectory => Path.Combine(StateDirectory, "logs");

    public static ProjectPaths InSource(string sourceRoot)
    {
        string fullSourceRoot = Path.GetFullPath(sourceRoot);

        return new ProjectPaths(fullSourceRoot, Path.Combine(fullSourceRoot, ".torveto"));
    }

    public string? ExpectedProjectId { get; } = expectedProjectId;
    internal IReadOnlyDictionary<string, DateOnly?>? EssRegistrations { get; set; }

    public string StateDirectory
    {
        get
        {
            // Climbs until GetDirectoryName returns null at the root, so for C:\p\.torveto it
            // checks .torveto, then C:\p, then C:\.
            for (string? current = stateDirectory;
                 current is not null;
                 current = Path.GetDirectoryName(current))
            {
                try
                {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Úložisko projektu nesmie obsahovať presmerovanie.");
                }
                catch (FileNotFoundException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
            }

            return stateDirectory;
        }
    }
}
