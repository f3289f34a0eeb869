/*
 * Wraps each layout-assistance step in one request to an OpenAI chat model whose reply is forced
 * into a JSON schema. Every public step builds a system and a user message through the AIPromts
 * field, picks the mini or the full model client, and passes the messages to
 * QueryAPIWithStructuredOutput with temperature 0. That method asks the result type T for its
 * schema, sends it as a strict response format and returns the raw JSON text. The caller
 * deserializes that text back into the same type and throws when it comes back null. No state is
 * kept between calls besides the prompt builder.
 */
using NODE.Core.Enums;
using NODE.Core.Extensions;
using NODE.Core.Helpers;
using NODE.Core.Models.Web;
using System.Linq;
using System.Text.Json;
using OpenAI.Chat;
using NODE.Core.Models.AI;
using System.Text.Json.Nodes;
using NODE.Core.Prompts;

namespace NODE.Infrastructure.Services
{
    public class AIAssistanceService
    {
        /// <summary>
        /// Shared prompt builder; every query method gets its message text from it, so prompt
        /// wording changes belong there rather than here.
        /// </summary>
        AIPromts AIPromts = new AIPromts();
        public AIAssistanceService()
        {
        }

        /// <summary>
        /// T supplies both the schema sent to the model and the type the caller later deserializes
        /// into, so the two stay in step. minItems and maxItems go to GetSchema unchanged; every
        /// caller except SelectRemainingParameters leaves them at 0.
        /// </summary>
        public async Task<string> QueryAPIWithStructuredOutput<T>(ChatClient client, List<ChatMessage> messages, float temperature, int minItems = 0, int maxItems = 0) where T : IAIResult, new()
        {
            // The new() constraint exists so a throwaway instance can be made just to ask for its
            // schema.
            T schemaProvider = new T();
            string schemaDescription = schemaProvider.GetSchema(minItems, maxItems);
            BinaryData schemaBinaryData = BinaryData.FromBytes(System.Text.Encoding.UTF8.GetBytes(schemaDescription));

            // The schema name is the type name lowercased, for example AIAssistedCategory becomes
            // aiassistedcategory.
            string name = typeof(T).Name.ToLower();
            // The final true requests strict schema adherence; the null leaves the format without
            // a description.
            ChatCompletionOptions options = new ChatCompletionOptions{
                ResponseFormat = ChatResponseFormat.CreateJsonSchemaFormat(name, schemaBinaryData, null, true),
                Temperature = temperature,
            };

            var response = await client.CompleteChatAsync(messages, options);
            ChatCompletion completion = response.Value;

            // Only the text of the first content part is returned; parsing is left to the caller.
            return completion.Content[0].Text;
        }
        /// <summary>
        /// A new client is created on every call, with the key read from the OPENAI_API_KEY
        /// environment variable each time.
        /// </summary>
        private ChatClient GetGPT4ChatClient()
        {
            string? apiKey = System.Environment.GetEnvironmentVariable("OPENAI_API_KEY");
            return new ChatClient(model: "gpt-4o", apiKey);
        }
        /// <summary>
        /// Same as GetGPT4ChatClient but for the smaller model, which GetCategory and
        /// GetAlternateNames use.
        /// </summary>
        private ChatClient GetGPT4MiniChatClient()
        {
            string? apiKey = System.Environment.GetEnvironmentVariable("OPENAI_API_KEY");
            return new ChatClient(model: "gpt-4o-mini", apiKey);
        }
        /// <summary>
        /// Classifies a plugin from its name, parameter names and type; unlike the other queries,
        /// the system message comes from GetSystemMessage instead of being built with the user
        /// message.
        /// </summary>
        public async Task<string> GetCategory(string pluginName, List<string> parameterNames, PluginType pluginType)
        {
            ChatClient client = GetGPT4MiniChatClient();
            string query = AIPromts.BuildCategoryPrompt(pluginName, parameterNames, pluginType);
            List<ChatMessage> messages = new List<ChatMessage>
            {
                new SystemChatMessage(AIPromts.GetSystemMessage()),
                new UserChatMessage(query)
            };

            // Get the result and deserialize it to an object
            string result = await QueryAPIWithStructuredOutput<AIAssistedCategory>(client, messages, 0f);
            // Deserialize returns null only for a JSON null literal; malformed JSON throws a
            // JsonException before the null check is reached.
            var category = JsonSerializer.Deserialize<AIAssistedCategory>(result);

            if (category == null)
            {
                throw new Exception("No category found.");
            }

            return category.category;
        }
        /// <summary>
        /// Builds a first page of knob assignments; customInstruction may be null and is handed to
        /// the prompt builder as is.
        /// </summary>
        public async Task<AIAssistedPageKnobsOnly> GetPageWithParametersCategoryMatching(Plugin plugin, string category, List<AIParameter> knobParameters, List<string> parameterCategories, string? customInstruction)
        {
            ChatClient client = GetGPT4ChatClient();
            (string systemMessage, string userMessage) = AIPromts.BuildParameterCategoryMatchingQuery(plugin, category, knobParameters, parameterCategories, customInstruction);

            List<ChatMessage> messages = new List<ChatMessage>
            {
                new SystemChatMessage(systemMessage),
                new UserChatMessage(userMessage)
            };

            // Get the result and deserialize it to an object
            string result = await QueryAPIWithStructuredOutput<AIAssistedPageKnobsOnly>(client, messages, 0f);
            var newPageLayout = JsonSerializer.Deserialize<AIAssistedPageKnobsOnly>(result);

            if (newPageLayout == null)
            {
                throw new Exception("No page layout found.");
            }

            return newPageLayout;
        }

