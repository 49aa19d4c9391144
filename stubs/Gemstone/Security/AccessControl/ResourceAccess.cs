// Stand-in for the outside library's access-control attribute (Gemstone.Security.AccessControl). Sign-in is not
// part of this service: the attribute takes the kind of access and nothing checks it.

namespace Gemstone.Security.AccessControl;

/// <summary>Kinds of access to a resource.</summary>
public enum ResourceAccessType
{
    Update
}

/// <summary>Marks the kind of access an action needs.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class ResourceAccessAttribute : Attribute
{
    public ResourceAccessAttribute(ResourceAccessType access)
    {
    }
}
