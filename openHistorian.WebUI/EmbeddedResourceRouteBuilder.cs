using System.Reflection;

namespace openHistorian.WebUI;

/// <summary>
/// Combines the embedded resources of several assemblies under the paths of <c>/Home/Index/{path}</c>: a path that
/// starts with a mapped prefix names the resource of that mapping's resource prefix followed by the rest of the path
/// (<c>/</c> in a path is read as <c>.</c>, so <c>UI/Page.js</c> and <c>UI.Page.js</c> are one path).
/// </summary>
public class EmbeddedResourceRouteBuilder : IEmbeddedResourceRouteBuilder
{
    private readonly List<(string PathPrefix, string ResourcePrefix, Assembly Assembly)> m_routes = [];

    /// <inheritdoc/>
    public IEmbeddedResourceRouteBuilder Map(string pathPrefix, string resourcePrefix, Assembly resourceAssembly)
    {
        m_routes.Add((Normalize(pathPrefix), resourcePrefix, resourceAssembly));
        return this;
    }

    /// <inheritdoc/>
    public EmbeddedResourceProvider Build()
    {
        // Longest prefix first, so a narrower mapping wins over a wider one.
        var routes = m_routes.OrderByDescending(route => route.PathPrefix.Length).ToArray();

        return path =>
        {
            path = Normalize(path);

            foreach ((string pathPrefix, string resourcePrefix, Assembly assembly) in routes)
            {
                if (!path.StartsWith(pathPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                string resourceName = resourcePrefix + path[pathPrefix.Length..];

                if (assembly.GetManifestResourceStream(resourceName) is { } stream)
                    return stream;
            }

            return null;
        };
    }

    private static string Normalize(string path) => path.Trim('/').Replace('/', '.');
}
