using System.IO;

namespace openHistorian.WebUI;

/// <summary>
/// Provides resource paths that map to embedded assembly resources.
/// </summary>
/// <param name="path">The path of the request, relative to <c>/Home/Index/{path}</c>.</param>
/// <returns>The embedded resource, or <c>null</c> if the resource was not found.</returns>
public delegate Stream? EmbeddedResourceProvider(string path);
