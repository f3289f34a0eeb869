/*
 * Turns JSON payloads from the DAW into model objects, with one static wrapper per model type
 * around System.Text.Json. OSCCommunication.ParseMessage picks the wrapper to use from the message
 * address.
 */
using NODE.Core.Models.Ableton;
using System.Text.Json;
namespace NODE.Infrastructure.DAWCommunication.Ableton
{
    public class DataReceiver
    {
        public static AbletonDeviceInfo? DeserializeDeviceInfo(string jsonString)
        {
            // A JSON literal null gives a null result, while empty or malformed text throws
            // JsonException. Property names are matched case-sensitively under the default options
            // used here.
            return JsonSerializer.Deserialize<AbletonDeviceInfo>(jsonString);
        }
        public static AbletonParameterInfo? DeserializeParameterInfo(string jsonString)
        {
            return JsonSerializer.Deserialize<AbletonParameterInfo>(jsonString);
        }
        public static AbletonParameterInfoSimple? DeserializeParameterInfoSimple(string jsonString)
        {
            return JsonSerializer.Deserialize<AbletonParameterInfoSimple>(jsonString);
        }
        public static AbletonPresetInfo? DeserializePresetInfo(string jsonString)
        {
            return JsonSerializer.Deserialize<AbletonPresetInfo>(jsonString);
        }
        public static AbletonUndoRedoState? DeserializeUndoRedoState(string jsonString)
        {
            return JsonSerializer.Deserialize<AbletonUndoRedoState>(jsonString);
        }
        public static AbletonTrackInfo? DeserializeTrackInfo(string jsonString)
        {
            return JsonSerializer.Deserialize<AbletonTrackInfo>(jsonString);
        }
    }
}
