/*
 * Checks that FileClipboard returns a stored file list unchanged, including spaces and non-ASCII
 * names, and that storing an empty list reads back as empty.
 */
using Xunit;

namespace HsPuzzleBridge.Tests;

/// <summary>FileClipboard's file list, through the clipboard functions it imports.</summary>
public class ClipboardTests
{
    [Fact]
    public void AFileListRoundTripsAndAnEmptyListReadsBackEmpty()
    {
        string[] files = { "/tmp/a b/20260101_000000_game1.jsonl", "/tmp/Spiele/Zweite Runde ü.jsonl" };
        Assert.True(FileClipboard.SetFiles(files));
        Assert.Equal(files, FileClipboard.GetFiles());
        Assert.True(FileClipboard.SetFiles(new string[0]));
        Assert.Empty(FileClipboard.GetFiles());
    }
}
