/*
 * Checks that ChangelogGeneratorService turns the changelog.md in Resources into HTML that begins
 * with changelog.css in a style element, holds the release heading, and has one list item per "- "
 * line.
 */
using NODE.Infrastructure.Helpers;
using NODE.Services;

namespace NODE.Tests.Desktop;

public class ChangelogTests
{
    [Fact]
    public void TheShippedChangelogBecomesHtmlCarryingItsCss()
    {
        var resources = Path.Join(AppDataHelper.GetProgramDirectory(), "Resources");

        var html = ChangelogGeneratorService.GetChangelog();

        Assert.StartsWith($"<style>{File.ReadAllText(Path.Join(resources, "changelog.css"))}</style>", html);
        Assert.Contains("N.O.D.E 1.0.0</h1>", html);
        // Splitting on "<li>" gives one more piece than there are items, hence the minus one.
        Assert.Equal(File.ReadLines(Path.Join(resources, "changelog.md")).Count(l => l.StartsWith("- ")),
            html.Split("<li>").Length - 1);
    }
}
