/*
 * Holds one fixed help string per main-window tab as string constants. Each string starts with the
 * tab's title and a blank line, followed by short paragraphs separated by blank lines.
 */
namespace NODE.Desktop.Helpers;

/// <summary>
/// The text the ? button shows for each tab of the main window. Lines are broken by hand, as the
/// help flyout does not wrap.
/// </summary>
public static class HelpText
{
    /// <summary>
    /// These are const, so the compiler copies the text into each place that reads it, and any code
    /// that uses it must be rebuilt after an edit.
    /// </summary>
    public const string FrontPageWindowHelpText =
        "Frontpage\n\n" +
        "This page mirrors the Garrotia: the plugin in focus in your DAW,\n" +
        "the current page and what each knob and button controls,\n" +
        "with live values and the plugin's colours.\n\n" +
        "Connect the Garrotia and open your DAW to start.\n" +
        "\"Edit Profile\" opens the current profile in the Profiles tab.";

    /// <summary>
    /// Keep each line about as short as its neighbours: the flyout shows a longer added line on a
    /// single row exactly as written.
    /// </summary>
    public const string ProfilesHelpText =
        "Profiles\n\n" +
        "A profile decides which plugin parameter sits on which knob\n" +
        "or button, page by page.\n\n" +
        "Click a knob or button on a page, then pick a parameter from\n" +
        "the list on the left (search to narrow it down, \"None\" clears\n" +
        "the control). The parameter settings choose how the control\n" +
        "behaves: polarity and wrapping for knobs, On/Off, Tap or A/B\n" +
        "for buttons. Click a page name to rename the page.\n\n" +
        "Save stores your changes as your user profile. The profile\n" +
        "menu switches between the plugin's profiles and makes the\n" +
        "chosen one the default.";

    /// <summary>
    /// Labels shown in quotes are escaped with \" so that each piece stays one string literal
    /// joined by +.
    /// </summary>
    public const string PluginsHelpText =
        "Plugins\n\n" +
        "All plugins found in your plugin folders. Search by name or\n" +
        "vendor, filter by type and format, sort by vendor or category.\n\n" +
        "Click a plugin to edit its profile. The menu on each card shows\n" +
        "plugin info, takes a screenshot, rescans the plugin or syncs it\n" +
        "again with Tallavik Cloud; the dot shows its cloud sync status.\n\n" +
        "\"Rescan all\" scans every plugin again; \"Rescan failed\" retries\n" +
        "only the plugins whose scan failed.";

    /// <summary>
    /// Every line ends in \n except the last, so the flyout text ends without a trailing blank
    /// line.
    /// </summary>
    public const string SettingsHelpText =
        "Settings\n\n" +
        "Choose whether N.O.D.E starts with your computer, stays in the\n" +
        "tray when closed, and uses Tallavik Cloud (sign in or out here).\n\n" +
        "Set the Garrotia's LED intensity, the DAW you work with, the\n" +
        "Ableton Live user library location and the folders N.O.D.E\n" +
        "scans for plugins.\n\n" +
        "Under Advanced you can read the changelog, save the log file or\n" +
        "an error bundle for support, and recreate the Ableton\n" +
        "configuration files.";
}
