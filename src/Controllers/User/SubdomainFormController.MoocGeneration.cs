/*
 * Builds e-learning course recommendations for a content provider and industry by prompting a
 * chat-completions service, then stores them as ordered recommendation rows for a user session.
 * GenerateMOOCCourseRecommendationsInternal sends the prompts, parses the returned JSON array and
 * passes any non-empty result through NormalizeMoocCourseCount, which cuts or pads it to five
 * entries. SaveMOOCCourseRecommendationsToDatabaseWithParams then writes each course through a
 * stored procedure, numbering them in list order. Generation reports every failure as an empty
 * list, while saving rethrows, so the two methods signal errors to their callers in different
 * ways.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using System.Text;
using System.Text.Json;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Data;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Returns up to five recommendations, or an empty list whenever the key is missing, the
        /// call fails, the reply cannot be parsed or it holds no courses. Exceptions are caught at
        /// the outer handler, so callers must treat an empty list as the only failure signal.
        /// </summary>
        private async Task<List<MOOCCourseRecommendation>> GenerateMOOCCourseRecommendationsInternal(MOOCCourseRecommendationRequest request)
        {
            try
            {
                Console.WriteLine($"[GenerateMOOCCourseRecommendationsInternal] Starting for provider: {request.Provider}, industry: {request.Industry}");
                
                // Checked before any prompt is built, so an unconfigured key costs no network
                // call.
                var apiKey = _configuration["OpenAI:ApiKey"];
                if (string.IsNullOrEmpty(apiKey))
                {
                    Console.WriteLine("[GenerateMOOCCourseRecommendationsInternal] OpenAI API key not configured");
                    return new List<MOOCCourseRecommendation>();
                }

                // Create system prompt specific to the MOOC provider
                var systemPrompt = $@"You are an expert in MOOC (Massive Open Online Course) platforms and course recommendations. 
You will receive a content provider name and industry, and you need to recommend specific courses from that provider that would be relevant for that industry.

                **IMPORTANT FORMATTING RULES:**
                1. Return ONLY a JSON array of course objects
                2. Each course object must have these exact keys: 'CourseName', 'CourseDescription', 'CourseCategory', 'TopicName', 'LaunchUrl'
                3. Provide 3-5 course recommendations
                4. LaunchUrl should be a REAL, existing URL that actually works on the platform
                5. Course names should be specific and realistic for the platform
                6. Course descriptions should be detailed and explain what students will learn
                7. Course categories should be the main skill area or subject
                8. Topic names should be specific to the technology or concept being taught
                9. For Coursera: Use /learn/ for individual courses, /courses/ for course listings, or /specializations/ for specializations

                **URL FORMATS BY PROVIDER (use REAL, existing URLs):**
                - Udemy: https://www.udemy.com/course/[real-course-slug]/
                - Coursera: https://www.coursera.org/learn/[real-course-slug] OR https://www.coursera.org/courses/[real-course-slug] OR https://www.coursera.org/specializations/[real-course-slug]
                - LinkedIn Learning: https://www.linkedin.com/learning/[real-course-slug]
                - Pluralsight: https://www.pluralsight.com/courses/[real-course-slug]
                - Go1: https://go1.com/course/[real-course-slug]
                - HBR: https://hbr.org/[real-article-slug]
                - Percipio: https://percipio.com/course/[real-course-slug]
                - Zobble Library: https://zobble.com/course/[real-course-slug]

**EXAMPLE RESPONSE:**
[
  {{
    ""CourseName"": ""Python Essential Training"",
    ""CourseDescription"": ""Learn the fundamentals of Python programming including variables, data types, control structures, functions, and object-oriented programming. Perfect for beginners who want to start their programming journey."",
    ""CourseCategory"": ""Programming"",
    ""TopicName"": ""Python Programming"",
    ""LaunchUrl"": ""https://www.linkedin.com/learning/python-essential-training""
  }},
  {{
    ""CourseName"": ""Machine Learning Fundamentals"",
    ""CourseDescription"": ""Introduction to machine learning concepts, algorithms, and practical applications. Covers supervised and unsupervised learning, data preprocessing, and model evaluation techniques."",
    ""CourseCategory"": ""Data Science"",
    ""TopicName"": ""Machine Learning"",
    ""LaunchUrl"": ""https://www.coursera.org/learn/machine-learning""
  }}
]";

                // Asks for exactly five courses, while the system prompt allows three to five; the
                // normalisation step below evens out whatever count actually comes back.
                var userPrompt = $@"Content Provider: {request.Provider}
Industry: {request.Industry}

Please recommend exactly 5 specific courses from {request.Provider} that would be most relevant for professionals in the {request.Industry} industry. 
Focus on practical, high-value courses that would help professionals advance their careers in this field.

Return the response as a JSON array with the exact format specified in the system prompt.";

                Console.WriteLine($"[GenerateMOOCCourseRecommendationsInternal] OpenAI Request: {userPrompt}");

                // Anonymous object serialised with its lower-case member names, which become the
                // request body's field names, such as max_tokens; renaming a member changes the
                // JSON sent.
                var requestData = new
                {
                    model = "gpt-4o",
                    messages = new[]
                    {
                        new { role = "system", content = systemPrompt },
                        new { role = "user", content = userPrompt }
                    },
                    temperature = 0.7,
                    max_tokens = 1000
                };

                var jsonContent = JsonSerializer.Serialize(requestData);
                var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                // A timeout or network error here surfaces as an exception and ends in the outer
                // catch's empty list.
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(120);
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");

                // The endpoint comes from configuration, not from a constant, so a missing
                // ChatCompletionsUrl setting fails at call time and is handled like any other
                // exception.
                var response = await httpClient.PostAsync(_configuration["OpenAI:ChatCompletionsUrl"], content);
                Console.WriteLine($"[GenerateMOOCCourseRecommendationsInternal] OpenAI API Status Code: {response.StatusCode}");

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"[GenerateMOOCCourseRecommendationsInternal] OpenAI API Response: {responseContent}");
                    
                    var openAIResponse = JsonSerializer.Deserialize<OpenAIResponse>(responseContent);

                    // The null-conditional chain makes the comparison false when the response or
                    // its Choices list is null, so those cases fall through to the empty result.
                    // Only the first choice is used.
                    if (openAIResponse?.Choices?.Count > 0)
                    {
                        // A null message or content throws here and is caught by the outer
                        // handler, not by the inner JSON catch.
                        var assistantMessage = openAIResponse.Choices[0].Message.Content.Trim();
                        Console.WriteLine($"[GenerateMOOCCourseRecommendationsInternal] Assistant Response: {assistantMessage}");

                        try
                        {
                            // Handle markdown code blocks that OpenAI sometimes returns
                            if (assistantMessage.StartsWith("```json") || assistantMessage.StartsWith("```"))
                            {
                                // Removes every fence marker in the text, not only the leading and
                                // trailing ones, so a reply like ```json [ ... ] ``` becomes the
                                // bare array.
                                assistantMessage = assistantMessage.Replace("```json", "").Replace("```", "").Trim();
                            }
                            
                            // Text that is not a JSON array of course objects raises
                            // JsonException, which the inner catch logs before the method returns
                            // an empty list.
                            var recommendations = JsonSerializer.Deserialize<List<MOOCCourseRecommendation>>(assistantMessage);
                            // An empty array skips normalisation, so no placeholder courses are
                            // made when the model returns nothing.
                            if (recommendations != null && recommendations.Count > 0)
                            {
                                // For example, three returned courses with one blank name leave
                                // two kept entries, and three placeholders numbered 3 to 5 are
                                // added.
                                var normalized = NormalizeMoocCourseCount(
                                    recommendations,
                                    request.Provider,
                                    request.Industry,
                                    5);
                                Console.WriteLine($"[GenerateMOOCCourseRecommendationsInternal] Successfully generated {normalized.Count} course recommendations");
                                return normalized;
                            }
                        }
                        catch (JsonException jsonEx)
                        {
                            Console.WriteLine($"[GenerateMOOCCourseRecommendationsInternal] JSON Parsing Error: {jsonEx.Message}");
                        }
                    }
                }
                else
                {
                    var errorResponse = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"[GenerateMOOCCourseRecommendationsInternal] OpenAI API Error: {errorResponse}");
                    
                    // Notify about OpenAI API failure
                    _ = _openAIFailureNotification.NotifyOpenAIFailureAsync(
                        "GenerateMOOCCourseRecommendationsInternal",
                        errorResponse,
                        null,
                        null,
                        response.StatusCode.ToString()
                    );
                }

                return new List<MOOCCourseRecommendation>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GenerateMOOCCourseRecommendationsInternal] Exception: {ex.Message}");
                return new List<MOOCCourseRecommendation>();
            }
        }

        /// <summary>
        /// Produces exactly targetCount entries. It drops null items and items whose name is blank,
        /// keeps the first targetCount of the rest in order, then appends placeholder courses until
        /// the count is reached. A null input is treated as an empty list.
        /// </summary>
        private List<MOOCCourseRecommendation> NormalizeMoocCourseCount(
            List<MOOCCourseRecommendation> courses,
            string? provider,
            string? industry,
            int targetCount)
        {
            if (courses == null)
            {
                courses = new List<MOOCCourseRecommendation>();
            }

            var normalized = courses
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.CourseName))
                .Take(targetCount)
                .ToList();

            // Placeholder category and topic are copied from the first kept course, or from the
            // first raw entry if none were kept. Only null values fall back to the defaults, so an
            // empty category is copied as is.
            var fallback = normalized.FirstOrDefault() ?? courses.FirstOrDefault();
            var fallbackCategory = fallback?.CourseCategory ?? "Professional Skills";
            var fallbackTopic = fallback?.TopicName ?? "Applied Learning";
            // For example, provider "Data Academy" gives slug "data-academy", so the fourth
            // placeholder's URL is built from "data-academy-spotlight-4". Only spaces are
            // replaced; other characters pass through.
            var providerSlug = string.IsNullOrWhiteSpace(provider)
                ? "mooc-provider"
                : provider.ToLowerInvariant().Replace(" ", "-");
            var industryLabel = string.IsNullOrWhiteSpace(industry) ? "cross-industry" : industry;

            while (normalized.Count < targetCount)
            {
                // One-based and continuing after the kept courses, so with two kept entries the
                // placeholders are numbered 3, 4 and 5.
                var index = normalized.Count + 1;

                normalized.Add(new MOOCCourseRecommendation
                {
                    CourseName = $"{(string.IsNullOrWhiteSpace(provider) ? "Featured" : provider)} Spotlight Course {index}",
                    CourseDescription = $"Curated learning experience #{index} tailored for {industryLabel} professionals.",
                    CourseCategory = fallbackCategory,
                    TopicName = fallbackTopic,
                    LaunchUrl = BuildFallbackContentUrl("course", $"{providerSlug}-spotlight-{index}")
                });
            }

            return normalized;
        }

        /// <summary>
        /// Writes one row per course through the stored procedure. A failure on one course does not
        /// stop the rest; failures are counted and reported together at the end. A missing email or
        /// an empty or null list returns silently without throwing.
        /// </summary>
        private async Task SaveMOOCCourseRecommendationsToDatabaseWithParams(List<MOOCCourseRecommendation> recommendations, string provider, string userEmail, string sessionId, AppDbContext context)
        {
            try
            {
                if (string.IsNullOrEmpty(userEmail) || recommendations == null || recommendations.Count == 0)
                {
                    Console.WriteLine($"[SaveMOOCCourseRecommendationsWithParams] Cannot save: userEmail={userEmail}, recommendations count={recommendations?.Count ?? 0}");
                    return;
                }

                Console.WriteLine($"[SaveMOOCCourseRecommendationsWithParams] Saving {recommendations.Count} MOOC recommendations for provider: {provider}, user: {userEmail}");

                var spExecutor = new StoredProcedureExecutor(context);
                Console.WriteLine("[SaveMOOCCourseRecommendationsWithParams] SessionID being sent to SP: '" + sessionId + "'");

                // Awaited once, before any course row is written.
                await EnsureAIContentStepExistsAsync(userEmail, sessionId, context);

                int failedCount = 0;
                for (int i = 0; i < recommendations.Count; i++)
                {
                    var course = recommendations[i];
                    
                    try
                    {
                        // Normalize provider to first token
                        var providerForStorage = (provider ?? string.Empty).Trim();
                        var firstSpaceIndex = providerForStorage.IndexOf(' ');
                        if (firstSpaceIndex > 0) providerForStorage = providerForStorage.Substring(0, firstSpaceIndex);

                        // Resolve cached course image
                        var courseImage = FindCourseImageInCachedRecommendations(
                            sessionId,
                            course.CourseName,
                            providerForStorage);

                        var parameters = new[]
                        {
                            new SqlParameter("@UserSessionID", sessionId ?? ""),
                            new SqlParameter("@StepName", AiContentStepName),
                            new SqlParameter("@ObjectType", "Elearn"),
                            new SqlParameter("@TopicName", course.TopicName ?? ""),
                            new SqlParameter("@CategoryName", course.CourseCategory ?? ""),
                            new SqlParameter("@TrainingName", ""),
                            new SqlParameter("@ObjectName", course.CourseName ?? ""),
                            new SqlParameter("@ObjectImage", courseImage ?? string.Empty),
                            new SqlParameter("@ObjectDescription", course.CourseDescription ?? ""),
                            new SqlParameter("@Sequence", i + 1),
                            new SqlParameter("@Extra", course.LaunchUrl ?? ""),
                            new SqlParameter("@Extra1", providerForStorage)
                        };

                        Console.WriteLine($"[SaveMOOCCourseRecommendationsWithParams] Calling SP with UserSessionID: '{sessionId}', StepName: '{AiContentStepName}', ObjectType: 'Elearn', Extra1 (Provider): '{providerForStorage}', Sequence: {i + 1}");
                        await spExecutor.ExecuteNonQueryAsync("[API].[AddModifyDomainObjectRecommendation]", parameters);
                        Console.WriteLine($"[SaveMOOCCourseRecommendationsWithParams] Saved course {i + 1}: {course.CourseName}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[SaveMOOCCourseRecommendationsWithParams] Error saving course {i + 1}: {ex.Message}");
                        // Counted instead of rethrown so the remaining courses still get their
                        // chance to save.
                        failedCount++;
                    }
                }

                // The caller learns of courses that were not saved
                if (failedCount > 0)
                {
                    // For example, one failure out of five throws "1 of 5 MOOC course
                    // recommendations were not saved" after all five attempts have run.
                    throw new InvalidOperationException($"{failedCount} of {recommendations.Count} MOOC course recommendations were not saved");
                }
                Console.WriteLine($"[SaveMOOCCourseRecommendationsWithParams] All MOOC course recommendations saved successfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SaveMOOCCourseRecommendationsWithParams] Error: {ex.Message}");
                // Rethrows after logging, so both the partial-failure exception and any error from
                // the setup steps reach the caller unchanged.
                throw;
            }
        }
    }
}
