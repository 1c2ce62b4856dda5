/*
 * Memo content that points to an island by number and name. For looks up the island's centre and
 * writes the message text from it. Wire rebuilds content from values that were already sent,
 * without any lookup. AsClaimedNote keeps only the text.
 */
using BuriedTreasures.Islands;
using BuriedTreasures.Memo.TreasureMap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BuriedTreasures.Memo.Messages;

internal sealed class MemoCoordinates : MemoContent, IWrittenMemo
{
    /// <summary>
    /// Null name or text are stored as empty strings, so readers need no null checks.
    /// </summary>
    private MemoCoordinates(byte islandNumber, string islandName, Vector3 target, string text)
    {
        IslandNumber = islandNumber;
        IslandName = islandName ?? string.Empty;
        Target = target;
        Text = text ?? string.Empty;
    }

    public override MemoMode Mode => MemoMode.Coordinates;
    public byte IslandNumber { get; }
    public string IslandName { get; }
    public Vector3 Target { get; }
    public string Text { get; }

    public static MemoCoordinates For(byte islandNumber, string islandName)
    {
        var target = PositionOf(islandNumber);
        // The text is written from the target, so for an unknown island it quotes the zero
        // position.
        return new MemoCoordinates(islandNumber, islandName, target, IslandCoordinateMessages.Write(islandName, target));
    }

    public static MemoCoordinates Wire(byte islandNumber, string islandName, Vector3 target, string text) =>
        new MemoCoordinates(islandNumber, islandName, target, text);

    public MemoMessage AsClaimedNote() => MemoMessage.Of(Text);

    private static Vector3 PositionOf(byte islandNumber)
    {
        // Island numbers start at 1: number 1 reads index 0, and number 0 gives -1, which falls
        // back to zero.
        var index = islandNumber - 1;
        var islands = IslandRegistry.All;
        if (index < 0 || index >= islands.Count)
        {
            Plugin.Log.LogWarning($"[Memo] No island {islandNumber} to read coordinates off; the note will quote 0, 0.");
            return Vector3.zero;
        }

        return islands[index].Center;
    }

    public override string ToString() => $"coordinates to island {IslandNumber} ('{IslandName}')";
}
