/*
 * Turns plugin data into text prompts for an assistant that sorts a plugin into a category,
 * matches its parameters to named categories, lays knobs and buttons out on pages indexed 0 to 11,
 * shortens parameter names and names pages. Each builder serializes its list or page inputs to
 * indented JSON, with enums written by name, and embeds them in raw interpolated strings. Most
 * builders return a system message and a user message as a tuple, while the category prompt
 * returns a single string. No state is kept between calls. The caller feeds the results of earlier
 * steps, such as placed parameters or finished pages, into later builders.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using NODE.Core.Entities;
using NODE.Core.Enums;
using NODE.Core.Models.AI;
using NODE.Core.Models.Web;

namespace NODE.Core.Prompts;

/// <summary>
/// Builds the system and user messages for each step of categorising a plugin and laying out its
/// parameters; every method returns plain strings and calls nothing outside itself.
/// </summary>
public class AIPromts
{
    /// <summary>
    /// Returns the same fixed persona text on every call and takes no inputs, unlike the builders
    /// below that write the plugin category into their own system messages.
    /// </summary>
    public string GetSystemMessage()
    {
        return "You are an experienced audio engineer.";
    }
    
    /// <summary>
    /// Produces a single user prompt rather than a system and user pair. The parameter names are
    /// embedded as a JSON array, and pluginType alone decides which category list is offered.
    /// pluginName is inserted as written, with no quoting or escaping.
    /// </summary>
    public string BuildCategoryPrompt(
        string pluginName,
        List<string> parameterNames,
        PluginType pluginType)
    {
        // The string enum converter makes any enum in the serialized objects appear by name rather
        // than by number in the prompt.
        var serializeOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        // A list of strings serializes to a JSON array of quoted names, one per line because of
        // WriteIndented. An empty list gives "[]".
        var parametersJson = JsonSerializer.Serialize(parameterNames, serializeOptions);

        // Both strings start empty, but exactly one branch of the if below always overwrites them,
        // so neither is empty when interpolated into the prompt.
        var type = "";
        var typeCategories = "";

        // Any value other than Effect, including instrument or future types, falls through to the
        // instrument categories.
        if (pluginType == PluginType.Effect)
        {
            type = "effect";
            // These category names are the exact answers the assistant is asked to choose from, so
            // renaming one here changes what can come back.
            typeCategories = "Reverb, Delay, EQ, Dynamics, Channel Strip, Distortion, Filter, Modulation, OtherFx";
        }
        else
        {
            // The instrument list uses the same comma-separated form as the effect list, so the
            // question reads identically for either type.
            type = "instrument";
            typeCategories = "Drum, External, Piano, Sampler, Synth, SynthSampler, OtherInstrument";
        }

        // The blank first line inside the raw string makes the prompt begin with a newline. The
        // blank line before the closing quotes leaves it ending with one, and the closing quotes'
        // column sets how much indentation is stripped.
        return $"""

             You are categorizing a plugin of type {type} with the name {pluginName} and following parameters: 
             {parametersJson}

             Which of these categories does this plugin belong to: {typeCategories}

             """;
    }
    
    /// <summary>
    /// Build a structured System Message + User Message (with JSON input).
    /// This clarifies that only exact string matches from plugin parameters can be used for each category.
    /// We also include explicit instructions that "Do not rename or alter any parameters."
    /// </summary>
    public (string systemMessage, string userMessage) BuildParameterCategoryMatchingQuery(
        Plugin plugin,
        string category,
        List<AIParameter> parameters,
        List<string> parameterCategories,
        string? customInstruction)
    {
        // Each builder creates its own options object per call, so changing the settings here does
        // not affect the other methods.
        var serializeOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        // This holds the plugin parameters, not the categories; the categories go into the index
        // list below.
        var parametersJson = JsonSerializer.Serialize(parameters, serializeOptions);

        // The categories are wrapped in the same AIParameter type as the plugin parameters, so
        // both JSON lists share the same name and index fields.
        var indexObjects = new List<AIParameter>();
        // Each category gets its list position as index, e.g. categories ["Gain","Mix"] become
        // Gain at 0 and Mix at 1, so answers can refer back by index.
        for (var i = 0; i < parameterCategories.Count; i++)
        {
            // Only name and index are set. Any other AIParameter members keep their default values
            // when serialized.
            indexObjects.Add(new AIParameter() { name = parameterCategories[i], index = i });
        }

        var indexListJson = JsonSerializer.Serialize(indexObjects,  serializeOptions);

        // We'll tell the AI: each category (with its numeric index) can be matched
        // to at most ONE of the given parameter strings.
        var systemMessage = $"""

                                      You are an advanced audio engineer tasked with matching audio plugin parameters to specific categories.
                                      Follow these policies at all times:
                                      1. Do NOT rename, alter, or omit any parameters. Return them verbatim.
                                      2. Provide exactly one matched parameter per category if appropriate, otherwise leave it empty/null.
                                      3. Do not select the same parameter for multiple categories.
                                      4. If a parameter does not fit any category, set that category's matched parameter to null or empty.    

                                      """;

        // Name and Vendor are interpolated directly. A null value becomes an empty string in the
        // text rather than throwing.
        var userMessage = $"""

                                    We have the plugin '{plugin.Name}' by '{plugin.Vendor} of type '{category}' with the following parameter names (in JSON):
                                    {parametersJson}

                                    We also have the following categories and their indices (in JSON):
                                    {indexListJson}

                                    Requirements:
                                    - Match each category to at most one parameter name if it makes sense semantically.
                                    - If a category doesn't match any parameter, set that category's matched parameter at that index to null or empty.
                                    - Do not rename or alter any parameter strings.

                                    """;

        // The custom instruction is appended as one more bullet with no leading newline, so it
        // relies on the raw string ending in a line break.
        if(!string.IsNullOrEmpty(customInstruction))
            userMessage += "- " + customInstruction;
        
        // The two strings are only returned as a tuple; sending them is left to the caller.
        return (systemMessage, userMessage);
    }
    
    /// <summary>
    /// Builds the request that fills the rest of the main page. parameters holds the parameters not
    /// yet placed, and each entry of alreadyPlacedParameters pairs a placed parameter with its slot
    /// index. With an empty placed list, the "already placed" line is left blank and remainingSlots
    /// equals the full knob count.
    /// </summary>
    public (string systemMessage, string userMessage) BuildCreateInitialPageQuery(string category, List<AIParameter> parameters, List<(AIParameter, int)> alreadyPlacedParameters)
    {
        var serializeOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        var parametersJson = JsonSerializer.Serialize(parameters, serializeOptions);

        // Renders placed parameters as "Cutoff at idx 0, Res at idx 3"; the trailing comma and
        // space are trimmed after the loop.
        var alreadyPlacedString = "";
        // Item1 is the placed parameter and Item2 its slot index. Only the parameter's name goes
        // into the text.
        foreach (var param in alreadyPlacedParameters)
        {
            alreadyPlacedString += $"{param.Item1.name} at idx {param.Item2}, ";
        }
        // TrimEnd strips every trailing comma and space, not just the final separator. If the last
        // name itself ends in a comma or space, those characters are removed too.
        alreadyPlacedString = alreadyPlacedString.TrimEnd(',', ' ');
        // Assumes a 12-slot page; with more than 12 already placed this goes negative and is sent
        // as is.
        var remainingSlots = GarrotiaDeviceInfo.NumberOfKnobs - alreadyPlacedParameters.Count;

        // The 12-knob limit and the 0–11 range are written out as literal text here, separately
        // from the device knob count used for remainingSlots. Changing one therefore does not
        // update the other.
        var systemMessage = $"""

                             You are an experienced audio engineer tasked with adding parameters to a page for a plugin of type {category}.
                             Follow these policies at all times:
                             1) Each page can have up to 12 knobs (index 0–11)
                             2) Do NOT rename, alter, or omit any parameters. Return them verbatim.
                             3) Do not include parameters that are named 'Deprecated', 'Unused', 'Reserved' or similar.

                             """;

        // remainingSlots is the only count the model receives for how many parameters to add. For
        // example, a knob count of 12 with 4 placed reads "Fill the remaining 8 spots".
        var userMessage = $"""

                           The plugin has the following remaining parameters to be placed:
                           {parametersJson}

                           You have already placed the following parametrs on the main page: 
                           {alreadyPlacedString}

                           Fill the remaining {remainingSlots} spots with the most important parameters given the plugin category.
                           """;

        return (systemMessage, userMessage);
    }
    
    
    /// <summary>
    /// Builds the request that spreads every parameter left after the main page across further
    /// pages. pageOrdering is free text inserted verbatim; when it is null or empty, that sentence
    /// is left out entirely.
    /// </summary>
    public (string systemMessage, string userMessage) BuildCreateRemainingPagesInstructionAndQuery(string category, List<AIParameter> remainingParameters, string? pageOrdering)
    {
        // The system message is assembled from up to three pieces: layout rules, the optional
        // ordering, then the indexing rules. This base piece ends without a trailing newline.
        var systemMessage = """

                            You are helping me layout audio plugin parameters on pages. Each page can hold up to 12 parameters, and I want as few pages as possible.
                            Don’t create a new page unless it is truly necessary. Please ensure each page remains cohesive, but use up to 12 parameters whenever possible to keep page count low.
                            Group parameters that are similar in function, but try to combine different functional groups on the same page if they don’t strongly conflict.
                            If the plugin has grouped parameters like multiple bands of EQ, try to keep all parameters for each band together.
                            """;

        // The ordering hint is only added when one is given, and must come before the index
        // instructions that close the system message.
        if (!string.IsNullOrEmpty(pageOrdering))
        {
            // The blank first line of this raw string supplies the line break after the base text,
            // which would otherwise run straight into this sentence.
            systemMessage += $"""

                              Follow this suggested ordering of pages: {pageOrdering}
                              """;

            }
       
        // Appended last in both cases, so the index range and the no-new-parameters rule always
        // close the system message. Its leading blank line separates it from whichever piece came
        // before.
        systemMessage += $"""

                         Give the parameters an index from 0 to 11 based on their layout on the page.
                         It is okay to leave parameter slots empty, if it means that the grouping of parameters on the pages are more consistent.
                         Do not create new parameters, only use the ones provided in the query!
                         """;

        var serializeOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };
        
        // Serialized after the system message is complete. The two messages do not depend on each
        // other, so this order is not significant.
        var remainingParametersJson = JsonSerializer.Serialize(remainingParameters, serializeOptions);
        
        // The JSON follows the colon on the same line, so the array's opening bracket sits on the
        // sentence line and the items follow on indented lines.
        var userMessage = $"The plugin has the following remaining parameters to be placed: {remainingParametersJson}";
        
        return (systemMessage, userMessage);
    }

    /// <summary>
    /// Lays out buttons on one page that already holds knobs. The page object is serialized whole,
    /// with whatever knob data it carries, so the model can align buttons with those knobs by
    /// index.
    /// </summary>
    public (string systemMessage, string userMessage) BuildLayoutButtonsOnPageQuery(
        string category,
        List<AIParameter> buttonsToBePlaced,
        AIAssistedPageKnobsOnly pageToPlaceButtonsOn)
    {
        var serializeOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        var buttonsToBePlacedJson = JsonSerializer.Serialize(buttonsToBePlaced, serializeOptions);
        // A single page is serialized here, unlike the list of pages in BuildLayoutButtonsQuery.
        var pagesJson = JsonSerializer.Serialize(pageToPlaceButtonsOn, serializeOptions);

        // This system message has no leading blank line and carries a fifth rule that restates
        // rule 2. Otherwise its policies match those in BuildLayoutButtonsQuery.
        var systemMessage = $"""
                              You are an experienced audio engineer tasked with laying out buttons for a plugin of type {category}.
                              Follow these policies at all times:
                              1) Each page can only have 12 knobs (index 0–11) and 12 buttons (index 0–11).
                              2) Do not rename or alter any parameter strings.
                              3) Do not omit any parameters.
                              4) Whenever a button is semantically related to a knob parameter (e.g., Freeze → Decay), place it at the same index (e.g, Freeze at idx 1, Decay at idx 1). Otherwise, place it at the next available index. 
                              5) Do not rename or alter parameters.

                              """;

        // This user message ends right after the page JSON, with no trailing blank line.
        var userMessage = $"""

                           The plugin has the following buttons to be placed:
                           {buttonsToBePlacedJson}

                           The buttons need to be placed on the following page where the following knobs are already placed:
                           {pagesJson}
                           """;

        return (systemMessage, userMessage);
    }

    /// <summary>
    /// Multi-page variant: all buttons and all pages go into one request, so the model must choose
    /// a page as well as an index for each button.
    /// </summary>
    public (string systemMessage, string userMessage) BuildLayoutButtonsQuery(
        string category,
        List<AIParameter> buttonParameters,
        List<AIAssistedPage> pages)
    {
        var serializeOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        var buttonParametersJson = JsonSerializer.Serialize(buttonParameters, serializeOptions);
        var pagesJson = JsonSerializer.Serialize(pages, serializeOptions);

        // Carries the same first four policies as the single-page builder, with a blank line at
        // the start and end of the text.
        var systemMessage = $"""

                             You are an experienced audio engineer tasked with laying out buttons for a plugin of type {category}.
                             Follow these policies at all times:
                             1) Each page can only have 12 knobs (index 0–11) and 12 buttons (index 0–11).
                             2) Do not rename or alter any parameter strings.
                             3) Do not omit any parameters.
                             4) Whenever a button is semantically related to a knob parameter (e.g., Freeze → Decay), place it at the same index (e.g, Freeze at idx 1, Decay at idx 1). Otherwise, place it at the next available index. 

                             """;

        var userMessage = $"""

                           The plugin has the following buttons:
                           {buttonParametersJson}

                           The buttons need to be placed on the following pages where the following knobs are already placed:
                           {pagesJson}

                           """;

        return (systemMessage, userMessage);
    }
    
    /// <summary>
    /// Asks for shortened names of at most maximumCharactersAllowed characters. The limit exists
    /// only as text in the prompt; nothing in this method checks the names that come back. A zero
    /// or negative limit is inserted as-is.
    /// </summary>
    public (string systemMessage, string userMessage) BuildAlternateNamesQuery(string category, List<string> parameters, int maximumCharactersAllowed)
    {
        var serializeOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        // The list is serialized as given; it is neither copied nor filtered for length.
        var allParametersJson = JsonSerializer.Serialize(parameters, serializeOptions);

        // The character limit appears twice in the prompt, as the model may otherwise return names
        // that are too long.
        var systemMessage = $"""

                             You are an experienced audio engineer tasked with creating alternate names for plugin parameters.
                             There is a very limited—each space for each parameter, so the names must be {maximumCharactersAllowed} characters or fewer! This is important!
                             I have a list of audio plugin parameter names for a audio plugin of type {category} that are too long.
                             Please generate shortened versions that are still clear and meaningful to sound engineers and musicians. 
                             Prioritize clarity and recognizability over abbreviations that might be confusing. Use common synth and audio production terminology.
                             All parameter names should be unique.
                             No names over {maximumCharactersAllowed} characters long! No exceptions!

                             """;
        
        // The user message carries only the JSON list of names; the category and the character
        // limit appear solely in the system message.
        var userMessage = $"""

                           The plugin has the following parameters to be renamed:
                           {allParametersJson}

                           """;

        return (systemMessage, userMessage);
    }
    
    /// <summary>
    /// Asks for names for every page except "Main", which the prompt says already exists. The
    /// 17-character limit is fixed in the text rather than passed in as BuildAlternateNamesQuery's
    /// limit is.
    /// </summary>
    public (string systemMessage, string userMessage) BuildPageNamesQuery(string category, List<PageWithParameters> pagesWithParameters)
    {
        var serializeOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };
        
        // The pages are serialized in list order, so the model sees them in the same sequence the
        // caller supplied.
        var pagesWithParametersJson = JsonSerializer.Serialize(pagesWithParameters, serializeOptions);

        var systemMessage = $"""

                             You are an experienced audio engineer tasked with naming groupings (pages) of parameters for a plugin of type {category}.
                             Look at the parameters for each page provided and generate a name that describes the function of the parameters on that page.
                             This could for example be a group of parameters that are related to a specific function of the plugin, like 'Filter' or 'Reverb'.
                             There is already created a page named "Main", so do not use that name again - you are only naming the remaining pages.
                             Each name can maximum be 17 characters long!

                             """;
        
        var userMessage = $"""

                           The plugin has the following pages with parameters:
                           {pagesWithParametersJson}

                           """;

        return (systemMessage, userMessage);
    }

    /// <summary>
    /// Asks the model to pick remainingParameterSlotsCount parameters from those not yet chosen.
    /// The count appears in both messages, and type alone decides whether the instrument guidance
    /// is appended. category and pluginName only shape the system sentence.
    /// </summary>
    public (string systemMessage, string userMessage) BuildSelectRemainingParametersQuery(string category, string pluginName, PluginType type, List<AIParameter> remainingParameters, int remainingParameterSlotsCount, List<AIParameter> alreadyPlacedParameters)
    {
        var serializeOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        var allParametersJson = JsonSerializer.Serialize(remainingParameters, serializeOptions);
        var alreadyPlacedParametersJson = JsonSerializer.Serialize(alreadyPlacedParameters, serializeOptions);

        // This system message is a single sentence with no numbered policy list, unlike the other
        // builders.
        var systemMessage = $"""
                            You are an experienced audio engineer tasked with selecting {remainingParameterSlotsCount} relevant parameters for a plugin named '{pluginName}' of type {category}.
                            """;

        // The already-placed JSON starts on the same line as its sentence, while the
        // remaining-parameters JSON starts on its own line.
        var userMessage = $"""
                           The plugin has the following parameters that havent been selected yet: 
                           {allParametersJson}

                           We have already placed the following parameters on the main page: {alreadyPlacedParametersJson}
                           Please select {remainingParameterSlotsCount} parameters that are most relevant to the plugin's functionality.
                           """;

        // Only instruments get extra prioritising guidance; effects get the base selection request
        // alone.
        if (type == PluginType.Instrument)
        {
            // The whitespace-only first line of this raw string counts as an empty line, so the
            // guidance starts on a new line after the selection request. It also repeats the slot
            // count as a hard cap.
            userMessage += $"""
                            
                            The plugin is an instrument, so select parameters that are relevant for an instrument plugin.
                            Downprioritize parameters that control effects like reverb, delay, EQ, dynamics, etc., but do not exclude them if there are still available spots.
                            Upprioritize parameters that control the instrument sound, like VCAs, filters, envelopes, volume, EQs, etc.
                            Do not select more that {remainingParameterSlotsCount} parameters!!
                            """;
        }
        
        // For effect plugins the user message ends at the selection sentence, since the guidance
        // block above is skipped.
        return (systemMessage, userMessage);
    }
}
