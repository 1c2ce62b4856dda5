using System.IO;
using System.Reflection;

namespace BuriedTreasures;

/// <summary>Reads resources embedded in this assembly.</summary>
internal static class EmbeddedResources
{
    /// <summary>The resource's stream, or null when there is no such resource.</summary>
    public static Stream? Open(string name) => Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

    /// <summary>The resource's bytes, or null when there is no such resource.</summary>
    public static byte[]? ReadBytes(string name)
    {
        // A using declaration on null is allowed, so the null check can come after it.
        using var stream = Open(name);
        if (stream == null) return null;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
