namespace BuriedTreasures.Memo.Messages;

/// <summary>
/// A note on a Memo: plain text, or coordinates to an island that unlock it when picked up.
/// </summary>
internal sealed class MemoMessage : MemoContent, IWrittenMemo
{
    private MemoMessage(MemoMode mode, string text, string sourceId, byte islandNumber, string islandName)
    {
        Mode = mode;
        Text = text ?? string.Empty;
        SourceId = sourceId;
        IslandNumber = islandNumber;
        IslandName = islandName ?? string.Empty;
    }

    /// <summary>A note written from a player message, so its read can be reported.</summary>
    internal MemoMessage(PlayerMessage from) : this(MemoMode.Text, from.PaperText(), from.Id, 0, null)
    {
    }

    public override MemoMode Mode { get; }
    public string Text { get; }

    /// <summary>The player message this note was written from, or null.</summary>
    public string SourceId { get; }

    public bool IsCoordinates => Mode == MemoMode.Coordinates;
    public byte IslandNumber { get; }
    public string IslandName { get; }

    public static MemoMessage Of(string text) => new MemoMessage(MemoMode.Text, text, null, 0, null);

    /// <summary>The text quotes the island's position, written once by <see cref="MemoCoordinates.For"/>.</summary>
    public static MemoMessage Coordinates(byte islandNumber, string islandName)
    {
        MemoCoordinates coordinates = MemoCoordinates.For(islandNumber, islandName);
        return new MemoMessage(MemoMode.Coordinates, coordinates.Text, null, islandNumber, coordinates.IslandName);
    }

    /// <summary>Keeps the text as sent rather than writing it again.</summary>
    public static MemoMessage CoordinatesFromWire(byte islandNumber, string islandName, string text) =>
        new MemoMessage(MemoMode.Coordinates, text, null, islandNumber, islandName);

    /// <summary>The same words as a plain note, which unlocks nothing more.</summary>
    public MemoMessage AsClaimedNote() => Of(Text);

    public override string ToString() => IsCoordinates
        ? $"coordinates to island {IslandNumber} ('{IslandName}')"
        : $"a note of {Text.Length} characters" + (SourceId != null ? $" (message {SourceId})" : string.Empty);
}