        /// <summary>
        /// The knobs already on the page are sent with the parameters still to place, and a new
        /// page object is returned; knobsOnlyPageToFill is only read here.
        /// </summary>
        public async Task<AIAssistedPageKnobsOnly> FillPageWithRemainingParameters(string category, List<AIParameter> remainingKnobParameters, AIAssistedPageKnobsOnly knobsOnlyPageToFill)
        {
            ChatClient client = GetGPT4ChatClient();

            // Extract all knobs from the top and bottom rows and convert them to (parameter, slotIndex) tuples
            var topRowKnobs = knobsOnlyPageToFill.top_row.EnumerateKnobs(0);
            // The top row is enumerated with 0 and the bottom row with 6, and the lists are joined
            // top row first, so the prompt sees the knobs in that order.
            var bottomRowKnobs = knobsOnlyPageToFill.bottom_row.EnumerateKnobs(6);
            var allKnobs = topRowKnobs.Concat(bottomRowKnobs).ToList();

            (string systemMessage, string userMessage) = AIPromts.BuildCreateInitialPageQuery(category, remainingKnobParameters, allKnobs);

            List<ChatMessage> messages = new List<ChatMessage>
            {
                new SystemChatMessage(systemMessage),
                new UserChatMessage(userMessage)
            };

            // Query the API and deserialize the result
            string result = await QueryAPIWithStructuredOutput<AIAssistedPageKnobsOnly>(client, messages, 0f);
            var newPageLayout = JsonSerializer.Deserialize<AIAssistedPageKnobsOnly>(result);

            if (newPageLayout == null)
            {
                throw new Exception("No page layout found.");
            }

            return newPageLayout;
        }

        /// <summary>
        /// Lays out all remaining knob parameters across several pages in one request; the reply is
        /// wrapped in AIAssistedPagesWithKnobsOnly and only its pages list is returned.
        /// </summary>
        public async Task<List<AIAssistedPageKnobsOnly>> GenerateRemainingPagesWithKnobsOnly(string category, List<AIParameter> remainingKnobParameters, string? pageOrdering)
        {
            ChatClient client = GetGPT4ChatClient();

            (string systemMessage, string userMessage) = AIPromts.BuildCreateRemainingPagesInstructionAndQuery(category, remainingKnobParameters, pageOrdering);

            List<ChatMessage> messages = new List<ChatMessage>
            {
                new SystemChatMessage(systemMessage),
                new UserChatMessage(userMessage)
            };

            // Get the result and deserialize it to an object
            string result = await QueryAPIWithStructuredOutput<AIAssistedPagesWithKnobsOnly>(client, messages, 0f);
            AIAssistedPagesWithKnobsOnly? newPagesLayout = JsonSerializer.Deserialize<AIAssistedPagesWithKnobsOnly>(result);

            if (newPagesLayout == null)
            {
                throw new Exception("No pages layout found.");
            }

            return newPagesLayout.pages;
        }


