/*
 * Builds the changelog HTML by reading Resources/changelog.md under the program directory and
 * converting it with Markdig's advanced extensions. The text of Resources/changelog.css is put in
 * front as a style block. A missing file makes File.ReadAllText throw to the caller.
 */
using System.IO;
using System.Linq;
using Markdig;
using NODE.Infrastructure.Helpers;

namespace NODE.Services;

public static class ChangelogGeneratorService
{
    public static string ParseMarkdownToHtml(string markdownContent)
    {
        // A new pipeline is built on every call.
        var pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
        var html = Markdown.ToHtml(markdownContent, pipeline);
        var css = GetCssFile();
        return $"<style>{css}</style>" + html;
    }

    public static string GetChangelog()
    {
        string resourcesPath = Path.Join(AppDataHelper.GetProgramDirectory(), "Resources", "changelog.md");
        string changelogMarkdown = File.ReadAllText(resourcesPath);
        return ParseMarkdownToHtml(changelogMarkdown);
    }

    private static string GetCssFile()
    {
        string resourcesPath = Path.Join(AppDataHelper.GetProgramDirectory(), "Resources", "changelog.css");
        return File.ReadAllText(resourcesPath);
    }
}
