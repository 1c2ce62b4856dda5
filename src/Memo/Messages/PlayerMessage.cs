namespace BuriedTreasures.Memo.Messages;

/// <summary>
/// One note from the messages service; <c>default</c> means none.
/// </summary>
internal readonly struct PlayerMessage
{
    private readonly string _text;
    private readonly string _author;

    public PlayerMessage(string id, string text, string author)
    {
        Id = id;
        _text = text;
        _author = author;
    }

    public string Id { get; }

    /// <summary>A note needs both an id (for the read report) and something to write.</summary>
    public bool IsValid => !string.IsNullOrEmpty(Id) && !string.IsNullOrEmpty(_text);

    /// <summary>The words as they go on the paper, signed on a line of their own when there is an author.</summary>
    public string PaperText() => string.IsNullOrEmpty(_author) ? _text : $"{_text}\n- {_author}";

    public override string ToString() =>
        $"message {Id} ({_text?.Length ?? 0} characters{(string.IsNullOrEmpty(_author) ? string.Empty : ", by " + _author)})";
}
