/*
 * Tests of memos. They cover what a memo says once taken, how its map and note are drawn as ink
 * meshes, how its content survives the wire, how the host checks client requests, the map's
 * bounds, and text layout. RoundTrip passes content through FishNet's generic writer and reader,
 * and Describe turns content into a string so two contents compare field by field. Write builds a
 * text ink mesh without any item. Cells then maps each vertex into TextInk's character cells, so a
 * layout can be checked as a short string of '#' and '.'.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BuriedTreasures.Api;
using BuriedTreasures.Burying;
using BuriedTreasures.Islands;
using BuriedTreasures.Items;
using BuriedTreasures.Memo;
using BuriedTreasures.Memo.Messages;
using BuriedTreasures.Memo.TreasureMap;
using BuriedTreasures.Models;
using FishNet;
using FishNet.Serializing;
using UnityEngine;
using Xunit;

namespace BuriedTreasures.Tests;

public class MemoTests
{
    [Fact]
    public void J7_TakingAMemoDecidesWhatItSaysAndClaimsCoordinates()
    {
        Session.Start();
        // All three memos are dropped at the spawn point. The coordinates memo has its text at
        // once, while the map gets no content until someone takes it.
        Item map = TestWorld.DropMemo(BottleContent.TreasureMap(), GameWorld.PlayerSpawn());
        Item note = TestWorld.DropMemo(BottleContent.Note(), GameWorld.PlayerSpawn());
        Item coordinates = TestWorld.DropMemo(BottleContent.IslandCoordinates(3, "Crab Cove"), GameWorld.PlayerSpawn());
        string quoted = Assert.IsType<MemoMessage>(MemoContentStore.Get(coordinates.ObjectId)).Text;
        Assert.Null(MemoContentStore.Get(map.ObjectId));

        // Holding the memos is the step that decides their content.
        foreach (Item memo in new[] { map, note, coordinates }) memo.SetSyncedHolder(Player.LocalPlayer);

        var treasure = Assert.IsType<MemoTreasureMap>(MemoContentStore.Get(map.ObjectId));
        Assert.True(BuriedItemStore.TryGet(treasure.BuriedItemId, out BuriedItem buried));
        Assert.True(buried.IsLootRoll && buried.HasMap);
        // The map points at a buried loot roll, with a map, lying on a known island above sea
        // level.
        Assert.True(IslandRegistry.TryGetContaining(buried.WorldPosition, out _));
        Assert.True(buried.WorldPosition.y > GameWorld.SeaLevel);
        Assert.NotEmpty(Assert.IsType<MemoMessage>(MemoContentStore.Get(note.ObjectId)).Text);
        var claimed = Assert.IsType<MemoMessage>(MemoContentStore.Get(coordinates.ObjectId));
        // Taking a coordinates memo turns it into a plain message with the same text, and the test
        // then expects island 3 to be unlocked.
        Assert.False(claimed.IsCoordinates);
        Assert.Equal(quoted, claimed.Text);
        Assert.Equal(3, OnlineIslandManager.MaxIslandUnlocked);
    }

    [Fact]
    public void J8_FramesDrawTheMapAndTheNote()
    {
        Session.Start();
        // The custom island is loaded, and the test waits until its outline is traced, so the map
        // has a coastline to draw.
        GameWorld.LoadCustomIsland();
        TestWorld.FramesUntil(() => IslandOutlines.HasBeenTraced(GameWorld.CustomIslandScene));
        Player player = Player.LocalPlayer;
        Vector3 spot = GameWorld.PlayerSpawn(1);
        Guid treasure = BuriedTreasuresApi.BuryLootRoll(spot);
        // RequestSpawn places the new map memo in the player's hand, which is where the next line
        // finds it.
        Assert.True(MemoNetwork.RequestSpawn(MemoTreasureMap.To(treasure), spot));
        Item map = player.Holding.HeldItem;
        Assert.True(CustomItemRegistry.Memo.Is(map));
        Item note = TestWorld.DropMemo(BottleContent.Note("AHOY\nMATEY"), spot);
        Session.Frames(2);

        // Grid lines, coastlines and the border, each at its own height over the paper.
        Assert.Equal(new[] { 30, 35, 40 }, Lifts(Ink(map, MemoModel.GridObjectName)));
        Assert.All(Ink(map, MemoModel.MarksObjectName).uv, uv => Assert.Equal(Palette.MarkRed, uv));
        Transform dot = Part(map, MemoModel.PlayerDotObjectName).transform;
        Assert.True(dot.GetComponent<Renderer>().enabled);
        Assert.True(MemoModel.Sheet.InkArea.Contains((Vector2)dot.localPosition));
        Assert.False(Part(note, MemoModel.GridObjectName).GetComponent<Renderer>().enabled);
        Assert.True(Part(note, MemoModel.TextObjectName).GetComponent<Renderer>().enabled);
        // "AHOY\nMATEY" lays out as four cells, then five cells on the next row.
        Assert.Equal("####|#####", Cells(Ink(note, MemoModel.TextObjectName)));

        // Once the host marks the treasure as unearthed, the map's marks turn from red to green
        // after one frame.
        MemoNetwork.HostMarkTreasureUnearthed(treasure, spot);
        Session.Frames(1);
        Assert.All(Ink(map, MemoModel.MarksObjectName).uv, uv => Assert.Equal(Palette.MarkGreen, uv));
    }

    [Theory]
    [InlineData("blank")]
    [InlineData("text")]
    [InlineData("coordinates")]
    [InlineData("map waiting")]
    [InlineData("map dug")]
    public void EachMemoModeRoundTripsOnTheWire(string mode)
    {
        Guid id = Guid.NewGuid();
        // "blank" sends null content, and Describe prints that as "null" on both sides.
        MemoContent sent = mode switch
        {
            "text" => MemoMessage.Of("Fair winds"),
            "coordinates" => MemoMessage.CoordinatesFromWire(3, "Crab Cove", "Sail north"),
            "map waiting" => MemoTreasureMap.To(id),
            "map dug" => MemoTreasureMap.Dug(id, new Vector3(12.5f, 3f, -40.25f)),
            _ => null,
        };
        Assert.Equal(Describe(sent), Describe(RoundTrip(sent)));
    }

    [Fact]
    public void LongTextIsClippedOnTheWire()
    {
        // Both the 5000-character text and the island name arrive cut to 4096 characters.
        var received = (MemoMessage)RoundTrip(MemoMessage.CoordinatesFromWire(3, new string('n', 5000), new string('t', 5000)));
        Assert.Equal(new string('t', 4096), received.Text);
        Assert.Equal(new string('n', 4096), received.IslandName);
    }

    [Fact]
    public void AnUnknownModeFailsTheMessage()
    {
        MemoNetwork.EnsureSerializers();
        var w = new Writer();
        // An Int32 object id is written, followed by the byte 9, which the reader does not accept
        // as a mode.
        w.WriteInt32(7);
        w.WriteUInt8Unpacked(9);
        Assert.Throws<InvalidOperationException>(() => GenericReader<MemoContentBroadcast>.Read(new Reader(w.GetBuffer())));
    }

    [Theory]
    [InlineData("text", 2f, true)]
    [InlineData("text", 40f, false)]
    [InlineData("coordinates", 2f, false)]
    [InlineData("text on a player", 2f, false)]
    public void TheHostChecksAClientsChangeToAMemo(string what, float away, bool applied)
    {
        Session.Start();
        Player player = Player.LocalPlayer;
        Item memo = TestWorld.DropMemo(BottleContent.Note("Old words"), PlayerBody.PositionOf(player) + Vector3.back * away);
        // In the last row the request targets the player's own object, not a memo.
        int target = what == "text on a player" ? player.ObjectId : memo.ObjectId;
        MemoContent asked = what == "coordinates" ? MemoMessage.CoordinatesFromWire(3, "Crab Cove", "New words") : MemoMessage.Of("New words");

        // The host's own client asks the way any client does.
        InstanceFinder.ClientManager.Broadcast(new MemoSetRequestBroadcast { ObjectId = target, Content = asked });
        Session.Frames(2);

        // The change is applied only to a memo within reach (2 m passes, 40 m does not), and only
        // as plain text; a coordinates request is refused. The player's object never gains memo
        // content.
        Assert.Equal(applied ? "New words" : "Old words", ((MemoMessage)MemoContentStore.Get(memo.ObjectId)).Text);
        Assert.Null(MemoContentStore.Get(player.ObjectId));
        Assert.Equal(!applied, Session.Log.Contains("[Memo] Refused"));
    }

    [Fact]
    public void AClientMaySpawnANoteButNotCoordinates()
    {
        Session.Start();
        Player player = Player.LocalPlayer;
        Vector3 at = PlayerBody.PositionOf(player);
        // The coordinates request is refused, so the note request sent afterwards makes the only
        // memo.
        InstanceFinder.ClientManager.Broadcast(new MemoSpawnRequestBroadcast
            { Content = MemoMessage.CoordinatesFromWire(3, "Crab Cove", "Sail north"), Position = at });
        InstanceFinder.ClientManager.Broadcast(new MemoSpawnRequestBroadcast { Content = MemoMessage.Of("Sail north"), Position = at });
        Session.Frames(2);

        Item memo = Assert.Single(TestWorld.Memos());
        Assert.Same(memo, player.Holding.HeldItem);
        Assert.False(Assert.IsType<MemoMessage>(MemoContentStore.Get(memo.ObjectId)).IsCoordinates);
    }

    // The islands fitted: GameWorld's island centres, 0..3000 by 0..1500, each with a 150 m zone.
    [Theory]
    [InlineData("", -150f, -150f, 3150f, 1650f)]
    [InlineData("-500, -400, 500, 600", -500f, -400f, 500f, 600f)]
    [InlineData("500, -400, -500, 600", -150f, -150f, 3150f, 1650f)]
    public void AMapShowsTheWorldBoundsElseTheIslands(string bounds, float minX, float minZ, float maxX, float maxZ)
    {
        Session.Start();
        using var cloud = new CloudValues(("TreasureMaps.WorldBounds", bounds));
        Assert.Equal(Rect.MinMaxRect(minX, minZ, maxX, maxZ), MapWorld.BoundsForMark(null, 10));
        // Zoomed in on a mark near a corner, the view stays inside the overview.
        Rect zoomed = MapWorld.BoundsForMark(MemoTreasureMap.Dug(Guid.NewGuid(), new Vector3(minX, 0f, minZ)), 4);
        Assert.Equal(new Rect(minX, minZ, (maxX - minX) / 4, (maxZ - minZ) / 4), zoomed);
    }

    /// <summary>
    /// Spaces and tabs between words collapse into one blank cell, CRLF counts as one line break,
    /// an empty line gives an empty row, and é takes a single cell.
    /// </summary>
    [Theory]
    [InlineData("AB CD", "##.##")]
    [InlineData("AB \t  CD", "##.##")]
    [InlineData("AB\r\nCD", "##|##")]
    [InlineData("AB\n\nCD", "##||##")]
    [InlineData("A\u00e9B", "###")]
    public void TextIsLaidOutWordByWord(string text, string cells)
    {
        Session.Start();
        Assert.Equal(cells, Cells(Write(text)));
    }

    [Fact]
    public void TextWrapsAtTheSheetsWidthAndStopsAtItsLastRow()
    {
        Session.Start();
        // 2000 W's fill every row from edge to edge. The first row's length then gives the number
        // of columns per line.
        string[] full = Cells(Write(new string('W', 2000))).Split('|');
        int columns = full[0].Length;
        // A word longer than a line is cut into lines; what passes the last row is dropped.
        Assert.All(full, row => Assert.Equal(new string('#', columns), row));
        Assert.True(columns > 10 && full.Length > 5);
        string Line(int n) => new string('#', n);
        // "A" plus a space plus columns − 2 letters fills one line exactly. With one more letter
        // the word no longer fits, so it moves to the next line.
        Assert.Equal("#." + Line(columns - 2), Cells(Write("A " + new string('B', columns - 2))));
        Assert.Equal("#|" + Line(columns - 1), Cells(Write("A " + new string('B', columns - 1))));
        // A word longer than a line starts on a new line, fills it, and its last two letters spill
        // onto a third row.
        Assert.Equal("##|" + Line(columns) + "|##", Cells(Write("AB " + new string('C', columns + 2))));
    }

    private static MemoContent RoundTrip(MemoContent content)
    {
        MemoNetwork.EnsureSerializers();
        var w = new Writer();
        // The round trip writes the content with ObjectId 7.
        GenericWriter<MemoContentBroadcast>.Write(w, new MemoContentBroadcast { ObjectId = 7, Content = content });
        var r = new Reader(w.GetBuffer());
        MemoContentBroadcast back = GenericReader<MemoContentBroadcast>.Read(r);
        Assert.Equal(7, back.ObjectId);
        // Every byte written must be read back, so the writer and reader agree on the length of
        // each mode.
        Assert.Equal(0, r.Remaining);
        return back.Content;
    }

    private static string Describe(MemoContent content) => content switch
    {
        MemoMessage m => $"{m.Mode} '{m.Text}' {m.IslandNumber} '{m.IslandName}'",
        MemoTreasureMap t => $"{t.Mode} {t.BuriedItemId} {t.IsUnearthed} {t.UnearthedAt.x} {t.UnearthedAt.y} {t.UnearthedAt.z}",
        _ => content?.Mode.ToString() ?? "null",
    };

    /// <summary>
    /// Inactive children are searched too. Each part name must occur exactly once in the memo.
    /// </summary>
    private static GameObject Part(Item memo, string name) =>
        memo.GetComponentsInChildren<MeshFilter>(true).Single(f => f.name == name).gameObject;

    private static Mesh Ink(Item memo, string name) => Part(memo, name).GetComponent<MeshFilter>().sharedMesh;

    /// <summary>
    /// The text is drawn on the memo sheet into a new mesh, with no item or scene involved.
    /// </summary>
    private static Mesh Write(string text)
    {
        var ink = new InkMeshBuilder(MemoModel.Sheet);
        TextInk.Draw(ink, MemoModel.Sheet, text);
        var mesh = new Mesh();
        ink.WriteTo(mesh);
        return mesh;
    }

    /// <summary>Heights of the ink over the paper, in units of 10 µm.</summary>
    private static int[] Lifts(Mesh mesh) => mesh.vertices
        .Select(v => Mathf.RoundToInt((v.z - MemoModel.Sheet.SurfaceZ(v)) * 1e5f)).Distinct().OrderBy(l => l).ToArray();

    /// <summary>The text cells that hold ink, as rows of '#' (ink) and '.' split by '|'.</summary>
    private static string Cells(Mesh mesh)
    {
        MemoSheet sheet = MemoModel.Sheet;
        Rect area = sheet.InkArea;
        // TextInk's cell: padded 0.45 em in from the ink area, 0.82 em wide, 1.5 em high.
        float em = Settings.Memos.TextHeight.Value, pad = 0.45f * em;
        var cells = new HashSet<(int Row, int Col)>();
        foreach (Vector3 v in mesh.vertices)
        {
            // RightSign and UpSign give the sheet's orientation, so the distances are always
            // measured from the text's left and top edges.
            float fromLeft = sheet.RightSign > 0f ? v.x - area.xMin : area.xMax - v.x;
            float fromTop = sheet.UpSign > 0f ? area.yMax - v.y : v.y - area.yMin;
            // Cells are 1.5 em high and 0.82 em wide, starting 0.45 em in. The extra 0.05 em keeps
            // a vertex lying on, or just before, a cell's leading edge inside that cell rather
            // than the one before it. For example, a vertex 0.45 em down lands in row floor(0.05 /
            // 1.5) = 0.
            cells.Add((Mathf.FloorToInt((fromTop - pad + 0.05f * em) / (1.5f * em)),
                       Mathf.FloorToInt((fromLeft - pad + 0.05f * em) / (0.82f * em))));
        }
        // Rows run up to the lowest inked row; a mesh with no vertices gives an empty string.
        int rows = cells.Count == 0 ? 0 : cells.Max(c => c.Row) + 1;
        return string.Join("|", Enumerable.Range(0, rows).Select(row =>
        {
            // Each row is only as wide as its last inked cell, so trailing blanks are not shown
            // and an empty row becomes "" between two separators.
            int width = cells.Where(c => c.Row == row).Select(c => c.Col + 1).DefaultIfEmpty(0).Max();
            return new string(Enumerable.Range(0, width).Select(col => cells.Contains((row, col)) ? '#' : '.').ToArray());
        }));
    }
}
