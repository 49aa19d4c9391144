using System;
using System.Reflection;
using Gemstone;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Extension methods for serializing/deserializing all the <see cref="DataType"/> values to
/// <see cref="RPCPackage"/>s.
/// </summary>
public static class DataTypeSerializer
{
    /// <summary>
    /// Serializes the specified <paramref name="value"/> to an <see cref="RPCPackage"/>.
    /// </summary>
    /// <typeparam name="T">The type of data being serialized.</typeparam>
    /// <param name="value">The value being serialized.</param>
    /// <param name="callID">The call ID for the package.</param>
    /// <returns>A serialized <see cref="RPCPackage"/>.</returns>
    public static RPCPackage Serialize<T>(this T value, uint callID) where T : ISerializableDataType
    {
        // The numeric data type travels with the payload so the receiver can tell a result from an
        // exception before parsing.
        return new RPCPackage
        {
            CallID = callID,
            DataType = (ushort)value.DataType,
            Payload = value.BinaryImage()
        };
    }

    /// <summary>
    /// Deserializes the specified <see cref="RPCPackage"/> to a data type of <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">The data type to be deserialized.</typeparam>
    /// <param name="package">The package to be deserialized.</param>
    public static T Deserialize<T>(this RPCPackage package) where T : ISerializableDataType, new()
    {
        // Check for an exception package first.
        if (package.DataType == (ushort)DataType.Exception)
        {
            // Deserialize exception.
            ExceptionDataType serializedException = new();
            // The whole payload is taken as the exception image; nothing else is expected after
            // it.
            serializedException.ParseBinaryImage(package.Payload, 0, package.Payload.Length);

            Exception? exception = null;

            // Attempt to re-create exception object using the assembly-qualified
            // type name embedded in the exception data type, resolved only
            // against assemblies already loaded in the current domain
            try
            {
                // Type names resolve only against assemblies already loaded, so a remote name
                // never causes a new assembly load; failures return null rather than throwing.
                Type? exceptionType = Type.GetType(serializedException.TypeName, ResolveLoadedAssembly, null, false);

                // Any name that is unknown or not an exception falls back to the base exception
                // type.
                if (exceptionType is null || !typeof(Exception).IsAssignableFrom(exceptionType))
                    exceptionType = typeof(Exception);

                // Requires a constructor taking a single message string; types without one throw
                // and are handled below.
                exception = Activator.CreateInstance(exceptionType, serializedException.ErrorMessage) as Exception;
            }
            catch (Exception ex)
            {
                // Creation errors are logged and swallowed so the remote error still surfaces
                // rather than the local failure.
                Gemstone.Diagnostics.Logger.SwallowException(new InvalidOperationException($"Failed to create proxy exception of type \"{serializedException.TypeName}\". Defaulting to base Exception type.", ex));
            }

            // This path always throws; an exception package never yields a value of the requested
            // type.
            throw exception ?? new Exception(serializedException.ErrorMessage);
        }

        // Everything else must match the DataType of @value
        T value = new();
        // Checked before parsing, so a payload meant for another type is never read with the wrong
        // layout.
        if (package.DataType != (ushort)value.DataType) 
            throw new InvalidOperationException($"Mismatched data type. Expected: {value.DataType}, Received: {(DataType)package.DataType}");

        value.ParseBinaryImage(package.Payload, 0, package.Payload.Length);
        return value;
    }

    /// <summary>
    /// Matches by reference identity against loaded assemblies; returning null makes type lookup
    /// fail quietly.
    /// </summary>
    private static Assembly? ResolveLoadedAssembly(AssemblyName name)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (AssemblyName.ReferenceMatchesDefinition(name, assembly.GetName()))
                return assembly;
        }

        return null;
    }
}
