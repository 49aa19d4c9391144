using System.Reflection;

namespace openHistorian.WebUI;

/// <summary>
/// A route builder that can combine multiple <see cref="Assembly"/> instances together into one.
/// </summary>
public interface IEmbeddedResourceRouteBuilder
{
    /// <summary>
    /// Creates an <see cref="EmbeddedResourceProvider"/> that will serve resources from all assemblies added to this
    /// builder.
    /// </summary>
    /// <returns>The created <see cref="EmbeddedResourceProvider"/>.</returns>
    EmbeddedResourceProvider Build();

    /// <summary>
    /// Adds the given <paramref name="resourceAssembly"/> to the routing process, located at the given
    /// <paramref name="pathPrefix"/>.
    /// </summary>
    /// <param name="pathPrefix">The prefix at which to locate the route, relative to <c>/Home/Index/</c>.</param>
    /// <param name="resourcePrefix">The prefix of all resources in the assembly.</param>
    /// <param name="resourceAssembly">The <see cref="Assembly"/> containing the resources to load from.</param>
    /// <returns><c>this</c>.</returns>
    IEmbeddedResourceRouteBuilder Map(string pathPrefix, string resourcePrefix, Assembly resourceAssembly);
}
