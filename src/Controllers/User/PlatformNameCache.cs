/*
 * Holds per-session data for the whole process in static concurrent dictionaries keyed by a
 * session id string, so every request and thread sees the same entries until they are removed.
 * Store methods put a caller's object into a map by reference, and Get methods read it back; the
 * timing value and the pending notification are read with a take-once remove. The four job maps
 * act as one-per-session guards: TryBegin claims a session with a token, Is reports whether a
 * claim exists, and End releases it. Clear drops one session's entries from every map except the
 * generation-time map, which is emptied only by GetAndRemovePlatformNamesGenerationMs.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SubdomainPlatform.Models.User;

namespace SubdomainPlatform.Controllers.User
{
    /// <summary>
    /// Static cache for storing available domains and platform names per session
    /// </summary>
    public static class PlatformNameCache
    {
        /// <summary>
        /// The four cached-result maps and the persisted-flag map use the default ordinal,
        /// case-sensitive key comparer, so "Abc" and "abc" are different sessions here. The job,
        /// timing and notification maps below compare keys ignoring case.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<string>> _cachedDomains = new();
        private static readonly ConcurrentDictionary<string, PlatformNameResponse> _cachedPlatformNames = new();
        private static readonly ConcurrentDictionary<string, Dictionary<string, List<MOOCCourseRecommendation>>> _cachedMOOCRecommendations = new();
        private static readonly ConcurrentDictionary<string, Dictionary<string, List<string>>> _cachedContentRecommendations = new();
        private static readonly ConcurrentDictionary<string, bool> _objectRecommendationsPersisted = new();
        /// <summary>
        /// Each job map holds at most one token per session; the token records which job owns the
        /// claim, so that one job's End call does not release another job's claim.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _activeImageJobs = new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, string> _activeMoocJobs = new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, string> _activeContentJobs = new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, string> _activePlatformNameJobs = new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, long> _platformNamesGenerationMs = new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, PendingUnifiedNotificationState> _pendingUnifiedNotification = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The list is stored by reference and not copied, so later changes the caller makes to it
        /// show through GetDomains. A null or empty sessionId, or a null list, is ignored and any
        /// earlier entry stays in place.
        /// </summary>
        public static void StoreDomains(string sessionId, List<string> domains)
        {
            if (!string.IsNullOrEmpty(sessionId) && domains != null)
            {
                _cachedDomains[sessionId] = domains;
            }
        }

        /// <summary>
        /// Returns null when nothing is stored, and for an empty sessionId, because the Store
        /// methods never add that key. A null sessionId makes TryGetValue throw
        /// ArgumentNullException, unlike the guarded methods below.
        /// </summary>
        public static List<string>? GetDomains(string sessionId)
        {
            _cachedDomains.TryGetValue(sessionId, out var domains);
            return domains;
        }

        /// <summary>
        /// Overwrites any earlier response for the session; null input is ignored in the same way
        /// as in StoreDomains.
        /// </summary>
        public static void StorePlatformNames(string sessionId, PlatformNameResponse response)
        {
            if (!string.IsNullOrEmpty(sessionId) && response != null)
            {
                _cachedPlatformNames[sessionId] = response;
            }
        }

        public static PlatformNameResponse? GetPlatformNames(string sessionId)
        {
            _cachedPlatformNames.TryGetValue(sessionId, out var response);
            return response;
        }

        /// <summary>
        /// Holds a single elapsed time per session; a second call overwrites the first.
        /// </summary>
        public static void SetPlatformNamesGenerationMs(string sessionId, long elapsedMs)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return;
            }

            _platformNamesGenerationMs[sessionId] = elapsedMs;
        }

        /// <summary>
        /// TryRemove reads and deletes in one atomic step, so when two callers race only one gets
        /// the value and the other gets null.
        /// </summary>
        public static long? GetAndRemovePlatformNamesGenerationMs(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return null;
            }

            if (!_platformNamesGenerationMs.TryRemove(sessionId, out var elapsedMs))
            {
                return null;
            }

            return elapsedMs;
        }

        /// <summary>
        /// The nested dictionary is kept by reference and replaced as a whole on each call; there
        /// is no merge with an earlier entry.
        /// </summary>
        public static void StoreMOOCRecommendations(string sessionId, Dictionary<string, List<MOOCCourseRecommendation>> recommendations)
        {
            if (!string.IsNullOrEmpty(sessionId) && recommendations != null)
            {
                _cachedMOOCRecommendations[sessionId] = recommendations;
            }
        }

        public static Dictionary<string, List<MOOCCourseRecommendation>>? GetMOOCRecommendations(string sessionId)
        {
            _cachedMOOCRecommendations.TryGetValue(sessionId, out var recommendations);
            return recommendations;
        }

        public static void StoreContentRecommendations(string sessionId, Dictionary<string, List<string>> recommendations)
        {
            if (!string.IsNullOrEmpty(sessionId) && recommendations != null)
            {
                _cachedContentRecommendations[sessionId] = recommendations;
            }
        }

        public static Dictionary<string, List<string>>? GetContentRecommendations(string sessionId)
        {
            _cachedContentRecommendations.TryGetValue(sessionId, out var recommendations);
            return recommendations;
        }

        /// <summary>
        /// The flag map only ever holds true, so presence of the key is the answer. Because its
        /// comparer is case-sensitive, a session id spelled with a different case reads as not
        /// persisted.
        /// </summary>
        public static bool AreObjectRecommendationsPersisted(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return false;
            }

            return _objectRecommendationsPersisted.ContainsKey(sessionId);
        }

        /// <summary>
        /// Marking twice has no further effect; only Clear can unset the flag.
        /// </summary>
        public static void MarkObjectRecommendationsPersisted(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return;
            }

            _objectRecommendationsPersisted[sessionId] = true;
        }

        /// <summary>
        /// Passing null clears any pending state instead of storing null, so the Get below never
        /// returns a stored null.
        /// </summary>
        public static void SetPendingUnifiedNotification(string sessionId, PendingUnifiedNotificationState? state)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return;
            }

            if (state == null)
            {
                _pendingUnifiedNotification.TryRemove(sessionId, out _);
                return;
            }

            _pendingUnifiedNotification[sessionId] = state;
        }

        /// <summary>
        /// The state is removed as it is read, so a pending notification is handed out at most once
        /// per Set.
        /// </summary>
        public static PendingUnifiedNotificationState? GetAndRemovePendingUnifiedNotification(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return null;
            }

            _pendingUnifiedNotification.TryRemove(sessionId, out var state);
            return state;
        }

        /// <summary>
        /// Unlike the other methods, this one has no sessionId guard, so a null id makes TryRemove
        /// throw. The generation-time map is not part of this list.
        /// </summary>
        public static void Clear(string sessionId)
        {
            _cachedDomains.TryRemove(sessionId, out _);
            _cachedPlatformNames.TryRemove(sessionId, out _);
            _cachedMOOCRecommendations.TryRemove(sessionId, out _);
            _cachedContentRecommendations.TryRemove(sessionId, out _);
            _objectRecommendationsPersisted.TryRemove(sessionId, out _);
            _activeImageJobs.TryRemove(sessionId, out _);
            _activeMoocJobs.TryRemove(sessionId, out _);
            _activeContentJobs.TryRemove(sessionId, out _);
            _activePlatformNameJobs.TryRemove(sessionId, out _);
            _pendingUnifiedNotification.TryRemove(sessionId, out _);
        }

        /// <summary>
        /// Blank or whitespace ids and tokens are refused. TryAdd fails if any token is already
        /// held for the session, whatever its value, so a second job with token "t2" is rejected
        /// while "t1" holds the claim.
        /// </summary>
        public static bool TryBeginImageJob(string sessionId, string jobToken)
        {
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(jobToken))
            {
                return false;
            }

            return _activeImageJobs.TryAdd(sessionId, jobToken);
        }

        /// <summary>
        /// With no token given, whatever claim exists is released. With a token, the claim is
        /// released only if it matches the stored one ignoring case: a claim held by "T1" is
        /// released by "t1", but not by "t2".
        /// </summary>
        public static void EndImageJob(string sessionId, string? jobToken = null)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return;
            }

            if (_activeImageJobs.TryGetValue(sessionId, out var existingToken))
            {
                if (string.IsNullOrWhiteSpace(jobToken) || string.Equals(existingToken, jobToken, StringComparison.OrdinalIgnoreCase))
                {
                    // The key-and-value TryRemove deletes the entry only if it still holds
                    // existingToken, using the default ordinal value comparison. If another job
                    // re-claimed the session between the lookup and this call, its claim is kept.
                    _activeImageJobs.TryRemove(new KeyValuePair<string, string>(sessionId, existingToken));
                }
            }
        }

        /// <summary>
        /// Reports only that some job holds the session, not which token holds it.
        /// </summary>
        public static bool IsImageJobActive(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return false;
            }

            return _activeImageJobs.ContainsKey(sessionId);
        }

        /// <summary>
        /// Works the same way as TryBeginImageJob, but on the separate MOOC map, so an image job
        /// and a MOOC job can run for the same session at once.
        /// </summary>
        public static bool TryBeginMoocJob(string sessionId, string jobToken)
        {
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(jobToken))
            {
                return false;
            }

            return _activeMoocJobs.TryAdd(sessionId, jobToken);
        }

        /// <summary>
        /// Same token-matching release as EndImageJob, applied to the MOOC map.
        /// </summary>
        public static void EndMoocJob(string sessionId, string? jobToken = null)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return;
            }

            if (_activeMoocJobs.TryGetValue(sessionId, out var existingToken))
            {
                if (string.IsNullOrWhiteSpace(jobToken) || string.Equals(existingToken, jobToken, StringComparison.OrdinalIgnoreCase))
                {
                    _activeMoocJobs.TryRemove(new KeyValuePair<string, string>(sessionId, existingToken));
                }
            }
        }

        public static bool IsMoocJobActive(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return false;
            }

            return _activeMoocJobs.ContainsKey(sessionId);
        }

        /// <summary>
        /// Claims the content-job slot for the session, using the same rules as the other TryBegin
        /// methods.
        /// </summary>
        public static bool TryBeginContentJob(string sessionId, string jobToken)
        {
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(jobToken))
            {
                return false;
            }

            return _activeContentJobs.TryAdd(sessionId, jobToken);
        }

        /// <summary>
        /// Same conditional, atomic release as EndImageJob, applied to the content map.
        /// </summary>
        public static void EndContentJob(string sessionId, string? jobToken = null)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return;
            }

            if (_activeContentJobs.TryGetValue(sessionId, out var existingToken))
            {
                if (string.IsNullOrWhiteSpace(jobToken) || string.Equals(existingToken, jobToken, StringComparison.OrdinalIgnoreCase))
                {
                    _activeContentJobs.TryRemove(new KeyValuePair<string, string>(sessionId, existingToken));
                }
            }
        }

        public static bool IsContentJobActive(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return false;
            }

            return _activeContentJobs.ContainsKey(sessionId);
        }

        /// <summary>
        /// Claims the platform-name slot for the session; false means the input was blank or
        /// another job already holds the slot.
        /// </summary>
        public static bool TryBeginPlatformNameJob(string sessionId, string jobToken)
        {
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(jobToken))
            {
                return false;
            }

            return _activePlatformNameJobs.TryAdd(sessionId, jobToken);
        }

        /// <summary>
        /// Same conditional release as EndImageJob, applied to the platform-name map.
        /// </summary>
        public static void EndPlatformNameJob(string sessionId, string? jobToken = null)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return;
            }

            if (_activePlatformNameJobs.TryGetValue(sessionId, out var existingToken))
            {
                if (string.IsNullOrWhiteSpace(jobToken) || string.Equals(existingToken, jobToken, StringComparison.OrdinalIgnoreCase))
                {
                    _activePlatformNameJobs.TryRemove(new KeyValuePair<string, string>(sessionId, existingToken));
                }
            }
        }

        public static bool IsPlatformNameJobActive(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return false;
            }

            return _activePlatformNameJobs.ContainsKey(sessionId);
        }
    }

    /// <summary>
    /// Data carrier passed through SetPendingUnifiedNotification and
    /// GetAndRemovePendingUnifiedNotification. Every property is nullable and nothing here checks
    /// the values, so a reader must allow for any property being unset.
    /// </summary>
    public class PendingUnifiedNotificationState
    {
        public Dictionary<string, List<string>>? MainGeneratedData { get; set; }
        public string? MainSummary { get; set; }
        public string? MainRawResponse { get; set; }
        public string? UserName { get; set; }
        public string? UserEmail { get; set; }
        public string? UserPhone { get; set; }
        public string? OrganizationName { get; set; }
        public string? OrganizationUrl { get; set; }
        public string? DomainName { get; set; }
        public string? SenderEmail { get; set; }
        public string? SupportEmail { get; set; }
        public long? MainContentGenerationTimeMs { get; set; }
        /// <summary>
        /// A name-to-milliseconds map, kept apart from the single MainContentGenerationTimeMs
        /// total.
        /// </summary>
        public Dictionary<string, long>? AIStepTimingsMs { get; set; }
    }
}
