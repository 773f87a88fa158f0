using System.Text.Json;

namespace Portside.Core;

/// <summary>A session's volumes as the store keeps them: a JSON array in one column.</summary>
public static class Json
{
    public static List<Vol> Vols(string text)
    {
        // A damaged column loses its volumes rather than the whole session.
        try { return JsonSerializer.Deserialize<List<Vol>>(text) ?? []; }
        catch (JsonException) { return []; }
    }

    public static string Of(List<Vol> vols) => JsonSerializer.Serialize(vols);
}
