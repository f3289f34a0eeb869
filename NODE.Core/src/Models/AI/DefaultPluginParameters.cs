/*
 * Holds shared lookup tables of default control labels for each plugin category, keyed by category
 * name. CategoryCases gives each category an ordered list of slot labels. CategoryPageOrdering
 * adds free-text page-grouping hints for a few of the same category names. Both tables are static,
 * built once when the class is first used, and read by key; nothing here changes them after that.
 */
namespace NODE.Core.Models.AI;

public static class DefaultPluginParameters
{
    /// <summary>
    /// Each of the 16 categories maps to exactly 12 strings, so a given position names the same
    /// slot in every list, and the last string always includes an Output or Volume label. Within
    /// one string a slash separates alternative names for that slot: "Decay/Time" offers Decay or
    /// Time. Quotes wrap a name that itself contains a slash, as in Mix/'Dry/Wet'. Keys use the
    /// default case-sensitive comparer, so "eq" finds nothing where "EQ" matches. static readonly
    /// fixes only the reference; the dictionary and its lists stay mutable and are shared by every
    /// caller.
    /// </summary>
    public static readonly Dictionary<string, List<string>> CategoryCases = new()
    {
        { "Reverb", new List<string>{ "Mode/Room", "Predelay", "Decay/Time", "Size/Type", "Shape/Color", "Mix/'Dry/Wet'", "Preamp/Drive/Input", "HPF/Attack/Speaker","EQ 1/Decay","EQ 2/Sustain","LPF/Release/Microphone","Output/Volume"  }},
        { "Delay", new List<string>{ "Mode/Device", "Delay/Type/Style", "Left/Mid", "Right/Side", "Feedback/Intensity", "Mix/'Dry/Wet'", "Preamp/Drive/Input", "HPF/Attack","EQ 1/Decay/Mod. Depth","EQ 2/Sustain/Mod. Rate","LPF/Release/Saturation","Output/Echo Volume"} },
        { "EQ",  new List<string>{ "Band1 Freq/Mode/Band", "Band2 Freq/LF/LowShelf Frequency", "Band3 Freq/LMF", "Band4 Freq/HMF", "Band5 Freq/HF/HighShelf Frequency", "Band6 Freq/Pan", "Band1 Gain/Preamp/Drive/Input", "Band2 Gain/dB 1/HPF", "Band3 Gain /dB 2", "Band4 Gain/dB 3", "Band5 Gain/dB 4/LPF", "Band6 Gain/Output/Volume" } },
        { "Dynamics", new List<string>{ "Mic In/Gain/Mode/Attack", "Comp. Ratio", "Comp. Threshold", "Comp. Release", "Comp. Range", "Mix/Makeup", "Preamp/Drive/Input/Line", "HPF", "EQ 1", "EQ 2",  "LPF/Saturation", "Volume/Output" } },
        { "Channel Strip", new List<string>{ "Mic in/Gain/Mode/Attack", "Comp. Ratio", "Comp. Threshold", "Comp. Release", "Comp. Range", "Mix/Makeup", "Preamp/Drive/Input/Line", "HF gain/HPF", "HMF Gain", "LMF Gain", "LF Gain/LPF/Saturation", "Volume/Output" } },
        { "Distortion", new List<string>{ "Mode/Band", "Overdrive/Drive/Color", "Bias", "Tone/Crunch", "Crush", "Mix/'Dry / Wet'", "Preamp/Drive/Input", "HPF/Attack", "EQ 1/Decay", "EQ 2/Sustain", "LPF/Release/Saturation", "Output/Volume" } },
        { "Filter", new List<string>{ "Mode/Band", "Overdrive/Color", "Cutoff/Frequency", "Resonance/Emphasis", "Contour", "Mix/'Dry / Wet'", "Preamp/Drive/Input", "HPF/Attack", "EQ 1/Decay", "EQ 2/Sustain", "LPF/Release/Saturation", "Output/Volume" } },
        { "Modulation", new List<string>{ "Mode/Band/Delay", "Feedback/Depth/Range", "Cutoff/Frequency/Threshold", "Resonance/Emphasis", "LFO Rate/Speed", "Mix/'Dry / Wet'", "Preamp/Drive/Input", "HPF/Attack/Spread", "EQ 1/Decay/Motion", "EQ 2/Sustain/Spread", "LPF/Release/Saturation", "Output/Volume" } },
        { "OtherFx", new List<string>{ "Mode/Program/Style", "Overdrive/Color", "Cutoff/Frequency", "Resonance/Emphasis", "Contour", "Mix", "Preamp/Drive/Input", "HPF/Attack", "EQ 1/Decay", "EQ 2/Sustain", "LPF/Release/Saturation", "Output/Volume" } },
        { "Drum", new List<string>{ "Instrument/Mode", "Tune 1", "Tune 2", "Tune 3", "Tune 4", "Shuffle/Swing", "Accent", "Level 1", "Level 2", "Level 3", "Level 4", "Output/Volume" } },
        { "External", new List<string>{ "Bender/Mode/Instrument", "Vibrato/LFO Rate", "PWM/Color/Detune", "Portmento/Transpose", "Delay/FX 1", "Reverb/FX 2", "Preamp/Input/Tune", "Attack/EQ 1/HPF", "Decay/EQ 2", "Sustain/EQ 3", "Release/EQ 4/LPF", "Output/Volume" } },
        { "Piano", new List<string>{ "Mode/Instrument", "Portmento/Transpose", "Brightness", "Timbre", "Delay/FX 1", "Reverb/FX 2", "Preamp/Input/Tune", "Attack/EQ 1/HPF", "Decay/EQ 2", "Sustain/EQ 3", "Release/EQ 4/LPF", "Output/Volume" } },
        { "Sampler", new List<string>{ "Bender/Mode/Instrument", "Vibrato/LFO Rate", "VCF Cutoff/VCF Frequency", "VCF Resonance/VCF Emphasis", "Contour/VCF Env/Sub", "PWM/Color/Detune", "Preamp/Input/Tune", "Attack/EQ 1/HPF", "Decay/EQ 2", "Sustain/EQ 3", "Release/EQ 4/LPF", "Output/Volume" } },
        { "Synth", new List<string>{ "Bender/Mode/Instrument", "Vibrato/LFO Rate", "VCF Cutoff/VCF Frequency", "VCF Resonance/VCF Emphasis", "Contour/VCF Env/Sub", "PWM/Color/Detune", "Preamp/Input/Feedback/Tune", "Attack/EQ 1/HPF", "Decay/EQ 2", "Sustain/EQ 3", "Release/EQ 4/LPF", "Output/Volume" } },
        { "SynthSampler", new List<string>{ "Bender/Mode/Instrument", "Vibrato/LFO Rate", "VCF Cutoff/VCF Frequency", "VCF Resonance/VCF Emphasis", "Contour/VCF Env/Sub", "PWM/Color/Detune", "Preamp/Input/Tune", "Attack/EQ 1/HPF", "Decay/EQ 2", "Sustain/EQ 3", "Release/EQ 4/LPF", "Output/Volume" } },
        { "OtherInstrument", new List<string>{ "Bender/Mode/Instrument", "Vibrato/LFO Rate", "PWM/Color/Detune", "Portamento/Transpose", "Delay/FX 1", "Reverb/FX 2", "Preamp/Input/Tune", "Attack/EQ 1/HPF", "Decay/EQ 2", "Sustain/EQ 3", "Release/EQ 4/LPF", "Output/Volume" } },
    };

    /// <summary>
    /// Only EQ, Channel Strip and Drum have an entry, so a lookup for any other category must
    /// expect a missing key; the indexer throws KeyNotFoundException there, while TryGetValue
    /// returns false. Values are prose hints on grouping controls into pages, not data meant for
    /// parsing.
    /// </summary>
    public static readonly Dictionary<string, string> CategoryPageOrdering = new()
    {
        { "EQ", "Band 1, Band 2, Band 3, etc., or if multiple can be gathered on one page: Band 1-2, Band 3-4, etc." },
        { "Channel Strip", "EQ, Compressor & Gate, Line / Mic / Filters" },
        { "Drum", "Drum 1, Drum 2, Drum 3, etc., or if multiple can be gathered on one page: Drum 1-4, Drum 5-6, etc." }
    };
}
