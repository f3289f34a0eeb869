/*
 * Groups a named page with its knob and button parameters, each parameter paired with the slot
 * index it occupies.
 */
using System.Collections.Generic;
using NODE.Core.Entities;

namespace NODE.Core.Models.AI
{
    public class AIAssistedPage
    {
        public string name { get; set; }
        /// <summary>
        /// The constructor argument sets only the list capacity; both lists start empty.
        /// </summary>
        public List<IndexedParameter> knobs { get; set; } = new List<IndexedParameter>(GarrotiaDeviceInfo.NumberOfKnobs);
        public List<IndexedParameter> buttons { get; set; } = new List<IndexedParameter>(GarrotiaDeviceInfo.NumberOfSoftButtons);
    }

    public class IndexedParameter
    {
        public AIParameter parameter { get; set; }
        public int index { get; set; }
    }
}
