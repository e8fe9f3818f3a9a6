using System.Text.Json;

namespace Mural.Core;

/// <summary>What the state table and the collections are stored as.</summary>
public static class Json
{
    /// <summary>Fields too, since Pic keeps its values in fields.</summary>
    static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

    public static string To<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T From<T>(string json) => JsonSerializer.Deserialize<T>(json, Options)!;
}
