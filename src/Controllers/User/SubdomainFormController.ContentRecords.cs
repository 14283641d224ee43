/*
 * Turns dynamic form steps and " ~ "-delimited content recommendation strings into typed content
 * records for the subdomain form. Helpers read checkbox-style fields into use-case and feature
 * lists. Other helpers fill gaps in the recommendation dictionary, such as deriving classroom
 * items from courses and padding types to their slot limits with baseline content.
 * BuildOrderedRecordsFromRaw is the main path: it parses every string with BuildContentItemRecord,
 * queues the records by mapped type, and walks OrderedContentSlots to emit records in slot order.
 * Slots with no queued records are filled from templates or generated defaults. Learning-path
 * records finally take their step names from the Elearn records.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using System.Collections.Concurrent;
using SubdomainPlatform.Controllers.Base;
using SubdomainPlatform.Models;
using SubdomainPlatform.Models.User;
using SubdomainPlatform.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Text.Json;
using System.Threading.Tasks;

namespace SubdomainPlatform.Controllers.User
{
    public partial class SubdomainFormController : BaseController
    {
        /// <summary>
        /// Returns the value of the first field in steps[index] whose name matches fieldName,
        /// ignoring case. A null array, an index outside 0..Length-1, a null step, null Fields or
        /// no match all give an empty string rather than null.
        /// </summary>
        private static string ResolveFieldValue(DynamicStepModel[] steps, int index, string fieldName)
        {
            if (steps == null || index < 0 || index >= steps.Length)
            {
                return string.Empty;
            }

            var field = steps[index]?.Fields?.FirstOrDefault(f =>
                f != null && string.Equals(f.Name, fieldName, StringComparison.OrdinalIgnoreCase));

            return field?.Value ?? string.Empty;
        }

        /// <summary>
        /// Step fields are treated as checkboxes whose value is "true" when ticked, plus one
        /// free-text field named "Others". Items are appended to destination, which the caller
        /// owns, and existing entries are neither cleared nor de-duplicated.
        /// </summary>
        private static void PopulateUseCasesFromStep(DynamicStepModel step, List<string> destination)
        {
            if (step?.Fields == null || destination == null)
            {
                return;
            }

            foreach (var field in step.Fields)
            {
                if (field == null)
                {
                    continue;
                }

                if (string.Equals(field.Name, "Others", StringComparison.OrdinalIgnoreCase))
                {
                    // "Others" adds its typed text, but a bare "true" (ticked with no text) or a
                    // blank value adds nothing.
                    if (!string.IsNullOrWhiteSpace(field.Value) && !string.Equals(field.Value, "true", StringComparison.OrdinalIgnoreCase))
                    {
                        destination.Add(field.Value);
                    }
                    continue;
                }

                if (string.Equals(field.Value, "true", StringComparison.OrdinalIgnoreCase))
                {
                    // A ticked field contributes its name, with "Traning" replaced. For example
                    // "ClassroomTraning" becomes "Classroom Training". A null name adds an empty
                    // string.
                    var normalizedLabel = (field.Name ?? string.Empty).Replace("Traning", " Training");
                    destination.Add(normalizedLabel);
                }
            }
        }

        /// <summary>
        /// Appends one entry per field whose value is "true", ignoring case. The label is used if
        /// present, otherwise the name, and a field with both blank adds nothing.
        /// </summary>
        private static void PopulateSelectedFeatures(DynamicStepModel step, List<string> destination)
        {
            if (step?.Fields == null || destination == null)
            {
                return;
            }

            foreach (var field in step.Fields)
            {
                if (field == null || !string.Equals(field.Value, "true", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var label = !string.IsNullOrWhiteSpace(field.Label) ? field.Label : field.Name;
                if (!string.IsNullOrWhiteSpace(label))
                {
                    destination.Add(label);
                }
            }
        }
        /// <summary>
        /// Fills ClassroomTraining from the Course list only when ClassroomTraining is absent or
        /// empty and at least one course exists. The dictionary is changed in place, and an
        /// existing classroom list is never overwritten.
        /// </summary>
        private void PopulateClassroomFromCoursesIfMissing(Dictionary<string, List<string>> recommendations)
        {
            if (recommendations == null)
            {
                return;
            }

            // If ClassroomTraining already exists, skip
            if (recommendations.TryGetValue("ClassroomTraining", out var existingClassrooms) && 
                existingClassrooms != null && existingClassrooms.Count > 0)
            {
                return;
            }

            // Get existing Course recommendations
            if (!recommendations.TryGetValue("Course", out var courses) || courses == null || courses.Count == 0)
            {
                return;
            }

            // Convert Courses to Classroom format based on existing Course recommendations
            var classroomRecommendations = new List<string>();
            int classroomLimit = GetSlotLimitForContentType("ClassroomTraining");
            
            // The limit counts non-blank course strings before the segment check below, so a
            // skipped malformed course still uses up one classroom slot.
            foreach (var courseItem in courses.Where(c => !string.IsNullOrWhiteSpace(c)).Take(classroomLimit))
            {
                var courseParts = courseItem.Split(new[] { " ~ " }, StringSplitOptions.None);
                // Strings with fewer than two segments have no name and are skipped. Missing later
                // segments read as empty through ElementAtOrDefault.
                if (courseParts.Length >= 2)
                {
                    // Course format: Topic ~ Name ~ Category ~ Thumbnail ~ Description ~ URL
                    // Classroom format: Topic ~ Category ~ TrainingName ~ Description ~ URL
                    var topic = courseParts.ElementAtOrDefault(0) ?? string.Empty;
                    var name = courseParts.ElementAtOrDefault(1) ?? string.Empty;
                    var category = courseParts.ElementAtOrDefault(2) ?? string.Empty;
                    var description = courseParts.ElementAtOrDefault(4) ?? string.Empty;
                    
                    // Create classroom version with generic training name based on course name
                    var trainingName = string.IsNullOrWhiteSpace(name) ? "Instructor-led Workshop" : $"{name} - Classroom Workshop";
                    // Example: "Cloud ~ Azure Basics ~ IT ~ img ~ Learn Azure ~ url" becomes
                    // "Cloud ~ IT ~ Azure Basics - Classroom Workshop ~ Instructor-led deep-dive
                    // based on: Learn Azure ~ " with an empty launch URL. The course URL and
                    // thumbnail are dropped.
                    var classroomDescription = !string.IsNullOrWhiteSpace(description) 
                        ? $"Instructor-led deep-dive based on: {description}"
                        : $"Instructor-led workshop expanding on \"{name}\".";
                    
                    var classroomEntry = BuildClassroomEntry(topic, category, trainingName, classroomDescription, string.Empty);
                    classroomRecommendations.Add(classroomEntry);
                }
            }

            // If every course was skipped, the dictionary is left unchanged rather than given an
            // empty classroom list.
            if (classroomRecommendations.Count > 0)
            {
                recommendations["ClassroomTraining"] = classroomRecommendations;
                Console.WriteLine($"[PopulateClassroomFromCourses] Generated {classroomRecommendations.Count} classroom items from Course recommendations");
            }
        }


        /// <summary>
        /// Always yields exactly six segments in the order topic, name, category, thumbnail,
        /// description, launch URL, with nulls written as empty strings. This keeps positions fixed
        /// for BuildContentItemRecord's index-based reads. A value that itself contains " ~ " would
        /// split into extra segments when read back.
        /// </summary>
        private static string BuildStandardContentEntry(string topic, string name, string category, string thumbnail, string description, string launchUrl)
        {
            return string.Join(" ~ ", new[]
            {
                topic ?? string.Empty,
                name ?? string.Empty,
                category ?? string.Empty,
                thumbnail ?? string.Empty,
                description ?? string.Empty,
                launchUrl ?? string.Empty
            });
        }

        /// <summary>
        /// Classroom layout has five segments and puts category before name: topic, category, name,
        /// description, launch URL. BuildContentItemRecord's ClassroomTraining branch reads
        /// positions 1, 2 and 3 according to this order.
        /// </summary>
        private static string BuildClassroomEntry(string topic, string category, string name, string description, string launchUrl)
        {
            return string.Join(" ~ ", new[]
            {
                topic ?? string.Empty,
                category ?? string.Empty,
                name ?? string.Empty,
                description ?? string.Empty,
                launchUrl ?? string.Empty
            });
        }

        /// <summary>
        /// For each type in the baseline set, an absent, null or empty list is replaced by up to
        /// slot-limit baseline items. A shorter list is padded, and a list already at or above its
        /// limit is left alone. Types that exist only in recommendations are not touched.
        /// </summary>
        private void EnsureBaselineContentTypes(Dictionary<string, List<string>> recommendations, FallbackContentContext context = null)
        {
            if (recommendations == null)
            {
                return;
            }

            var baseline = BuildBaselineContentRecommendations(context);
            foreach (var pair in baseline)
            {
                var typeKey = pair.Key;
                var slotLimit = GetSlotLimitForContentType(typeKey);

                if (!recommendations.ContainsKey(typeKey) || recommendations[typeKey] == null || recommendations[typeKey].Count == 0)
                {
                    recommendations[typeKey] = new List<string>(pair.Value.Take(slotLimit));
                }
                else if (recommendations[typeKey].Count < slotLimit)
                {
                    // Pad with baseline to ensure all slots are filled
                    var currentCount = recommendations[typeKey].Count;
                    // Example: limit 5 with 2 existing items adds the first 3 baseline items.
                    // These may repeat entries already present, because nothing is de-duplicated.
                    var needed = slotLimit - currentCount;
                    var additional = pair.Value.Take(needed).ToList();
                    recommendations[typeKey].AddRange(additional);
                    Console.WriteLine($"[EnsureBaselineContentTypes] Added {needed} baseline items to {typeKey} (had {currentCount}, now {recommendations[typeKey].Count})");
                }
            }
        }

        /// <summary>
        /// Parses one split recommendation string into a record. Two views of the segments are
        /// used. normalizedParts drops blanks, trims, and shrinks as values are consumed, so each
        /// Take call returns the next unused text or URL part. OriginalPart reads the raw array by
        /// fixed position. Returns null for null or empty input, or when every part is blank.
        /// </summary>
        private ContentItemRecord BuildContentItemRecord(string contentType, string[] parts)
        {
            if (parts == null || parts.Length == 0)
            {
                return null;
            }

            var normalizedParts = NormalizeParts(parts)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim())
                .ToList();

            // Removes the first matching part from the list and returns it, so later calls never
            // reuse the same value. If nothing matches it returns an empty string.
            string Take(Predicate<string> predicate)
            {
                var index = normalizedParts.FindIndex(predicate);
                if (index < 0)
                {
                    return string.Empty;
                }

                var value = normalizedParts[index];
                normalizedParts.RemoveAt(index);
                return value;
            }

            string TakeText()
            {
                return Take(part => !LooksLikeUrl(part));
            }

            string TakeMedia()
            {
                return Take(part => LooksLikeUrl(part));
            }

            string TakeAny()
            {
                return Take(_ => true);
            }

            string OriginalPart(int index)
            {
                return SafePart(parts, index);
            }

            // Checked after the local functions are declared but before any of them run. A string
            // made only of blanks yields no record.
            if (normalizedParts.Count == 0)
            {
                return null;
            }

            var typeToken = (contentType ?? string.Empty).Trim();

            // The first non-URL part becomes the topic for every type, so the per-type branches
            // below start from the second text part.
            var record = new ContentItemRecord
            {
                OriginalType = typeToken,
                TopicName = TakeText()
            };

            // Matching is exact and case-sensitive on the trimmed type token. Each branch also
            // sets MappedObjectType, which BuildRecordQueues uses as the queue key, so Course is
            // filed under Elearn, LP under LearningPath and ClassroomTraining under Classroom.
            switch (typeToken)
            {
                case "Library":
                    record.ObjectName = TakeText();
                    record.CategoryName = TakeText();
                    // The image is preferred at the thumbnail position 3 of the standard layout.
                    // Otherwise the first usable image from position 3 onward is taken.
                    var libraryImage = OriginalPart(3);
                    if (IsUsableImageUrl(libraryImage))
                    {
                        record.ObjectImage = libraryImage;
                        Console.WriteLine($"[BuildContentItemRecord] Library '{record.ObjectName}': Using image from index 3: {libraryImage}");
                    }
                    else
                    {
                        // Only positions 3 and later are searched, so the name or category segment
                        // is never picked as an image.
                        record.ObjectImage = parts.Skip(3).FirstOrDefault(IsUsableImageUrl) ?? string.Empty;
                        Console.WriteLine($"[BuildContentItemRecord] Library '{record.ObjectName}': Image from index 3 was invalid ('{libraryImage}'), found alternative: '{record.ObjectImage}'");
                    }
                    // Removing the image URL keeps the TakeMedia call below from returning the
                    // thumbnail as the launch link.
                    if (LooksLikeUrl(libraryImage)) normalizedParts.Remove(libraryImage);
                    // The description is read positionally from index 4. It is not removed from
                    // normalizedParts, so later TakeText fallbacks can still see it.
                    var libraryDescCandidate = OriginalPart(4);
                    if (!string.IsNullOrWhiteSpace(libraryDescCandidate) && !LooksLikeUrl(libraryDescCandidate))
                    {
                        record.ObjectDescription = libraryDescCandidate;
                    }
                    else
                    {
                        record.ObjectDescription = TakeText();
                    }
                    record.Extra1Value = "normalLibrary";
                    record.MappedObjectType = "Library";
                    record.ExtraValue = TakeMedia();
                    break;
                case "Course":
                    record.ObjectName = TakeText();
                    record.CategoryName = TakeText();
                    var courseImage = OriginalPart(3);
                    if (IsUsableImageUrl(courseImage))
                    {
                        record.ObjectImage = courseImage;
                        Console.WriteLine($"[BuildContentItemRecord] Course '{record.ObjectName}': Using image from index 3: {courseImage}");
                    }
                    else
                    {
                        record.ObjectImage = parts.Skip(3).FirstOrDefault(IsUsableImageUrl) ?? string.Empty;
                        Console.WriteLine($"[BuildContentItemRecord] Course '{record.ObjectName}': Image from index 3 was invalid ('{courseImage}'), found alternative: '{record.ObjectImage}'");
                    }
                    if (LooksLikeUrl(courseImage)) normalizedParts.Remove(courseImage);
                    var courseDescCandidate = OriginalPart(4);
                    if (!string.IsNullOrWhiteSpace(courseDescCandidate) && !LooksLikeUrl(courseDescCandidate))
                    {
                        record.ObjectDescription = courseDescCandidate;
                    }
                    else
                    {
                        record.ObjectDescription = TakeText();
                    }
                    record.ExtraValue = TakeMedia();
                    // Index 6 is one past the six standard fields, so a course string only carries
                    // its own provider value when it has a seventh segment. Otherwise it becomes
                    // "normalCourse".
                    var moocProvider = SafePart(parts, 6);
                    record.Extra1Value = string.IsNullOrWhiteSpace(moocProvider) ? "normalCourse" : moocProvider;
                    record.MappedObjectType = "Elearn";
                    break;
                // Unlike Library and Course, the LP image URL is not removed from normalizedParts.
                // This does not affect ExtraValue, because it is set empty here and later
                // overwritten with step names in ApplyLearningPathStepNamesFromElearn.
                case "LP":
                    record.ObjectName = TakeText();
                    record.CategoryName = TakeText();
                    var lpImage = OriginalPart(3);
                    if (IsUsableImageUrl(lpImage))
                    {
                        record.ObjectImage = lpImage;
                        Console.WriteLine($"[BuildContentItemRecord] LP '{record.ObjectName}': Using image from index 3: {lpImage}");
                    }
                    else
                    {
                        record.ObjectImage = parts.Skip(3).FirstOrDefault(IsUsableImageUrl) ?? string.Empty;
                        Console.WriteLine($"[BuildContentItemRecord] LP '{record.ObjectName}': Image from index 3 was invalid ('{lpImage}'), found alternative: '{record.ObjectImage}'");
                    }
                    var lpDescCandidate = OriginalPart(4);
                    if (!string.IsNullOrWhiteSpace(lpDescCandidate) && !LooksLikeUrl(lpDescCandidate))
                    {
                        record.ObjectDescription = lpDescCandidate;
                    }
                    else
                    {
                        record.ObjectDescription = TakeText();
                    }
                    record.Extra1Value = "normalLP";
                    record.MappedObjectType = "LearningPath";
                    record.ExtraValue = string.Empty;
                    break;
                case "Assessment":
                    record.ObjectName = TakeText();
                    record.CategoryName = TakeText();
                    var assessmentImage = OriginalPart(3);
                    if (IsUsableImageUrl(assessmentImage))
                    {
                        record.ObjectImage = assessmentImage;
                        Console.WriteLine($"[BuildContentItemRecord] Assessment '{record.ObjectName}': Using image from index 3: {assessmentImage}");
                    }
                    else
                    {
                        record.ObjectImage = parts.Skip(3).FirstOrDefault(IsUsableImageUrl) ?? string.Empty;
                        Console.WriteLine($"[BuildContentItemRecord] Assessment '{record.ObjectName}': Image from index 3 was invalid ('{assessmentImage}'), found alternative: '{record.ObjectImage}'");
                    }
                    var assessmentDescCandidate = OriginalPart(4);
                    if (!string.IsNullOrWhiteSpace(assessmentDescCandidate) && !LooksLikeUrl(assessmentDescCandidate))
                    {
                        record.ObjectDescription = assessmentDescCandidate;
                    }
                    else
                    {
                        record.ObjectDescription = TakeText();
                    }
                    record.Extra1Value = "normalAssessment";
                    record.MappedObjectType = "Assessment";
                    record.ExtraValue = TakeMedia();
                    break;
                // Reads the five-segment classroom layout built by BuildClassroomEntry: topic,
                // category, name, description, URL. The category is taken from position 1 and
                // removed from normalizedParts so that TakeText cannot return it again.
                case "ClassroomTraining":
                    var classroomProviderToken = OriginalPart(1);
                    if (!string.IsNullOrWhiteSpace(classroomProviderToken))
                    {
                        record.CategoryName = classroomProviderToken;
                        normalizedParts.Remove(classroomProviderToken);
                    }
                    else
                    {
                        record.CategoryName = TakeText();
                    }
                    // TopicName has already consumed the first text part and the category is
                    // removed above, so TakeText below returns the training name.
                    record.TrainingName = string.IsNullOrWhiteSpace(record.TopicName) ? OriginalPart(2) ?? string.Empty : record.TopicName;
                    var classroomName = TakeText();
                    if (!string.IsNullOrWhiteSpace(classroomName))
                    {
                        record.ObjectName = classroomName;
                    }
                    // In the classroom layout the description sits at position 3, one earlier than
                    // in the six-segment layout.
                    var classroomDesc = OriginalPart(3);
                    if (!string.IsNullOrWhiteSpace(classroomDesc) && !LooksLikeUrl(classroomDesc))
                    {
                        record.ObjectDescription = classroomDesc;
                    }
                    else
                    {
                        record.ObjectDescription = TakeText();
                    }
                    // Classroom records never carry an image; the block after the switch clears it
                    // again.
                    record.ObjectImage = string.Empty;
                    record.Extra1Value = "normalClassroomTraining";
                    record.MappedObjectType = "Classroom";
                    record.ExtraValue = TakeMedia();
                    break;
                // Unknown types keep their own token as mapped type and are parsed purely by kind,
                // in the order text, text, URL, text, URL.
                default:
                    record.ObjectName = TakeText();
                    record.CategoryName = TakeText();
                    record.ObjectImage = TakeMedia();
                    record.ObjectDescription = TakeText();
                    record.Extra1Value = string.Empty;
                    record.MappedObjectType = typeToken;
                    record.ExtraValue = TakeMedia();
                    break;
            }

            // A generic image fallback for non-classroom types whose branch found nothing, such as
            // the default branch. It tries position 3 first, then the first usable image anywhere
            // in the raw parts.
            if (string.IsNullOrWhiteSpace(record.ObjectImage) && typeToken != "ClassroomTraining")
            {
                var thumbnailPart = OriginalPart(3);
                if (IsUsableImageUrl(thumbnailPart))
                {
                    record.ObjectImage = thumbnailPart;
                }
                else
                {
                    var fallbackImage = parts.FirstOrDefault(IsUsableImageUrl);
                    record.ObjectImage = fallbackImage ?? string.Empty;
                }
            }
            else if (typeToken == "ClassroomTraining")
            {
                record.ObjectImage = string.Empty;
            }

            // Description fallback: first the raw description position (3 for classroom, 4
            // otherwise), then the next unused text part, then any remaining non-URL part.
            if (string.IsNullOrWhiteSpace(record.ObjectDescription) || LooksLikeUrl(record.ObjectDescription))
            {
                var fallbackDescription = typeToken == "ClassroomTraining" ? OriginalPart(3) : OriginalPart(4);
                if (!string.IsNullOrWhiteSpace(fallbackDescription) && !LooksLikeUrl(fallbackDescription))
                {
                    record.ObjectDescription = fallbackDescription;
                }
                else
                {
                    var nonUrlDescription = TakeText();
                    if (string.IsNullOrWhiteSpace(nonUrlDescription) || LooksLikeUrl(nonUrlDescription))
                    {
                        nonUrlDescription = normalizedParts.FirstOrDefault(p => !LooksLikeUrl(p) && !string.IsNullOrWhiteSpace(p)) ?? string.Empty;
                    }
                    record.ObjectDescription = nonUrlDescription;
                }
            }
            
            // Final check: if ObjectDescription looks like a URL, clear it
            if (LooksLikeUrl(record.ObjectDescription))
            {
                Console.WriteLine($"[BuildContentItemRecord] WARNING: ObjectDescription contains URL '{record.ObjectDescription}', clearing it");
                record.ObjectDescription = string.Empty;
            }

            // Name and category fallbacks use the raw positions of each layout. Classroom keeps
            // its name at 2 and category at 1, while other types keep name at 1 and category at 2.
            if (string.IsNullOrWhiteSpace(record.ObjectName))
            {
                var candidateName = typeToken == "ClassroomTraining" ? OriginalPart(2) : OriginalPart(1);
                record.ObjectName = !string.IsNullOrWhiteSpace(candidateName) ? candidateName : TakeText();
            }

            if (string.IsNullOrWhiteSpace(record.CategoryName))
            {
                var candidateCategory = typeToken == "ClassroomTraining" ? OriginalPart(1) : OriginalPart(2);
                record.CategoryName = !string.IsNullOrWhiteSpace(candidateCategory) ? candidateCategory : TakeText();
            }

            if (string.IsNullOrWhiteSpace(record.TopicName))
            {
                record.TopicName = OriginalPart(0);
            }

            // Types that carry a launch link reuse the parsed URL or take the next unused one,
            // then pass it through EnsureLaunchUrl with the mapped type and name. Other types lose
            // ExtraValue unless ShouldPreserveExtraForType keeps it.
            if (ShouldIncludeLaunchUrl(record.MappedObjectType))
            {
                var existingLink = string.IsNullOrWhiteSpace(record.ExtraValue) ? TakeMedia() : record.ExtraValue;
                record.ExtraValue = EnsureLaunchUrl(existingLink, record.MappedObjectType, record.ObjectName);
            }
            else if (!ShouldPreserveExtraForType(record.MappedObjectType))
            {
                record.ExtraValue = string.Empty;
            }

            // Last resort: the first leftover part of any kind becomes the description.
            if (string.IsNullOrWhiteSpace(record.ObjectDescription))
            {
                record.ObjectDescription = TakeAny();
            }

            return FinalizeContentRecord(record);
        }

        /// <summary>
        /// Queue keys ignore case and come from the mapped type, so "Course" strings land in the
        /// "Elearn" queue. Entries keep their source order within each queue. A null item splits to
        /// null, yields no record and is skipped.
        /// </summary>
        private Dictionary<string, Queue<ContentItemRecord>> BuildRecordQueues(Dictionary<string, List<string>> contentRecommendations)
        {
            var queues = new Dictionary<string, Queue<ContentItemRecord>>(StringComparer.OrdinalIgnoreCase);
            if (contentRecommendations == null)
            {
                return queues;
            }

            foreach (var kvp in contentRecommendations)
            {
                if (kvp.Value == null)
                {
                    continue;
                }

                foreach (var item in kvp.Value)
                {
                    var parts = item?.Split(new[] { " ~ " }, StringSplitOptions.None);
                    var record = BuildContentItemRecord(kvp.Key, parts);
                    if (record == null)
                    {
                        continue;
                    }

                    // Use MappedObjectType for queue key, fallback to OriginalType or kvp.Key
                    var typeKey = !string.IsNullOrWhiteSpace(record.MappedObjectType) 
                        ? record.MappedObjectType 
                        : (record.OriginalType ?? kvp.Key);

                    if (!queues.TryGetValue(typeKey, out var queue))
                    {
                        queue = new Queue<ContentItemRecord>();
                        queues[typeKey] = queue;
                    }

                    queue.Enqueue(record);
                }
            }

            return queues;
        }

        /// <summary>
        /// Builds a placeholder record from the slot type and index alone. Example: ("Assessment",
        /// 2) gives the name "Assessment Experience 3", the description "Curated assessment content
        /// #3" and the marker "normalAssessment".
        /// </summary>
        private ContentItemRecord GenerateGenericDefaultRecord(string slotType, int slotIndex)
        {
            // Only Elearn slots ask GenerateElearnObjectNameAsync for a name. The call blocks
            // until the task completes, and a null or blank result falls back to the numbered
            // name.
            var objectName = string.Equals(slotType, "Elearn", StringComparison.OrdinalIgnoreCase) 
                ? (GenerateElearnObjectNameAsync(slotIndex).ConfigureAwait(false).GetAwaiter().GetResult() is { } elearnName && !string.IsNullOrWhiteSpace(elearnName) 
                    ? elearnName 
                    : $"{slotType} Experience {slotIndex + 1}")
                : $"{slotType} Experience {slotIndex + 1}";
            
            var objectDescription = $"Curated {slotType.ToLowerInvariant()} content #{slotIndex + 1}";

            var record = new ContentItemRecord
            {
                OriginalType = slotType,
                MappedObjectType = slotType,
                TopicName = objectName,
                CategoryName = $"{slotType} Category",
                TrainingName = string.Equals(slotType, "Classroom", StringComparison.OrdinalIgnoreCase) 
                    ? objectName 
                    : string.Empty,
                ObjectName = objectName,
                ObjectDescription = objectDescription,
                ObjectImage = string.Empty,
                ExtraValue = EnsureLaunchUrl(string.Empty, slotType, objectName),
                Extra1Value = slotType switch
                {
                    "Classroom" => "normalClassroomTraining",
                    "Assessment" => "normalAssessment",
                    "LearningPath" => "normalLP",
                    "Elearn" => "normalCourse",
                    "Library" => "normalLibrary",
                    _ => "normalContent"
                }
            };

            return FinalizeContentRecord(record);
        }

        /// <summary>
        /// slotIndex selects the template at that position in the type's template list. A missing
        /// type or an index at or beyond the list length falls back to
        /// GenerateGenericDefaultRecord, so the result is never null from this method itself.
        /// </summary>
        private ContentItemRecord CreateDefaultRecordForType(string slotType, int slotIndex)
        {
            if (DefaultContentTemplates.TryGetValue(slotType, out var templates) && slotIndex < templates.Count)
            {
                var template = templates[slotIndex];
                var record = new ContentItemRecord
                {
                    OriginalType = slotType,
                    MappedObjectType = slotType,
                    TopicName = template.TopicName,
                    CategoryName = template.CategoryName,
                    TrainingName = string.Equals(slotType, "Classroom", StringComparison.OrdinalIgnoreCase) 
                        ? template.TopicName 
                        : string.Empty,
                    ObjectName = template.ObjectName,
                    ObjectDescription = template.ObjectDescription,
                    ObjectImage = template.ObjectImage,
                    ExtraValue = EnsureLaunchUrl(template.LaunchUrl, slotType, template.ObjectName),
                    Extra1Value = slotType switch
                    {
                        "Classroom" => "normalClassroomTraining",
                        "Assessment" => "normalAssessment",
                        "LearningPath" => "normalLP",
                        "Elearn" => "normalCourse",
                        "Library" => "normalLibrary",
                        _ => "normalContent"
                    }
                };

                return FinalizeContentRecord(record);
            }

            return GenerateGenericDefaultRecord(slotType, slotIndex);
        }

        /// <summary>
        /// Walks OrderedContentSlots in order. A slot type with queued records emits up to its slot
        /// limit from the queue. A slot type with nothing queued emits a single default record. A
        /// type that appears several times in OrderedContentSlots drains its queue across those
        /// appearances, and uses defaults once the queue is empty.
        /// </summary>
        private List<ContentItemRecord> BuildOrderedRecordsFromRaw(Dictionary<string, List<string>> contentRecommendations)
        {
            var queues = BuildRecordQueues(contentRecommendations);
            // Counts records emitted per type, both parsed and default. The count becomes the
            // template index, so after three parsed Elearn records the next default Elearn record
            // uses template 3.
            var counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var orderedRecords = new List<ContentItemRecord>();

            foreach (var slotType in OrderedContentSlots)
            {
                if (!counters.ContainsKey(slotType))
                {
                    counters[slotType] = 0;
                }

                if (queues.TryGetValue(slotType, out var queue) && queue.Count > 0)
                {
                    var slotLimit = GetSlotLimitForContentType(slotType);
                    // A limit of zero or less is treated as 5, so a slot that has queued records
                    // always emits at least one.
                    if (slotLimit <= 0)
                    {
                        slotLimit = 5;
                    }

                    int processed = 0;
                    while (queue.Count > 0 && processed < slotLimit)
                    {
                        var record = queue.Dequeue();
                        // Null records are skipped without counting toward the limit, so a later
                        // non-null record can still fill the slot.
                        if (record != null)
                        {
                            // Final validation: Ensure image URL is valid and not a bad example.com URL
                            if (!string.IsNullOrWhiteSpace(record.ObjectImage))
                            {
                                // If image contains example.com or placeholder, clear it to trigger regeneration
                                if (record.ObjectImage.Contains("example.com", StringComparison.OrdinalIgnoreCase) ||
                                    record.ObjectImage.Contains("placeholder", StringComparison.OrdinalIgnoreCase) ||
                                    (!IsGeneratedImageAsset(record.ObjectImage) && !record.ObjectImage.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !record.ObjectImage.StartsWith("/")))
                                {
                                    Console.WriteLine($"[BuildOrderedRecordsFromRaw] Clearing invalid image for {slotType} #{processed + 1}: {record.ObjectImage}");
                                    record.ObjectImage = string.Empty;
                                }
                            }
                            Console.WriteLine($"[BuildOrderedRecordsFromRaw] Processing {slotType} #{processed + 1}: {record.ObjectName} with ObjectImage: '{record.ObjectImage}'");
                            orderedRecords.Add(record);
                            processed++;
                            counters[slotType]++;
                        }
                    }
                    Console.WriteLine($"[BuildOrderedRecordsFromRaw] Processed {processed} {slotType} items from queue (queue had {queue.Count} remaining items)");
                }
                else
                {
                    // The default is created only when the queue is missing or already empty,
                    // never to top up a partly filled slot.
                    var generated = CreateDefaultRecordForType(slotType, counters[slotType]);
                    if (generated != null)
                    {
                        orderedRecords.Add(generated);
                        counters[slotType]++;
                    }
                }
            }

            // Step names are applied after ordering, so they are taken from the Elearn records in
            // emitted slot order.
            return ApplyLearningPathStepNamesFromElearn(orderedRecords);
        }

        /// <summary>
        /// Gives each LearningPath record, in order, the next four non-generic Elearn names joined
        /// with " ~ " in ExtraValue, and clears its TrainingName. Records are changed in place and
        /// the same list is returned.
        /// </summary>
        private List<ContentItemRecord> ApplyLearningPathStepNamesFromElearn(List<ContentItemRecord> orderedRecords)
        {
            if (orderedRecords == null || orderedRecords.Count == 0)
            {
                return orderedRecords ?? new List<ContentItemRecord>();
            }

            var elearnRecords = orderedRecords
                .Where(r => r != null && string.Equals(r.MappedObjectType, "Elearn", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Filter out generic fallback Elearn names
            var meaningfulElearnNames = elearnRecords
                .Select(r => r.ObjectName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Where(name => !IsGenericElearnName(name)) // Exclude generic fallback names
                .ToList();

            // Log when we're missing data
            var totalElearn = elearnRecords.Count;
            var genericCount = elearnRecords.Count(r => IsGenericElearnName(r.ObjectName));
            var meaningfulCount = meaningfulElearnNames.Count;
            
            Console.WriteLine($"[ApplyLearningPathStepNames] Elearn filtering: Total={totalElearn}, Generic={genericCount}, Meaningful={meaningfulCount}");
            
            // Fewer than 20 meaningful names only produces a log line; processing continues with
            // whatever names exist.
            if (meaningfulCount < 20)
            {
                Console.WriteLine($"[ApplyLearningPathStepNames] WARNING: Only {meaningfulCount} meaningful Elearn names found (expected 20). Generic names were filtered out.");
            }

            var learningPathRecords = orderedRecords
                .Where(r => r != null && string.Equals(r.MappedObjectType, "LearningPath", StringComparison.OrdinalIgnoreCase))
                .ToList();

            int elearnIndex = 0;
            // Example: with 10 meaningful names and 3 paths, the first gets names 0-3, the second
            // 4-7 and the third 8-9. A fourth path would get an empty ExtraValue because the
            // offset advances by 4 whether or not names were found.
            foreach (var lp in learningPathRecords)
            {
                // Get 4 meaningful Elearn names for this LearningPath
                var stepNames = meaningfulElearnNames
                    .Skip(elearnIndex)
                    .Take(4)
                    .ToList();

                if (stepNames.Count > 0)
                {
                    // This replaces any launch URL placed in ExtraValue during parsing.
                    lp.ExtraValue = string.Join(" ~ ", stepNames);
                    Console.WriteLine($"[ApplyLearningPathStepNames] Mapped {stepNames.Count} Elearn ObjectNames to LearningPath '{lp.ObjectName}': {lp.ExtraValue}");
                }
                else
                {
                    // Leave empty rather than using generic names
                    lp.ExtraValue = string.Empty;
                    Console.WriteLine($"[ApplyLearningPathStepNames] No Elearn ObjectNames available for LearningPath '{lp.ObjectName}'");
                }

                elearnIndex += 4; // Move to next set of 4 Elearn modules for next LearningPath
                lp.TrainingName = string.Empty;
            }

            Console.WriteLine($"[ApplyLearningPathStepNames] Total Elearn objects: {meaningfulElearnNames.Count}, Total LearningPaths: {learningPathRecords.Count}, Elearn per LearningPath: {4}");

            return orderedRecords;
        }
    }
}
