/*
 * Static helpers that build the local driver-script folder paths for two hosts under the user's
 * Documents folder, and copy a bundled script into a given folder. The two find methods only build
 * paths and return an empty string if that fails. CopyMidiRemoteScript creates the target
 * subfolders and overwrites any existing copy.
 */
using NODE.Infrastructure.Helpers;

namespace NODE.Infrastructure.Services;

public static class CubaseAssistanceService
{

    /*
     * Returns the path of the local Cubase MIDI Remote driver scripts folder:
     * Documents\\Steinberg\\Cubase\\MIDI Remote\\Driver Scripts\\Local
     */
    public static string FindCubaseMidiRemoteScriptsFolder()
    {
        try
        {
            // start at Documents folder

            string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
            return Path.Combine(documentsPath, "Steinberg", "Cubase", "MIDI Remote", "Driver Scripts", "Local");
        }
        catch
        {
            return "";
        }
    }
    
    public static string FindNuendoMidiRemoteScriptsFolder()
    {
        try
        {
            string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
            return Path.Combine(documentsPath, "Steinberg", "Nuendo", "MIDI Remote", "Driver Scripts", "Local");
        }
        catch
        {
            return "";
        }
    }
    /*
     * Copies script from the program's resources to Cubase/Nuendo MIDI Remote folder
     */
    public static void CopyMidiRemoteScript(string midiRemoteScriptPath)
    {
        // Two fixed subfolders are appended to the given folder. CreateDirectory then makes every
        // missing level.
        string destinationPath = Path.Combine(midiRemoteScriptPath, "Tallavik", "Garrotia");
        if (!Directory.Exists(destinationPath))
        {
            Directory.CreateDirectory(destinationPath);
        }
        string sourceScriptPath = Path.Combine(AppDataHelper.GetProgramDirectory(), "Resources", "CubaseScripts", "Tallavik_Garrotia.js");
        File.Copy(sourceScriptPath, Path.Combine(destinationPath, "Tallavik_Garrotia.js"), overwrite: true);
    }

}
