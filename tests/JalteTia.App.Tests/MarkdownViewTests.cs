using JalteTia.App.Controls;

namespace JalteTia.App.Tests;

// Streamed replies rest on this: only whole blocks (up to a blank line outside a code fence, or a
// closed fence) are committed, and a half-arrived tail is closed off before it is drawn.
public class MarkdownViewTests
{
    [Fact]
    public void Stable_length_stops_before_an_open_fence_and_the_tail_is_closed()
    {
        var done = "# Title\n\nFirst paragraph.\n\n";
        var open = done + "```\ncode line\n";

        Assert.Equal(done.Length, MarkdownView.StableLength(open));
        Assert.Equal(open.Length + 4, MarkdownView.StableLength(open + "```\n"));
        Assert.EndsWith("\n```", MarkdownView.Tolerant("```\ncode"));
        Assert.Equal("a **bold**", MarkdownView.Tolerant("a **bold"));
    }
}
