/*
 * The page's files are shipped: every file the two pages (index.html, windows.html) load and every
 * file the Windows host serves (its StaticRoutes and the pages its routes name) stands in the web
 * program's build output under wwwroot.
 */
extern alias web;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Torveto.Tests.Web;

public sealed class PageFilesTests
{
    [Fact]
    public void Every_file_the_pages_and_the_Windows_host_name_is_shipped()
    {
        var output = Path.GetDirectoryName(typeof(PageFilesTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "TorvetoWebDll").Value)!;
        var wwwroot = Path.Combine(output, "wwwroot");
        var names = new SortedSet<string>(StringComparer.Ordinal);
        // The pages' own references: scripts, stylesheets, images and links to local files.
        foreach (var page in new[] { "index.html", "windows.html" })
        {
            names.Add(page);
            foreach (Match match in Regex.Matches(File.ReadAllText(Path.Combine(wwwroot, page)), "(?:src|href)=\"([^\"#:?]+)\""))
                names.Add(match.Groups[1].Value);
        }
        // Each StaticRoutes handler answers one file under the program's wwwroot.
        var routes = typeof(web::WindowsWebHost).GetNestedType("StaticRoutes", BindingFlags.NonPublic)!;
        var instance = Activator.CreateInstance(routes, nonPublic: true);
        var served = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        foreach (var file in routes.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            .Where(method => method.ReturnType == typeof(Microsoft.AspNetCore.Http.IResult) && method.GetParameters().Length == 0)
            .Select(handler => handler.Invoke(instance, null)).OfType<PhysicalFileHttpResult>())
            names.Add(Path.GetRelativePath(served, file.FileName).Replace('\\', '/'));
        Assert.Contains("dialogs.js", names);
        // The pages the host's routes serve through PageFile, as its Run maps them.
        var run = File.ReadAllText(Path.Combine(output, "..", "..", "..", "src", "WindowsWebHost.Startup.cs"));
        foreach (Match match in Regex.Matches(run, "PageFile\\(\"([^\"]+)\"\\)"))
            names.Add(match.Groups[1].Value);
        Assert.Contains("prirucka.html", names);
        var missing = names.Where(name => !File.Exists(Path.Combine(wwwroot, name))).ToArray();
        Assert.True(missing.Length == 0, "Not shipped: " + string.Join(", ", missing));
    }
}
