using JalteTia.App.Controls;

namespace JalteTia.App.Tests;

// The knowledge tab lists one row per topic file: its path, its title and its summary.
public class AssistantPanelTests
{
    [Fact]
    public void Knowledge_topics_keep_file_title_and_summary_apart()
    {
        var topics = AssistantPanel.KnowledgeTopics(new Dictionary<string, string>
        {
            ["knowledge/topics/lot-split.md"] = "---\naka: split\n---\n# Splitting a lot\n",
        });

        Assert.Equal([("knowledge/topics/lot-split.md", "lot-split", "Splitting a lot")], topics);
    }
}
