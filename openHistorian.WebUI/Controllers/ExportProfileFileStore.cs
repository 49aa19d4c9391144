/*
 * Keeps export profiles as one indented JSON file per profile in a directory, each file named
 * after its sanitized profile name. ReadProfilesAsync loads every readable profile. MutateAsync
 * loads them, lets a caller-supplied function change the list in place, writes back every profile
 * left, then deletes files orphaned by removed or renamed profiles. Both take the same
 * per-directory semaphore, so within this process reads and mutations on one directory never
 * overlap.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace openHistorian.WebUI.Controllers;

/// <summary>
/// Shared JSON file store for the per-user export profile directories, using the
/// <see cref="ExportProfile"/> contract with one file per profile.
/// </summary>
internal static class ExportProfileFileStore
{
        /// <summary>
        /// One single-slot semaphore per directory path string, created on first use and kept for
        /// the life of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> s_locks = new();

        private static SemaphoreSlim Gate(string path) =>
            s_locks.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));

        // Profile names are arbitrary user input — sanitize before using as a filename.
        private static string SanitizeFileName(string profileName)
        {
            // Null, empty and whitespace-only names all map to the same file, Unnamed.json.
            if (string.IsNullOrWhiteSpace(profileName))
                return "Unnamed";

            // Each character the platform forbids in file names becomes an underscore, so
            // "Q1/Report" becomes "Q1_Report".
            foreach (char c in Path.GetInvalidFileNameChars())
                profileName = profileName.Replace(c, '_');

            profileName = profileName.Trim();

            // Keep filenames reasonable length
            return profileName.Length > 150
                ? profileName[..150]
                : profileName;
        }

        /// <summary>
        /// Two profiles whose names sanitize to the same text share one path, so in MutateAsync the
        /// one later in the list is what stays on disk.
        /// </summary>
        private static string GetProfileFilePath(string directory, ExportProfile profile) =>
            // Name-only file path: {ProfileName}.json
            Path.Combine(directory, SanitizeFileName(profile.Name) + ".json");

        // Reads all profiles in a user's profile directory
        public static async Task<List<ExportProfile>> ReadProfilesAsync(
            string directoryPath,
            CancellationToken cancellationToken)
        {
            // The gate is held for the whole enumeration, so a MutateAsync on the same directory
            // can't rewrite or delete files mid-read.
            SemaphoreSlim gate = Gate(directoryPath);
            await gate.WaitAsync(cancellationToken);

            try
            {
                // A missing directory means no profiles yet; nothing is created here.
                if (!Directory.Exists(directoryPath))
                    return new List<ExportProfile>();

                List<ExportProfile> profiles = [];

                // Enumerate all json profile files
                IEnumerable<string> profileFiles = Directory.EnumerateFiles(directoryPath, "*.json", SearchOption.TopDirectoryOnly);
                foreach (string file in profileFiles)
                {
                    try
                    {
                        string rawjson = await File.ReadAllTextAsync(file, cancellationToken);

                        // Empty files are skipped, and read or parse failures are swallowed below,
                        // but cancellation is let through to the caller.
                        if (string.IsNullOrEmpty(rawjson))
                        {
                            continue;
                        }

                        ExportProfile? deserializedProfile = JsonConvert.DeserializeObject<ExportProfile>(rawjson);
                        if (deserializedProfile is not null)
                        {
                            profiles.Add(deserializedProfile);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Skip corrupted or unreadable files
                        continue;
                    }
                }

                return profiles;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Failures outside the per-file loop, such as enumeration errors, give an empty
                // list instead of an exception.
                return new List<ExportProfile>();
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// mutateFunc runs synchronously while the gate is held, and whatever the list holds when
        /// it returns is written out; if it throws, nothing is written and the finally still
        /// releases the gate.
        /// </summary>
        public static async Task<TResult> MutateAsync<T, TResult>(
            string directoryPath,
            CancellationToken cancellationToken,
            Func<List<ExportProfile>, TResult> mutateFunc)
        {
            SemaphoreSlim gate = Gate(directoryPath);
            await gate.WaitAsync(cancellationToken);

            try
            {
                Directory.CreateDirectory(directoryPath);

                // Maps each loaded ID to its source file for the rename and delete pass; profiles
                // without an ID never enter items, so their files are not tracked for cleanup.
                Dictionary<string, string> oldIdToFile = new();
                var items = new List<ExportProfile>();

                // Read all existing profiles
                foreach (string file in Directory.EnumerateFiles(directoryPath, "*.json", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        string json = await File.ReadAllTextAsync(file, cancellationToken);
                        var profile = JsonConvert.DeserializeObject<ExportProfile>(json);

                        if (profile is null || string.IsNullOrWhiteSpace(profile.ID))
                            continue;

                        items.Add(profile);
                        oldIdToFile[profile.ID] = file;
                    }
                    catch
                    {
                        // Skip corrupted or unreadable files
                        continue;
                    }
                }

                // Apply the mutation
                TResult result = mutateFunc(items);

                // Track files that should exist after mutation
                var filesToKeep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Save updated profiles to disk
                foreach (ExportProfile profile in items)
                {
                    // Every remaining profile is rewritten, not only changed ones: JSON goes to a
                    // .tmp sibling, is copied over the final file, and the temporary file is
                    // removed.
                    string finalPath = GetProfileFilePath(directoryPath, profile);
                    filesToKeep.Add(finalPath);

                    string tmp = finalPath + ".tmp";

                    string outJson = JsonConvert.SerializeObject(profile, Formatting.Indented);
                    await File.WriteAllTextAsync(tmp, outJson, cancellationToken);
                    File.Copy(tmp, finalPath, overwrite: true);
                    File.Delete(tmp);
                }

                // Clean up any files from deleted profiles or renames
                foreach (var (id, oldPath) in oldIdToFile)
                {
                    // Cleanup runs only after all writes, so filesToKeep already holds every path
                    // now in use.
                    bool idStillExists = items.Any(p => p.ID == id);

                    if (!idStillExists)
                    {
                        // Profile was deleted — remove the file, unless a renamed profile now has it
                        if (File.Exists(oldPath) && !filesToKeep.Contains(oldPath))
                            File.Delete(oldPath);

                        continue;
                    }

                    // Profile still exists — check if the file needs renaming
                    ExportProfile currentProfile = items.First(p => p.ID == id);
                    string newPath = GetProfileFilePath(directoryPath, currentProfile);

                    // Example: a profile with ID a loaded from Old.json and now named New is
                    // written to New.json; Old.json no longer matches and is deleted unless
                    // another profile now sanitizes to Old.
                    if (!string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.Exists(oldPath) && !filesToKeep.Contains(oldPath))
                            File.Delete(oldPath);
                    }
                }

                // Return mutation result
                return result;
            }
            finally
            {
                gate.Release();
            }
        }
}
