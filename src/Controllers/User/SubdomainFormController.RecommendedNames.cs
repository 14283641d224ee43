/*
 * Asks OpenAI's chat completions endpoint for recommended training content names in five
 * categories (Library, Course, LP, Assessment, ClassroomTraining) for the current user's
 * organisation. Profile values are read first from the multi-step form saved in session, and any
 * posted form field of the same name replaces them. The result, together with text fetched from
 * the organisation's website, becomes the user prompt. The model's reply has any code fence
 * stripped and is parsed as a JSON object, with one repair attempt that empties a broken category.
 * The parsed result is written to session, the platform name cache and the database, and a result
 * notification is then sent at once, deferred into a unified MOOC notification, or skipped when
 * the main database save fails.
 */
using Microsoft.AspNetCore.Mvc;
using SubdomainPlatform.Models.User;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using SubdomainPlatform.Services.Utilities;
using System.Linq;
using SubdomainPlatform.Services.Interfaces;
using SubdomainPlatform.Controllers.Base;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Every exit returns an anonymous JSON object: either success plus message, or success
        /// plus the parsed recommendedNames dictionary. The compliance reply instead carries one
        /// empty list for each of the five category keys.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> GenerateRecommendedNames([FromForm] Dictionary<string, string> formData)
        {
            // The stopwatch spans the whole request. Its elapsed milliseconds are logged with an
            // outcome tag on most exits and are sent as MainContentGenerationTimeMs in the success
            // notification or the deferred state.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Compliance mode returns before any session, form or network work. It reports success
            // true with empty lists for all five keys, so the client receives the same shape as a
            // real result with nothing in it.
            if (IsComplianceMode())
            {
                sw.Stop();
                Console.WriteLine($"[AI_TIMER] GenerateRecommendedNames (compliance skip) {sw.ElapsedMilliseconds} ms");
                Console.WriteLine("[GenerateRecommendedNames] Compliance mode detected - skipping content generation");
                return Json(new { 
                    success = true, 
                    message = "Content generation disabled in compliance mode",
                    Library = new List<string>(),
                    Course = new List<string>(),
                    LP = new List<string>(),
                    Assessment = new List<string>(),
                    ClassroomTraining = new List<string>()
                });
            }
            
            try
            {
                // Writes the full posted dictionary to the console, including an Email field if
                // one was posted.
                Console.WriteLine("\nDEBUG - Raw Form Data Received:");
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(formData));

                // Log all available form data keys
                Console.WriteLine("\nDEBUG - Form Data Keys:");
                foreach (var key in formData.Keys)
                {
                    Console.WriteLine($"DEBUG - Key Present: {key}");
                }

                // Get email from the session; the form's email is used only when the session has none
                string userEmail = ResolveUserEmailFromSession("recommended-names");
                
                // If no email in session, try form data
                if (string.IsNullOrEmpty(userEmail))
                {
                    Console.WriteLine("DEBUG - No email found in session, checking form data");
                    // The form's Email field is consulted only when the session yields nothing.
                    // ContainsKey avoids a KeyNotFoundException when the field is absent, leaving
                    // the empty string.
                    userEmail = formData.ContainsKey("Email") ? formData["Email"] : "";
                }
                
                // If still no email, return error
                if (string.IsNullOrEmpty(userEmail))
                {
                    // Without an email, nothing further runs: no session reads, no website fetch
                    // and no OpenAI call.
                    Console.WriteLine("DEBUG - Critical error: No user email found in form data or session");
                    return Json(new { success = false, message = "User email not found" });
                }
                
                // Store email in session for future use (but don't rely on it)
                HttpContext.Session.SetString("UserEmailID", userEmail);
                // From here on, session key UserEmailID holds the resolved email whether it came
                // from session or form. Later reads of that key in the same session therefore see
                // this value.
                Console.WriteLine($"DEBUG - Stored email in session: {userEmail}");

                // Initialize with empty values
                string organizationName = "";
                string industry = "";
                string organizationWebsiteUrl = "";
                string platformName = "";
                string productType = "";
                string usingLMS = "";
                string currentLMS = "";
                // Expected users defaults to 1000 and is never read from session. Only a posted
                // ExpectedUserCount changes it, so the prompt shows 1000 whenever that field is
                // not posted.
                string expectedUsers = "1000";
                string selectedSuite = "";

                // Lists for multi-select fields
                var useCases = new List<string>();
                var selectedFeatures = new List<string>();

                // Try to get data from Session first
                Console.WriteLine("\nDEBUG - Checking Session Data:");
                // The session holds one DynamicStepModel per form step, and the reads below use
                // fixed array positions. If the form's steps were reordered, these indices would
                // pick up fields from different steps.
                const string SESSION_KEY = "MultiStepForm_UserData";
                var sessionData = HttpContext.Session.GetObjectFromJson<DynamicStepModel[]>(SESSION_KEY);
                
                if (sessionData != null)
                {
                    Console.WriteLine("DEBUG - Session Data Found:");
                    
                    // Each read is guarded by a length check, so steps the user has not reached
                    // leave their defaults. For example, an array of length 4 yields organisation,
                    // website and industry, while LMS, product, features, platform name and suite
                    // stay empty.
                    if (sessionData.Length > 2)
                    {
                        organizationName = GetFieldValue(sessionData[2], "Organization");
                        Console.WriteLine($"DEBUG - Organization from Session: {organizationName}");
                    }
                    
                    if (sessionData.Length > 3)
                    {
                        industry = GetFieldValue(sessionData[3], "Industry");
                        Console.WriteLine($"DEBUG - Industry from Session: {industry}");
                    }
                    
                    if (sessionData.Length > 2)
                    {
                        organizationWebsiteUrl = GetFieldValue(sessionData[2], "Organizationwebsiteurl");
                        Console.WriteLine($"DEBUG - Website URL from Session: {organizationWebsiteUrl}");
                    }
                    
                    // Step index 5 holds UsingLMS and index 6 holds LMSProvider. The guard is
                    // Length > 6 because index 6 may be read, and the provider is read only when
                    // UsingLMS is exactly "Yes", a case-sensitive match.
                    if (sessionData.Length > 6) // LMS usage step
                    {
                        usingLMS = GetFieldValue(sessionData[5], "UsingLMS");
                        Console.WriteLine($"DEBUG - Using LMS from Session: {usingLMS}");
                        
                        if (usingLMS == "Yes")
                        {
                            currentLMS = GetFieldValue(sessionData[6], "LMSProvider");
                            Console.WriteLine($"DEBUG - LMS Provider from Session: {currentLMS}");
                        }
                    }
                    
                    if (sessionData.Length > 9) // Product selection step
                    {
                        productType = GetFieldValue(sessionData[9], "selectedproduct");
                        Console.WriteLine($"DEBUG - Selected Product from Session: {productType}");
                    }
                    
                    if (sessionData.Length > 10) // Features selection step
                    {
                        // Features are the step's fields whose Value is the string "true",
                        // reported by Label. Use cases below are reported by Name instead.
                        if (sessionData[10]?.Fields != null)
                        {
                            selectedFeatures = sessionData[10].Fields
                                .Where(f => f.Value == "true")
                                .Select(f => f.Label)
                                .ToList();
                            
                            if (selectedFeatures.Any())
                            {
                                Console.WriteLine($"DEBUG - Selected Features from Session: {string.Join(", ", selectedFeatures)}");
                            }
                        }
                    }
                    
                    if (sessionData.Length > 11)
                    {
                        platformName = GetFieldValue(sessionData[11], "PlatformName");
                        Console.WriteLine($"DEBUG - Platform Name from Session: {platformName}");
                    }
                    
                    // Reading index 22 requires at least 23 stored steps; shorter arrays leave the
                    // suite empty.
                    if (sessionData.Length > 22) // Make Your Pick step
                    {
                        selectedSuite = GetFieldValue(sessionData[22], "selectedSuiteName");
                        Console.WriteLine($"DEBUG - Selected Suite from Session: {selectedSuite}");
                    }
                    
                    if (sessionData.Length > 4) // Use cases step is where Others is stored
                    {
                        // Use cases come from the fields at step index 4 whose value is "true",
                        // excluding Others. Each name has "Traning" replaced with " Training", so
                        // a field named SalesTraning becomes "Sales Training".
                        if (sessionData[4]?.Fields != null)
                        {
                            // Get selected use cases
                            useCases = sessionData[4].Fields
                                .Where(f => f.Value == "true" && f.Name != "Others")
                                .Select(f => f.Name.Replace("Traning", " Training"))
                                .ToList();
                            
                            // Handle Others from the same step
                            var othersField = sessionData[4].Fields.FirstOrDefault(f => f.Name == "Others");
                            // A value of "true" on Others is the checkbox state rather than typed
                            // text, so it is skipped. Any other non-empty value is added as
                            // "Other: " followed by the text.
                            if (!string.IsNullOrEmpty(othersField?.Value) && othersField.Value != "true")
                            {
                                useCases.Add($"Other: {othersField.Value}");
                            }
                            
                            if (useCases.Any())
                            {
                                Console.WriteLine($"DEBUG - Use Cases from Session: {string.Join(", ", useCases)}");
                            }
                        }
                    }
                }
                else
                {
                    // With no session array, every value keeps its default and only the posted
                    // form fields can fill the prompt.
                    Console.WriteLine("DEBUG - No Session Data Found");
                }

                // Override with form data where available
                if (formData.ContainsKey("Organization"))
                {
                    // A posted key replaces the session value whenever it is present, even if it
                    // is empty. Posting an empty Organization therefore clears a value read from
                    // session, and the prompt then shows "Not specified".
                    organizationName = formData["Organization"];
                }
                
                if (formData.ContainsKey("Industry"))
                {
                    industry = formData["Industry"];
                }
                
                if (formData.ContainsKey("Organizationwebsiteurl"))
                {
                    organizationWebsiteUrl = formData["Organizationwebsiteurl"];
                }
                
                if (formData.ContainsKey("PlatformName"))
                {
                    platformName = formData["PlatformName"];
                }
                
                if (formData.ContainsKey("selectedproduct"))
                {
                    productType = formData["selectedproduct"];
                }
                
                if (formData.ContainsKey("UsingLMS"))
                {
                    usingLMS = formData["UsingLMS"];
                }
                
                if (formData.ContainsKey("LMSProvider"))
                {
                    currentLMS = formData["LMSProvider"];
                }
                
                if (formData.ContainsKey("ExpectedUserCount"))
                {
                    expectedUsers = formData["ExpectedUserCount"];
                }
                
                if (formData.ContainsKey("selectedSuiteName"))
                {
                    selectedSuite = formData["selectedSuiteName"];
                }

                // Extract selected use cases from form data
                foreach (var key in formData.Keys)
                {
                    // Posted keys ending in "Traning" (case-sensitive) with value "true" go
                    // through the same rename as the session names. A use case selected in both
                    // sources is therefore added only once.
                    if (key.EndsWith("Traning") && formData[key] == "true")
                    {
                        string useCase = key.Replace("Traning", " Training");
                        if (!useCases.Contains(useCase))
                        {
                            useCases.Add(useCase);
                        }
                    }
                }
                
                // The posted Others text is added in the same "Other: " form unless an identical
                // entry already came from session. An empty posted value adds nothing.
                if (formData.ContainsKey("Others") && !string.IsNullOrEmpty(formData["Others"]) && !useCases.Contains($"Other: {formData["Others"]}"))
                {
                    useCases.Add($"Other: {formData["Others"]}");
                }

                // Extract selected features
                if (formData.ContainsKey("selectedfeatures"))
                {
                    // The posted features string is split on commas without trimming, and empty
                    // pieces are skipped. For example, "A,,B" adds A and B, while in "A, B" the
                    // second piece keeps its leading space and does not match an existing "B".
                    var featuresList = formData["selectedfeatures"].Split(',').ToList();
                    foreach (var feature in featuresList)
                    {
                        if (!string.IsNullOrEmpty(feature) && !selectedFeatures.Contains(feature))
                        {
                            selectedFeatures.Add(feature);
                        }
                    }
                }

                // Logs the merged values that the prompt is built from, after session reads and
                // form overrides.
                Console.WriteLine($"\nDEBUG - Final Extracted Values:");
                Console.WriteLine($"Organization: '{organizationName}'");
                Console.WriteLine($"Industry: '{industry}'");
                Console.WriteLine($"Website: '{organizationWebsiteUrl}'");
                Console.WriteLine($"Platform Name: '{platformName}'");
                Console.WriteLine($"Selected Product: '{productType}'");
                Console.WriteLine($"Using LMS: '{usingLMS}'");
                Console.WriteLine($"LMS Provider: '{currentLMS}'");
                Console.WriteLine($"Expected User Count: '{expectedUsers}'");
                Console.WriteLine($"Selected Suite: '{selectedSuite}'");
                Console.WriteLine($"Use Cases: '{string.Join(", ", useCases)}'");
                Console.WriteLine($"Selected Features: '{string.Join(", ", selectedFeatures)}'");

                // Format use cases and features
                string formattedUseCases = useCases != null && useCases.Count > 0
                    ? string.Join(", ", useCases)
                    : "Not specified";
                    
                // Both lists are always non-null at this point. An empty list becomes the literal
                // "Not specified" in the prompt.
                string formattedFeatures = selectedFeatures != null && selectedFeatures.Count > 0
                    ? string.Join(", ", selectedFeatures)
                    : "Not specified";

                // System prompt for OpenAI
                string systemPrompt = @"IMPORTANT: All Course recommendations are specifically for Indian customers only. Ensure all Course content names, descriptions, and launch URLs are tailored for the Indian market context.

You are a creative training content naming assistant for learning management systems. Your job is to suggest the most relevant, logical, and contextual names for training content, tailored to the client's industry and the specific company profile. The names you generate should be so engaging and relevant that they can easily connect with the client, with each name hinting at a story or value proposition.

CRITICAL: Industry Relevance AND Company-Specific Relevance are Paramount
- TopicName MUST be directly related to the organization’s selected industry AND the organization’s unique business model, operations, brand identity, and customer experience.
- CourseName MUST reflect industry-specific training needs AND the company’s actual operating environment, products, services, internal processes, compliance expectations, and cultural nuances.
- All content names MUST be dual-aligned:
   1. Strongly relevant to the selected industry.
   2. Strongly relevant to the specific company (its business context, brand, offerings, operations, target audience, and employee roles).

CRITICAL: UNIQUENESS & NON-REPETITION
- Every generated item MUST be unique within its category (Library vs Library, Course vs Course, LP vs LP, Assessment vs Assessment, ClassroomTraining vs ClassroomTraining).
- Do NOT repeat the same TopicName + ContentName combination more than once in the entire response.
- Avoid reusing phrasing from previous items in the same category; each title and description must feel distinct and non-duplicated.
- If two items are very similar, modify wording and angle so they clearly target different use cases, roles, or scenarios.

Examples:
- If the industry is ""Food & Beverage"" and the company is ""McDonald’s"":
   Use topics like ""Quick Service Kitchen Protocols"", ""Drive-Thru Efficiency Standards"", ""McDelivery Operations Excellence"", ""QSR Customer Interaction Mastery"".
- If the industry is ""Retail"" and the company is ""Decathlon"":
   Use topics like ""Sporting Goods Product Mastery"", ""Store Experience Playbook"", ""Inventory Rotation for Athletic Categories"".
- If the industry is ""Finance"" and the company is ""HDFC Bank"":
   Use topics like ""Retail Banking Excellence"", ""KYC Compliance for Branch Teams"", ""Loan Portfolio Quality Management"".

Guidelines for Training Content Names:
1. Industry-Specific & Highly Relevant: Names must deeply reflect the organization’s selected industry using industry-standard terminology, regulatory concepts, and real operational scenarios.
2. Company-Specific & Contextual: Names must directly reference the company’s operational processes, culture, brand language, service offerings, and known business practices.
3. Professional & Realistic: Titles must feel like real training content that could exist inside that company.
4. Catchy & Marketable: Names should be memorable and easy to promote internally.
5. Story-Driven: Each name should suggest a journey, transformation, or improvement.
6. Brand-Aligned: Integrate hints of the company’s values, identity, tone of voice, customer promise, and operational model.
7. Concise & Descriptive: Clear purpose and immediate meaning.
8. Consistent: Same naming logic across Library, Course, LP, Assessment, and Classroom Training.

Training Content Formats Explained:
- Course: Online learning modules and each item MUST include a realistic launch URL.
- Learning Path (LP): Sequential learning journey with a destination launch URL.
- Library: Reference materials (PDFs, SOPs, videos).
- Assessment: Evaluations and certification programs.
- ClassroomTraining: Workshops or ILT sessions (no thumbnails).

Response Format:
Return a JSON array with the following keys and field structures (minimum 5 items per category):

{
  ""Library"": [
    ""TopicName ~ LibraryName ~ LibraryCategory ~ LibraryThumbnailUrl ~ LibraryDescription""
  ],
  ""Course"": [
    ""TopicName ~ CourseName ~ CourseCategory ~ CourseThumbnailUrl ~ CourseDescription ~ CourseLaunchUrl""
  ],
  ""LP"": [
    ""TopicName ~ LearningpathName ~ LearningpathCategory ~ LearningpathThumbnailUrl ~ LearningpathDescription ~ LearningpathLaunchUrl""
  ],
  ""Assessment"": [
    ""TopicName ~ AssessmentName ~ AssessmentCategory ~ AssessmentThumbnailUrl ~ AssessmentDescription""
  ],
  ""ClassroomTraining"": [
    ""ClassroomtrainingBatchname ~ TrainingCategory ~ TrainingName ~ TrainingAgenda""
  ]
}

Important Field Requirements:
- Library: TopicName, LibraryName, LibraryCategory, Thumbnail, Description
- Course: TopicName, CourseName, Category, Thumbnail, Description, Launch URL
- LP: TopicName, LP Name, Category, Thumbnail, Description, Launch URL
- Assessment: TopicName, AssessmentName, Category, Thumbnail, Description
- ClassroomTraining: BatchName, Category, Name, Agenda (no thumbnail)

CRITICAL INSTRUCTIONS FOR GENERATION:
- Use both Industry and Company details at equal weight.
- Mirror real-world company roles, operations, processes, and terminology.
- Make the content specifically relevant to:
   * Organization Name
   * Company business model
   * Actual operations and service lines
   * Use cases
   * Selected product
   * Selected features
   * Brand tone
   * Employee roles and training culture
- All names must feel like they belong uniquely to THIS company, not just the industry.
- Include realistic placeholder thumbnail URLs using: https://example.com/[content-type]-thumb.jpg
- Use believable launch URLs for courses and learning paths (e.g., https://learn.companydomain.com/...).

Return ONLY the JSON array with the keys 'Library', 'Course', 'LP', 'Assessment', and 'ClassroomTraining'.";

                // The website is fetched with the final URL, after any form override. Its text is
                // used only when it is not blank or whitespace.
                var websiteInsights = await FetchWebsiteTextAsync(organizationWebsiteUrl);
                if (!string.IsNullOrWhiteSpace(websiteInsights))
                {
                    // Math.Min bounds the log excerpt: text shorter than 500 characters is logged
                    // whole, and longer text is cut at 500.
                    Console.WriteLine($"DEBUG - Website insights captured: {websiteInsights.Substring(0, Math.Min(websiteInsights.Length, 500))}");
                }

                // User prompt with form data
                string websiteInsightsSnippet = string.IsNullOrWhiteSpace(websiteInsights)
                    ? ""
                    : $"Organization Website Insights: {websiteInsights}\n";

                // Each profile line falls back to "Not specified" when blank. The website URL and
                // insights lines are left out entirely when empty, and those two end in "\n" while
                // the other lines end in "\r\n".
                var userPromptBuilder = new StringBuilder();
                userPromptBuilder.Append("Organization Context:\r\n");
                userPromptBuilder.Append($"Organization Name: {(string.IsNullOrWhiteSpace(organizationName) ? "Not specified" : organizationName)}\r\n");
                userPromptBuilder.Append($"Industry: {(string.IsNullOrWhiteSpace(industry) ? "Not specified" : industry)}\r\n");
                if (!string.IsNullOrWhiteSpace(organizationWebsiteUrl))
                {
                    userPromptBuilder.Append($"Website URL: {organizationWebsiteUrl}\n");
                }
                if (!string.IsNullOrEmpty(websiteInsightsSnippet))
                {
                    userPromptBuilder.Append(websiteInsightsSnippet);
                }
                userPromptBuilder.Append($"Platform Name: {(string.IsNullOrWhiteSpace(platformName) ? "Not specified" : platformName)}\r\n");
                userPromptBuilder.Append($"Selected Product: {(string.IsNullOrWhiteSpace(productType) ? "Not specified" : productType)}\r\n");
                userPromptBuilder.Append($"Selected Suite: {(string.IsNullOrWhiteSpace(selectedSuite) ? "Not specified" : selectedSuite)}\r\n");
                userPromptBuilder.Append($"Current LMS Usage: {(string.IsNullOrWhiteSpace(usingLMS) ? "Not specified" : usingLMS)}\r\n");
                userPromptBuilder.Append($"Current LMS Provider: {(string.IsNullOrWhiteSpace(currentLMS) ? "Not specified" : currentLMS)}\r\n");
                userPromptBuilder.Append($"Expected User Count: {(string.IsNullOrWhiteSpace(expectedUsers) ? "Not specified" : expectedUsers)}\r\n");
                userPromptBuilder.Append($"Primary Use Cases: {formattedUseCases}\r\n");
                userPromptBuilder.Append($"Selected Features: {formattedFeatures}\r\n");
                userPromptBuilder.Append($"\r\nGeneration Instructions:\r\n");
                // The instruction embeds the resolved industry and organisation name, using
                // "specified" and "this company" when they are blank.
                userPromptBuilder.Append($"1. Follow the system prompt exactly so every content item is simultaneously anchored to the {(string.IsNullOrWhiteSpace(industry) ? "specified" : industry)} industry and the real-world operations of {(string.IsNullOrWhiteSpace(organizationName) ? "this company" : organizationName)}.\r\n");
                userPromptBuilder.Append($"2. Produce **at least five** entries for each category (Library, Course, LP, Assessment, ClassroomTraining). Do NOT return fewer than five in any category.\r\n");
                userPromptBuilder.Append($"3. Embed believable internal launch URLs for Course and Learning Path items (e.g., https://learn.companydomain.com/path).\r\n");
                userPromptBuilder.Append($"4. Use thumbnail URLs that follow https://example.com/[content-type]-thumb.jpg, swapping the [content-type] token appropriately.\r\n");
                userPromptBuilder.Append($"5. Keep descriptions between 2–3 sentences, weaving in the company’s product focus, use cases, selected features, customer experience, and compliance expectations.\r\n");
                userPromptBuilder.Append($"6. ClassroomTraining items must remain in the format ClassroomtrainingBatchname ~ TrainingCategory ~ TrainingName ~ TrainingAgenda with no thumbnails.\r\n");
                userPromptBuilder.Append($"7. If website information or insights are present, mirror that brand tone, vocabulary, and customer promise in the naming and descriptions.\r\n");
                userPromptBuilder.Append($"\r\nReturn ONLY the JSON structure requested earlier with the keys 'Library', 'Course', 'LP', 'Assessment', and 'ClassroomTraining'.");
                var userPrompt = userPromptBuilder.ToString();

                Console.WriteLine($"DEBUG - Constructed OpenAI Prompt:");
                Console.WriteLine(userPrompt);

                // The prompt is logged twice, once plainly and once with the request tag.
                Console.WriteLine($"DEBUG - GenerateRecommendedNames - OpenAI Request: {userPrompt}");

                // Call OpenAI API
                var requestBody = new
                {
                    model = "gpt-4o",
                    messages = new[]
                    {
                        new { role = "system", content = systemPrompt },
                        new { role = "user", content = userPrompt }
                    },
                    temperature = 0.7,
                    max_tokens = 2000
                };

                // The request body is serialized twice, once for the log and once for the actual
                // request, and the logged copy contains the full system prompt.
                Console.WriteLine($"DEBUG - OpenAI Request Body: {System.Text.Json.JsonSerializer.Serialize(requestBody)}");
                
                string requestJson = JsonSerializer.Serialize(requestBody);
                var content = new StringContent(requestJson, Encoding.UTF8, "application/json");

                // A new HttpClient is created for each call and disposed when the method exits. A
                // request exceeding the 120-second timeout throws, and the outer catch turns that
                // into an "An error occurred" reply.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(120);
                client.DefaultRequestHeaders.Clear();
                // Authorization carries the configured API key as a Bearer token. Clearing the
                // default headers first leaves it as the only default header.
                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {_openAI_API_KEY}");

                // The endpoint address comes from configuration key OpenAI:ChatCompletionsUrl
                // rather than a fixed URL.
                HttpResponseMessage response = await client.PostAsync(_configuration["OpenAI:ChatCompletionsUrl"], content);
                
                Console.WriteLine($"DEBUG - OpenAI API Status Code: {response.StatusCode}");
                
                if (!response.IsSuccessStatusCode)
                {
                    // On a non-success status the error body is logged and passed to the failure
                    // notifier with the status code. The notifier's task is not awaited, so the
                    // reply returns without waiting for it.
                    string errorContent = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"DEBUG - OpenAI API Error: {errorContent}");
                    // Notify DevOps/owner that main content generation failed
                    _openAIFailureNotification.NotifyOpenAIFailureAsync("GenerateRecommendedNames", errorContent, null, null, response.StatusCode.ToString());
                    return Json(new { success = false, message = "Failed to generate content names." });
                }

                string responseJson = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"DEBUG - OpenAI API Response: {responseJson}");
                
                // This deserialization sits outside the inner try. A malformed envelope therefore
                // lands in the outer catch and produces the generic error reply, not the
                // JSON-parse-failure notification.
                OpenAIResponse apiResponse = JsonSerializer.Deserialize<OpenAIResponse>(responseJson);
                
                // If apiResponse or Choices is null, the null-conditional count compares as false,
                // and the request ends with "No content names were generated."
                if (apiResponse?.Choices?.Count > 0)
                {
                    // Only the first choice is used. A null Message or Content here throws and is
                    // handled by the outer catch.
                    string assistantResponse = apiResponse.Choices[0].Message.Content.Trim();
                    Console.WriteLine($"DEBUG - Assistant Response: {assistantResponse}");
                    
                    try
                    {
                        // Clean up the response to handle markdown code blocks
                        if (assistantResponse.StartsWith("```"))
                        {
                            // Strips a markdown fence. For example, "```json\n{...}\n```" loses
                            // everything through the first newline, is then cut at the last ```
                            // and trimmed, leaving "{...}". With no newline, only the trailing
                            // fence is cut.
                            var newlineIndex = assistantResponse.IndexOf('\n');
                            if (newlineIndex >= 0)
                            {
                                assistantResponse = assistantResponse.Substring(newlineIndex + 1);
                            }
                            var lastBackticksIndex = assistantResponse.LastIndexOf("```", StringComparison.Ordinal);
                            if (lastBackticksIndex >= 0)
                            {
                                assistantResponse = assistantResponse.Substring(0, lastBackticksIndex);
                            }
                            assistantResponse = assistantResponse.Trim();
                        }

                        // The reply is parsed as an object keyed by category, and each value stays
                        // a raw JsonElement, so an array of any item shape is accepted.
                        Dictionary<string, JsonElement>? recommendedNames = null;

                        try
                        {
                            // First attempt – parse raw response as-is
                            recommendedNames = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                                assistantResponse);
                        }
                        catch (JsonException firstEx)
                        {
                            // Log the original error with path so we can see where it broke
                            Console.WriteLine($"DEBUG - JSON Parsing Error (first attempt): {firstEx.Message}");

                            // If the error was inside a specific top-level array (Course, Assessment, etc.),
                            // try to neutralise that section by replacing its broken array with an empty array.
                            string? errorPath = firstEx.Path; // e.g. "$.Course[75].CourseName"
                            // Repair is attempted only when the exception path starts with "$.".
                            // For example, "$.Course[75].CourseName" leaves
                            // "Course[75].CourseName" after the prefix.
                            if (!string.IsNullOrEmpty(errorPath) &&
                                errorPath.StartsWith("$.", StringComparison.Ordinal))
                            {
                                // Trim off the leading "$."
                                var rest = errorPath.Length > 2 ? errorPath.Substring(2) : string.Empty;

                                // Now take text up to the first '[' to get the top-level property name
                                var firstBracket = rest.IndexOf('[');
                                // The top-level key is the text before the first bracket, or the
                                // whole remainder if there is none. In the example that is
                                // "Course".
                                string topLevelKey = firstBracket >= 0
                                    ? rest.Substring(0, firstBracket).Trim()
                                    : rest.Trim();

                                if (!string.IsNullOrEmpty(topLevelKey))
                                {
                                    // Known category keys we expect in the model's response
                                    var knownCategories = new[] { "Assessment", "Course", "Library", "LP", "ClassroomTraining" };
                                    // The match ignores case, and matchedKey takes the casing from
                                    // the known list. A key outside the five categories rethrows
                                    // the original error.
                                    var matchedKey = knownCategories
                                        .FirstOrDefault(k => string.Equals(k, topLevelKey, StringComparison.OrdinalIgnoreCase));

                                    if (matchedKey != null)
                                    {
                                        // Find the broken section in the JSON text, e.g. "Course" : [ ... ],
                                        var brokenSectionToken = $"\"{matchedKey}\":";
                                        // The search token is the quoted key immediately followed
                                        // by a colon, matched case-insensitively at its first
                                        // occurrence. Text written as "Course" : with a space
                                        // before the colon is not found, and the original error is
                                        // rethrown.
                                        var sectionIndex = assistantResponse.IndexOf(
                                            brokenSectionToken,
                                            StringComparison.OrdinalIgnoreCase);

                                        if (sectionIndex >= 0)
                                        {
                                            Console.WriteLine($"DEBUG - Attempting recovery by replacing broken '{matchedKey}' section with empty array.");

                                            // Cut off everything from the broken section onwards, then safely close the JSON.
                                            var preface = assistantResponse.Substring(0, sectionIndex).TrimEnd();

                                            // Remove any dangling commas at the end of the preface.
                                            while (preface.Length > 0 && preface[preface.Length - 1] == ',')
                                            {
                                                // After the text is cut just before the broken key,
                                                // trailing commas and whitespace are stripped
                                                // repeatedly. This lets a single comma be added back
                                                // cleanly below.
                                                preface = preface.Substring(0, preface.Length - 1).TrimEnd();
                                            }

                                            // If the preface is empty or literally just "{", avoid producing ",\n  \"Course\": [] }" (comma before first key)
                                            bool useLeadingComma = preface.Length > 1 && !preface.Equals("{", StringComparison.Ordinal);
                                            // Rebuilds the object with the broken category as an
                                            // empty array. For example,
                                            // '{"Library":[...],"Course":[broken' becomes
                                            // '{"Library":[...],\n  "Course": []\n}'. Every
                                            // category after the broken one is lost, and if the
                                            // second parse also fails, its JsonException reaches
                                            // the catch below.
                                            assistantResponse = useLeadingComma
                                                ? $"{preface},\n  \"{matchedKey}\": []\n}}"
                                                : $"{preface}\n  \"{matchedKey}\": []\n}}";

                                            Console.WriteLine($"DEBUG - Assistant Response after '{matchedKey}' section repair (excerpt): {assistantResponse.Length} chars");

                                            // Second attempt – parse the repaired text
                                            recommendedNames = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                                                assistantResponse);
                                        }
                                        else
                                        {
                                            // Couldn't find a clean place to cut – rethrow original error
                                            throw;
                                        }
                                    }
                                    else
                                    {
                                        // Top-level key wasn't one of the known categories – rethrow original error
                                        throw;
                                    }
                                }
                                else
                                {
                                    // No usable top-level key – rethrow original error
                                    throw;
                                }
                            }
                            else
                            {
                                // No path present – rethrow original error
                                throw;
                            }
                        }

                        // The dictionary is null when the reply was the JSON literal null, and
                        // empty when it was {}. Neither case stores anything, saves anything or
                        // sends a notification.
                        if (recommendedNames == null || recommendedNames.Count == 0)
                        {
                            Console.WriteLine("DEBUG - Parsed recommendedNames dictionary is empty after recovery attempts.");
                            return Json(new { success = false, message = "Failed to parse generated content names." });
                        }

                        // Check if MOOC providers were selected - defer notification until MOOC job completes
                        var sessionID = HttpContext.Session.GetString("SessionID");
                        // MOOC data already generated for this session is read before anything is
                        // saved. It is merged into the notification and decides whether the
                        // notification is deferred.
                        var moocGeneratedData = GetMoocGeneratedDataForNotification();
                        var selectedMoocProvidersJson = HttpContext.Session.GetString("SelectedMOOCProviders");
                        // MOOC providers count as selected only if the session string is non-blank
                        // and deserializes to a non-empty list of strings. A parse failure is
                        // treated as none selected.
                        bool hasMoocProviders = !string.IsNullOrWhiteSpace(selectedMoocProvidersJson);
                        if (hasMoocProviders)
                        {
                            try
                            {
                                var moocProviders = System.Text.Json.JsonSerializer.Deserialize<List<string>>(selectedMoocProvidersJson);
                                hasMoocProviders = moocProviders != null && moocProviders.Count > 0;
                            }
                            catch { hasMoocProviders = false; }
                        }

                        // Store for later retrieval
                        HttpContext.Session.SetString("RecommendedContentNames", assistantResponse);
                        // Both session keys receive the same text, which is the repaired text when
                        // repair ran. ContentRecommendationsPersisted is set to "pending" at the
                        // same time.
                        HttpContext.Session.SetString("ContentRecommendations", assistantResponse);
                        HttpContext.Session.SetString("ContentRecommendationsPersisted", "pending");

                        // Clear cached platform name so next fetch reflects the updated one
                        if (!string.IsNullOrWhiteSpace(sessionID))
                        {
                            // Storing an empty PlatformNameResponse under this session ID replaces
                            // whatever platform names were cached for it.
                            PlatformNameCache.StorePlatformNames(sessionID, new PlatformNameResponse());
                        }

                        // Save to database
                        if (!string.IsNullOrEmpty(userEmail))
                        {
                            // userEmail was checked as non-empty earlier, so this save is
                            // attempted on every path that reaches it.
                            await SaveRecommendedNamesToDatabase(recommendedNames, userEmail);
                        }
                        else
                        {
                            Console.WriteLine("DEBUG - Cannot save recommended names: No UserEmailID available");
                        }

                        // Converts the parsed categories into per-category lists. These are cached
                        // by session ID and saved below, and the count check further down sums
                        // their lengths.
                        var recommendationsDict = BuildContentRecommendationsFromRecommendedNames(recommendedNames);

                        if (!string.IsNullOrWhiteSpace(sessionID))
                        {
                            PlatformNameCache.StoreContentRecommendations(sessionID, recommendationsDict);
                        }

                        // Save to GEN_DomainObjectRecommendation table for library, learning paths, courses, assessments, classroom training
                        var sessionIDForDomainObject = HttpContext.Session.GetString("SessionID") ?? sessionID;
                        bool mainContentSaveSucceeded = false;
                        if (!string.IsNullOrEmpty(userEmail) && !string.IsNullOrEmpty(sessionIDForDomainObject))
                        {
                            // The save runs only when both email and session ID are present.
                            // Otherwise mainContentSaveSucceeded stays false.
                            mainContentSaveSucceeded = await SaveAllContentRecommendationsToDatabaseWithParams(userEmail, sessionIDForDomainObject, recommendationsDict, _context);
                        }
                        if (!mainContentSaveSucceeded)
                        {
                            // The warning is logged only when there were items to save. An empty
                            // result fails the save silently.
                            var totalMainCount = recommendationsDict != null
                                ? recommendationsDict.Values.Sum(l => l?.Count ?? 0)
                                : 0;
                            if (totalMainCount > 0)
                            {
                                Console.WriteLine("[GenerateRecommendedNames] Main content save to GEN_DomainObjectRecommendation failed or skipped - success email will not be sent.");
                            }
                        }

                        if (!mainContentSaveSucceeded)
                        {
                            // When the main save failed or was skipped, the client still receives
                            // the names with success true. No success notification is sent, no
                            // deferred state is stored, and the AI_TIMER success line is not
                            // logged.
                            return Json(new { success = true, recommendedNames });
                        }

                        // Prepare structured data for notification (similar to platform name, logo, banner)
                        var generatedData = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                        int totalItemsCount = 0;

                        if (recommendedNames != null)
                        {
                            foreach (var kvp in recommendedNames)
                            {
                                var values = new List<string>();
                                // Only array-valued categories are read, and within them only
                                // non-blank string elements, trimmed. For example, ["a", 3, " "]
                                // contributes just "a". A category left with no items is omitted
                                // from generatedData.
                                if (kvp.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
                                {
                                    foreach (var element in kvp.Value.EnumerateArray())
                                    {
                                        var str = element.ValueKind == System.Text.Json.JsonValueKind.String ? element.GetString() : null;
                                        if (!string.IsNullOrWhiteSpace(str))
                                        {
                                            values.Add(str.Trim());
                                            totalItemsCount++;
                                        }
                                    }
                                }

                                if (values.Count > 0)
                                {
                                    generatedData[kvp.Key] = values;
                                }
                            }
                        }

                        // Merge with MOOC data if available
                        if (moocGeneratedData != null && moocGeneratedData.Count > 0)
                        {
                            // MOOC lists overwrite any main category of the same name, while the
                            // total still adds their counts. For example, main Course with 5 items
                            // plus MOOC "course" with 3 leaves 3 stored items but a total of 8.
                            foreach (var kvp in moocGeneratedData)
                            {
                                if (kvp.Value != null && kvp.Value.Count > 0)
                                {
                                    generatedData[kvp.Key] = kvp.Value;
                                    totalItemsCount += kvp.Value.Count;
                                }
                            }
                        }

                        // With five main categories of 5 items each and no MOOC data, this reads
                        // "Generated 5 content categories, 25 course/content names total."
                        var summary = $"Generated {generatedData.Count} content categories, {totalItemsCount} course/content names total.";
                        // Replies longer than 5000 characters are cut to their first 5000
                        // characters plus "..." for the notification.
                        var rawResponse = assistantResponse?.Length > 5000
                            ? assistantResponse.Substring(0, 5000) + "..."
                            : assistantResponse;

                        bool notificationDeferred = false;
                        if (hasMoocProviders)
                        {
                            // Defer notification until MOOC job completes - store for unified email
                            if (moocGeneratedData == null || moocGeneratedData.Count == 0)
                            {
                                var (nUserName, nUserEmail, nUserPhone, nOrgName, nOrgUrl, nDomainName, nSenderEmail, nSupport) = GetUserAndOrganizationInfoForNotification();
                                // The pending state is keyed by session ID and carries the main
                                // data, summary, user details and timings. This allows a single
                                // unified email to be sent once the MOOC job finishes.
                                PlatformNameCache.SetPendingUnifiedNotification(sessionID, new PendingUnifiedNotificationState
                                {
                                    MainGeneratedData = generatedData,
                                    MainSummary = summary,
                                    MainRawResponse = rawResponse,
                                    UserName = nUserName,
                                    UserEmail = nUserEmail,
                                    UserPhone = nUserPhone,
                                    OrganizationName = nOrgName,
                                    OrganizationUrl = nOrgUrl,
                                    DomainName = nDomainName,
                                    SenderEmail = nSenderEmail,
                                    SupportEmail = nSupport,
                                    MainContentGenerationTimeMs = sw.ElapsedMilliseconds,
                                    AIStepTimingsMs = GetAndClearAIStepTimingsForEmail()
                                });
                                Console.WriteLine("[GenerateRecommendedNames] Deferred notification until MOOC job completes (unified email).");
                                notificationDeferred = true;
                            }
                        }

                        if (!notificationDeferred)
                        {
                            var (nUserName, nUserEmail, nUserPhone, nOrgName, nOrgUrl, nDomainName, nSenderEmail, nSupport) = GetUserAndOrganizationInfoForNotification();
                            // Sends the success notification without awaiting it, including the
                            // merged category lists, the truncated raw reply and the elapsed time.
                            _openAIFailureNotification.NotifyOpenAIResultAsync(new OpenAINotificationPayload
                            {
                                Context = "GenerateRecommendedNames",
                                Status = OpenAINotificationStatus.Success,
                                Summary = summary,
                                GeneratedData = generatedData,
                                RawAIResponse = rawResponse,
                                UserName = nUserName,
                                UserEmail = nUserEmail,
                                UserPhone = nUserPhone,
                                OrganizationName = nOrgName,
                                OrganizationUrl = nOrgUrl,
                                DomainName = nDomainName,
                                SenderEmail = nSenderEmail,
                                SupportEmail = nSupport,
                                MainContentGenerationTimeMs = sw.ElapsedMilliseconds,
                                AIStepTimingsMs = GetAndClearAIStepTimingsForEmail()
                            });
                        }
                        sw.Stop();
                        Console.WriteLine($"[AI_TIMER] GenerateRecommendedNames (success) {sw.ElapsedMilliseconds} ms");
                        return Json(new { success = true, recommendedNames });
                    }
                    catch (JsonException jsonEx)
                    {
                        // Reached when the second parse fails or when repair rethrows the first
                        // error. Nothing has been stored in session, cache or database at this
                        // point.
                        Console.WriteLine($"DEBUG - JSON Parsing Error (final): {jsonEx.Message}");

                        // Notify DevOps/owner that main content generation JSON parsing failed
                        var (nUserName, nUserEmail, nUserPhone, nOrgName, nOrgUrl, nDomainName, nSenderEmail, nSupport) = GetUserAndOrganizationInfoForNotification();
                        // The failure payload carries any MOOC data generated so far, so the
                        // notification can still show the MOOC results.
                        var notificationPayload = new OpenAINotificationPayload
                        {
                            Context = "GenerateRecommendedNames",
                            Status = OpenAINotificationStatus.Failure,
                            Summary = jsonEx.Message,
                            FailureItems = new List<OpenAIFailureItem>
                            {
                                new OpenAIFailureItem
                                {
                                    Item = "GenerateRecommendedNames",
                                    Reason = jsonEx.Message
                                }
                            },
                            AdditionalInfo = "JSON parse failed after OpenAI response",
                            ExceptionMessage = jsonEx.Message,
                            StackTrace = jsonEx.StackTrace,
                            GeneratedData = GetMoocGeneratedDataForNotification(),
                            UserName = nUserName,
                            UserEmail = nUserEmail,
                            UserPhone = nUserPhone,
                            OrganizationName = nOrgName,
                            OrganizationUrl = nOrgUrl,
                            DomainName = nDomainName,
                            SenderEmail = nSenderEmail,
                            SupportEmail = nSupport
                        };
                        // An empty MOOC dictionary is replaced with null, so the notification
                        // carries no generated data rather than an empty set.
                        if (notificationPayload.GeneratedData == null || notificationPayload.GeneratedData.Count == 0)
                            notificationPayload.GeneratedData = null;
                        sw.Stop();
                        Console.WriteLine($"[AI_TIMER] GenerateRecommendedNames (JSON parse failure) {sw.ElapsedMilliseconds} ms");
                        // Like the other notifier calls, this is not awaited before the reply
                        // returns.
                        _openAIFailureNotification.NotifyOpenAIResultAsync(notificationPayload);
                        
                        return Json(new { success = false, message = "Failed to parse generated content names." });
                    }
                }
                else
                {
                    sw.Stop();
                    Console.WriteLine($"[AI_TIMER] GenerateRecommendedNames (no content) {sw.ElapsedMilliseconds} ms");
                    // Covers a reply with a null envelope or an empty choices list.
                    return Json(new { success = false, message = "No content names were generated." });
                }
            }
            catch (Exception ex)
            {
                // Catches everything not handled inside: network failures, timeouts, envelope
                // parse errors, null message content, and exceptions from saving, caching or
                // notification calls.
                sw.Stop();
                Console.WriteLine($"[AI_TIMER] GenerateRecommendedNames (exception) {sw.ElapsedMilliseconds} ms: {ex.Message}");
                Console.WriteLine($"DEBUG - Exception: {ex.Message}");
                
                // Notify DevOps/owner about OpenAI failure with server/session info
                var (userName, userEmail, userPhone, orgName, orgUrl, domainName, senderEmail, supportEmail) = GetUserAndOrganizationInfoForNotification();
                var failure = new OpenAINotificationPayload
                {
                    Context = "GenerateRecommendedNames",
                    Status = OpenAINotificationStatus.Failure,
                    Summary = ex.Message,
                    FailureItems = new List<OpenAIFailureItem>
                    {
                        new OpenAIFailureItem
                        {
                            Item = "GenerateRecommendedNames",
                            Reason = ex.Message
                        }
                    },
                    ExceptionMessage = ex.Message,
                    StackTrace = ex.StackTrace,
                    GeneratedData = GetMoocGeneratedDataForNotification(),
                    UserName = userName,
                    UserEmail = userEmail,
                    UserPhone = userPhone,
                    OrganizationName = orgName,
                    OrganizationUrl = orgUrl,
                    DomainName = domainName,
                    SenderEmail = senderEmail,
                    SupportEmail = supportEmail
                };
                // As in the parse-failure path, an empty MOOC dictionary becomes null before
                // sending.
                if (failure.GeneratedData == null || failure.GeneratedData.Count == 0)
                    failure.GeneratedData = null;
                _openAIFailureNotification.NotifyOpenAIResultAsync(failure);
                
                // The exception message is passed to the client verbatim after the fixed prefix.
                return Json(new { success = false, message = "An error occurred: " + ex.Message });
            }
        }
    }
}
