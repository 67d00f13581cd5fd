/*
 * Holds one clipboard format's id, optional name, raw bytes and medium kind, and tells whether two
 * payloads match.
 */
namespace PeldaTec;

public sealed class ClipboardFormatPayload
{
    public uint FormatId { get; init; }

    public string? FormatName { get; init; }

    public byte[] Data { get; init; } = Array.Empty<byte>();

    public ClipboardMediumKind Kind { get; init; }

    /// <summary>
    /// Aynı kopyalamadaki bu medium'u etkilememek için payload karşılaştırması eklendi.
    /// </summary>
    public bool Matches(ClipboardFormatPayload other)
    {
        if (other is null)
        {
            return false;
        }

        if (Kind != other.Kind)
        {
            return false;
        }

        // If either side has a name, formats match only by ordinal name equality; ids are compared
        // only when both names are empty.
        if (!string.IsNullOrEmpty(FormatName) || !string.IsNullOrEmpty(other.FormatName))
        {
            if (!string.Equals(FormatName, other.FormatName, StringComparison.Ordinal))
            {
                return false;
            }
        }
        else if (FormatId != other.FormatId)
        {
            return false;
        }

        // Bytes must match exactly.
        return Data.AsSpan().SequenceEqual(other.Data);
    }
}
