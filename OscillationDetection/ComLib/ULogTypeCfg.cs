/*
 * Holds a log type's name, subfolder and local-time flag.
 */
namespace OscillationDetection.ComLib;

public class ULogTypeCfg
{
    /// <summary>
    /// Type name
    /// </summary>
    public readonly string TypeName;

    public readonly string SubFolder;

    public readonly bool LogLocalTime;

    public ULogTypeCfg(string typeName, string subFolder, bool a, bool logLocalTime, ExpireType expireType)
    {
        // A null or empty type name is replaced by a fixed placeholder, so TypeName is never
        // empty.
        if (typeName != null && typeName.Length > 0)
            TypeName = typeName;
        else
            TypeName = "Log_NoTypeName";
        SubFolder = subFolder;
        LogLocalTime = logLocalTime;
    }
}