        /// <summary>
        /// Places button parameters on one knob page; LayoutButtonsOnPages does the same for a list
        /// of pages in a single request.
        /// </summary>
        public async Task<AIAssistedPageButtonsOnly> LayoutButtonsOnPage(string category, List<AIParameter> buttonParametersToPlace, AIAssistedPageKnobsOnly pageToPlaceButtonsOn)
        {
            ChatClient client = GetGPT4ChatClient();
            (string systemMessage, string userMessage) = AIPromts.BuildLayoutButtonsOnPageQuery(category, buttonParametersToPlace, pageToPlaceButtonsOn);

            List<ChatMessage> messages = new List<ChatMessage>
            {
                new SystemChatMessage(systemMessage),
                new UserChatMessage(userMessage)
            };

            // Get the result and deserialize it to an object
            string result = await QueryAPIWithStructuredOutput<AIAssistedPageButtonsOnly>(client, messages, 0f);
            var pageWithButtons = JsonSerializer.Deserialize<AIAssistedPageButtonsOnly>(result);

            if (pageWithButtons == null)
            {
                throw new Exception("No page layout found.");
            }

            return pageWithButtons;
        }
        public async Task<AIAssistedPagesWithButtonsOnly> LayoutButtonsOnPages(string category, List<AIParameter> buttonParameters, List<AIAssistedPage> pages)
        {
            ChatClient client = GetGPT4ChatClient();
            (string systemMessage, string userMessage) = AIPromts.BuildLayoutButtonsQuery(category, buttonParameters, pages);

            List<ChatMessage> messages = new List<ChatMessage>
            {
                new SystemChatMessage(systemMessage),
                new UserChatMessage(userMessage)
            };

            // Get the result and deserialize it to an object
            string result = await QueryAPIWithStructuredOutput<AIAssistedPagesWithButtonsOnly>(client, messages, 0f);
            var pagesWithButtons = JsonSerializer.Deserialize<AIAssistedPagesWithButtonsOnly>(result);

            if (pagesWithButtons == null)
            {
                throw new Exception("No pages layout found.");
            }

            return pagesWithButtons;
        }
        /// <summary>
        /// maximumCharactersAllowed reaches the model only through the prompt; the returned names
        /// are not measured here.
        /// </summary>
        public async Task<AIAssistedAlternateNames> GetAlternateNames(string category, List<string> parameters, int maximumCharactersAllowed)
        {
            ChatClient client = GetGPT4MiniChatClient();
            (string systemMessage, string userMessage) = AIPromts.BuildAlternateNamesQuery(category, parameters, maximumCharactersAllowed);

            List<ChatMessage> messages = new List<ChatMessage>
            {
                new SystemChatMessage(systemMessage),
                new UserChatMessage(userMessage)
            };

            // Get the result and deserialize it to an object
            string result = await QueryAPIWithStructuredOutput<AIAssistedAlternateNames>(client, messages, 0f);
            AIAssistedAlternateNames? alternateNames = JsonSerializer.Deserialize<AIAssistedAlternateNames>(result);

            if (alternateNames == null)
            {
                throw new Exception("No alternate names found.");
            }

            return alternateNames;
        }

        public async Task<AIPageNames> GetPageNames(string category, List<PageWithParameters> pagesWithParameters)
        {
            ChatClient client = GetGPT4ChatClient();
            (string systemMessaage, string userMessage) = AIPromts.BuildPageNamesQuery(category, pagesWithParameters);

            List<ChatMessage> messages = new List<ChatMessage>
            {
                new SystemChatMessage(systemMessaage),
                new UserChatMessage(userMessage)
            };

            // Get the result and deserialize it to an object
            string result = await QueryAPIWithStructuredOutput<AIPageNames>(client, messages, 0f);
            AIPageNames? pageNames = JsonSerializer.Deserialize<AIPageNames>(result);

            if (pageNames == null)
            {
                throw new Exception("No page names found.");
            }

            return pageNames;
        }
        /// <summary>
        /// Picks which remaining parameters fill the free slots, given the plugin and what is
        /// already placed. remainingParameterSlotsCount goes into the prompt and into the schema as
        /// both minItems and maxItems, and the reply is checked against it again below.
        /// </summary>
        public async Task<AIAssistedParameters> SelectRemainingParameters(string category, string pluginName, PluginType type, List<AIParameter> remainingParameters, int remainingParameterSlotsCount, List<AIParameter> alreadyPlacedParameters)
        {
            ChatClient client = GetGPT4ChatClient();
            (string systemMessage, string userMessage) = AIPromts.BuildSelectRemainingParametersQuery(category, pluginName, type, remainingParameters, remainingParameterSlotsCount, alreadyPlacedParameters);

            List<ChatMessage> messages = new List<ChatMessage>
            {
                new SystemChatMessage(systemMessage),
                new UserChatMessage(userMessage)
            };

            // Get the result and deserialize it to an object
            string result = await QueryAPIWithStructuredOutput<AIAssistedParameters>(client, messages, 0f, minItems: remainingParameterSlotsCount, maxItems: remainingParameterSlotsCount);
            AIAssistedParameters? assistedParameters = JsonSerializer.Deserialize<AIAssistedParameters>(result);

            if (assistedParameters == null)
            {
                throw new Exception("No parameters found.");
            }

            // A missing or empty list counts as a failure even though the schema asked for a fixed
            // count.
            if (assistedParameters.parameters == null || assistedParameters.parameters.Count == 0)
            {
                throw new Exception("No parameters found in the response.");
            }

            // Longer replies are cut to the slot count, keeping the first entries: with 3 slots
            // and 5 returned parameters, the first 3 are kept. Shorter non-empty replies pass
            // through unchanged, so callers may get fewer parameters than slots.
            if (assistedParameters.parameters.Count > remainingParameterSlotsCount)
            {
                // Limit the number of parameters to the remaining slots count
                assistedParameters.parameters = assistedParameters.parameters.Take(remainingParameterSlotsCount).ToList();
            }

            return assistedParameters;
        }
    }
}
