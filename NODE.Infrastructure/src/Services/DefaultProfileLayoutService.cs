namespace NODE.Infrastructure.Services
{
    using NODE.Core.Entities;
    using NODE.Core.Enums;
    using NODE.Core.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Handles the initialization of new profile pages
    /// </summary>
    public static class DefaultProfileLayoutService
    {
        /// <summary>
        /// Initializes a new, empty "Unsorted" profile page
        /// </summary>
        /// <returns>Empty "Unsorted" profile page</returns>
        public static ProfilePage CreateInitialPage()
        {
            // PageIndex -1 keeps this page apart from the numbered pages, which start at 0.
            return new()
            { 
                PageName = "Unsorted",
                PageIndex = -1, // fixed for the "Unsorted" page
                ParameterMappings = new List<ParameterMapping>(), // initialize as empty collection
            };
        }

        /// <summary>
        /// Initializes new profile pages based on the provided parameters
        /// </summary>
        /// <param name="parameters">The list of parameters the profile pages are based on</param>
        /// <returns>A list of pages</returns>
        public static List<ProfilePage> CreatePages(List<Parameter> parameters)
        {
            // --- Constants ---
            const int deviceButtonsCount = 12; // number of switches and encoders per page on the device

            // --- Get parameters ---
            // All automateable parameters
            parameters = parameters.Where(p => p.Automatable).ToList();
            // Maximum number of parameters based on constraints
            if (parameters.Count > MagicNumbers.MAXIMUM_NUMBER_OF_PARAMETERS_IN_PROFILE)
            {
                // The cap counts only automatable parameters, because filtering runs first, and it
                // keeps the first 128 in input order.
                parameters = parameters.GetRange(0, MagicNumbers.MAXIMUM_NUMBER_OF_PARAMETERS_IN_PROFILE);
            }

            // The parameters that will be added as encoders (continuous ones have 0 steps)
            List<Parameter> encoderParameters = parameters.Where(p => p.Steps > 2 || p.Steps == 0).ToList();
            // All others as switches
            List<Parameter> switchParameters = parameters.Where(p => p.Steps == 1 || p.Steps == 2).ToList();

            // Number of pages (number of pages is determined by the type of items that require the most pages), ceiling rounding
            int numberOfPages = (Math.Max(encoderParameters.Count, switchParameters.Count) + deviceButtonsCount - 1) / deviceButtonsCount;

            // --- Create pages ---
            List<ProfilePage> pages = new List<ProfilePage>();

            // Handle the case for empty mappings
            if (numberOfPages == 0)
            {
                // Create an empty page
                ProfilePage singlePage = new()
                {
                    PageName = "No params. available",
                    PageIndex = 0,
                    ParameterMappings = new List<ParameterMapping>(),
                };
                // With no automatable parameters, the result is always exactly one empty
                // placeholder page at index 0.
                pages.Add(singlePage);
                return pages;
            }

            // otherwise, new pages can be added
            for (int i = 0; i < numberOfPages; i++)
            {
                // Both counters reset for every page, so device indices restart on each page: 0-11
                // for the first list and 12-23 for the second.
                int switchIndex = 0;
                int encoderIndex = deviceButtonsCount; // encoders on the device are numbers 12-23

                ProfilePage page = new()
                {
                    PageName = $"Page {i + 1}",
                    PageIndex = i,
                };
                page.ParameterMappings = new List<ParameterMapping>();

                // Both lists use the same offset j + i * 12, so a page holds up to 12 items from
                // each list. The list with more items sets the page count. For example, 13 and 5
                // items give (13 + 11) / 12 = 2 pages, and page 2 has 1 item from the first list
                // and none from the second.
                for (int j = 0; j < deviceButtonsCount; j++)
                {
                    // assign encoders first
                    if (j + (i * deviceButtonsCount) < encoderParameters.Count)
                    {
                        // Add encoder
                        var param = encoderParameters[j + (i * deviceButtonsCount)];
                        // The cast to ushort keeps only the low 16 bits of Steps.
                        ParameterMapping mapping = new ParameterMapping()
                        {
                            Parameter = param,
                            Steps = (ushort)param.Steps,
                            ControlType = ControlType.Button,
                        };
                        // This runs only after Parameter, Steps and ControlType have been set on
                        // the mapping.
                        mapping.InferControlBehaviorType();
                        // assign index based on the next free switch idx position for the page
                        mapping.DeviceIndex = switchIndex++;
                        page.ParameterMappings.Add(mapping);
                    }

                    // add switches only if the param count is not exceeded
                    if (j + (i * deviceButtonsCount) < switchParameters.Count)
                    {
                        // Add all switches after encoders
                        var param = switchParameters[j + (i * deviceButtonsCount)];
                        ParameterMapping mapping = new ParameterMapping()
                        {
                            Parameter = param,
                            Steps = (ushort)param.Steps,
                            ControlType = ControlType.Knob,
                        };
                        mapping.InferControlBehaviorType();
                        // assign index based on the next free encoder position
                        mapping.DeviceIndex = encoderIndex++;
                        page.ParameterMappings.Add(mapping);
                    }
                }
                pages.Add(page);
            }
            return pages;
        }

        /// <summary>
        /// Initializes new profile pages based on the provided parameter mappings
        /// </summary>
        /// <param name="parameterMappings">The list of parameter mappings the profile pages are based on</param>
        /// <returns>A list of pages</returns>
        public static List<ProfilePage> CreatePages(List<IParameterMapping> parameterMappings)
        {
            // --- Constants ---
            const int deviceButtonsCount = 12; // number of switches and encoders per page on the device
            // Inference must run before the ControlType filters below, because they select on its
            // result. It changes the caller's mapping objects, and so does the DeviceIndex
            // assignment further down.
            foreach (IParameterMapping mapping in parameterMappings)
            {
                // assign appropriate UI control types based on the number of steps
                mapping.InferControlBehaviorType();
            }
            // --- Extract hierarchy and encoder parameter mappings ---
            var encoderParameterMappings = parameterMappings.Where(p => p.ControlType == ControlType.Knob).ToList();
            // Mappings whose ControlType is neither of the two filtered values nor Hierarchy are
            // left out of every page.
            var switchParameterMappings = parameterMappings.Where(p => p.ControlType == ControlType.Button).ToList();
            // Only the first hierarchy mapping is used, and any others are dropped. It does not
            // count toward the page count, so if it is the only mapping, the placeholder page is
            // returned without it.
            var parameterMappingHierarchy = parameterMappings.FirstOrDefault(p => p.ControlType == ControlType.Hierarchy);

            // Number of pages (number of pages is determined by the type of items that require the most pages)
            int numberOfPages = (Math.Max(encoderParameterMappings.Count, switchParameterMappings.Count) + deviceButtonsCount - 1) / deviceButtonsCount;

            // --- Create pages ---
            List<ProfilePage> pages = new List<ProfilePage>();

            // Handle the case for empty mappings
            if (numberOfPages == 0)
            {
                // Create an empty page
                ProfilePage singlePage = new()
                {
                    PageName = "No params. available",
                    PageIndex = 0,
                    ParameterMappings = new List<ParameterMapping>(),
                };
                // Same placeholder as the parameter overload, so both paths return at least one
                // page.
                pages.Add(singlePage);
                return pages;
            }

            // otherwise, new pages can be added
            for (int i = 0; i < numberOfPages; i++)
            {
                int switchIndex = 0;
                int encoderIndex = deviceButtonsCount; // encoders on the device are numbers 12-23

                ProfilePage page = new()
                {
                    PageName = $"Page {i + 1}",
                    PageIndex = i,
                };
                page.ParameterMappings = new List<ParameterMapping>();
                // The hierarchy mapping is added ahead of all others on page one, and its
                // DeviceIndex is left as it was.
                if (i == 0 && parameterMappingHierarchy != null)
                {
                    // always put a hierarchy mapping at the first idx position if existing
                    page.ParameterMappings.Add((ParameterMapping)parameterMappingHierarchy);
                }
                for (int j = 0; j < deviceButtonsCount; j++)
                {
                    // assign encoders first
                    if (j + (i * deviceButtonsCount) < encoderParameterMappings.Count)
                    {
                        // The mapping is the caller's own object and is placed on the page as-is,
                        // not copied.
                        IParameterMapping mapping = encoderParameterMappings[j + (i * deviceButtonsCount)];
                        // assign index based on the next free switch idx position for the page
                        mapping.DeviceIndex = switchIndex++;
                        // The cast throws here as well for mappings that are not ParameterMapping.
                        // By that point, the DeviceIndex has already been assigned.
                        page.ParameterMappings.Add((ParameterMapping)mapping);
                    }

                    // add switches only if the param count is not exceeded
                    if (j + (i * deviceButtonsCount) < switchParameterMappings.Count)
                    {
                        IParameterMapping mapping = switchParameterMappings[j + (i * deviceButtonsCount)];
                        // assign index based on the next free encoder position
                        mapping.DeviceIndex = encoderIndex++;
                        page.ParameterMappings.Add((ParameterMapping)mapping);
                    }
                }
                pages.Add(page);
            }
            return pages;
        }
    }
}
