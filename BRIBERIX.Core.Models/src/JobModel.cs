using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace BRIBERIX.Core.Models
{
    /// <summary>
    /// The parameters live in two places: ParametersJson is the stored column, and
    /// _parametersDictionary is a cache filled on first read. Code that writes ParametersJson
    /// directly after the cache is filled is not seen by Parameters.
    /// </summary>
    public class JobModel
    {
        // Add a private field to hold the parameters as a dictionary
        [NotMapped]
        private Dictionary<string, string>? _parametersDictionary;

        public int Id { get; set; }

        [Required] // makes sure the property is not null
        public string Name { get; set; } = string.Empty;

        [Required]
        public string InterfaceFullName { get; set; } = string.Empty;
        public string? Description { get; set; }
        public List<string>? AssignedAgents { get; set; } // Store as a JSON array

        public string? ParametersJson { get; set; } // Store as a JSON-serialized string
        [NotMapped]
        public Dictionary<string, string>? Parameters // Property to interact with the dictionary directly
        {
            get
            {
                // Deserialize ParametersJson into the dictionary when accessed
                if (_parametersDictionary == null)
                {
                    try
                    {
                        // Null JSON is read as "{}", so a job with no parameters gives an empty
                        // dictionary, not null.
                        _parametersDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(ParametersJson ?? "{}");
                    }
                    catch (Exception)
                    {
                        // Malformed JSON is swallowed and replaced by an empty dictionary; the
                        // next write then overwrites the bad text in ParametersJson.
                        _parametersDictionary = new Dictionary<string, string>(); // Fallback to empty dictionary on error
                    }
                }
                // A JSON literal null yields null here, which is why callers use ?. on the result.
                return _parametersDictionary;
            }
            set
            {
                // Serialize the dictionary back into ParametersJson when set
                _parametersDictionary = value ?? new Dictionary<string, string>();
                // Assigning null stores "{}", not a null column.
                ParametersJson = JsonConvert.SerializeObject(_parametersDictionary);
            }
        }

        public int? JobGroupId { get; set; } // Foreign key to JobGroups table

        // Helper methods to work with the parameters dictionary
        public void SetParameter(string key, string value)
        {
            // Any failure, including a null dictionary from the JSON literal null, is silently
            // ignored and leaves the parameter unset.
            try
            {
                if (_parametersDictionary == null)
                {
                    _parametersDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(ParametersJson ?? "{}");
                }
                _parametersDictionary[key] = value;
                // Re-serialising on every set keeps the stored column in step with the cache.
                ParametersJson = JsonConvert.SerializeObject(_parametersDictionary, Formatting.None);
            }
            catch (Exception)
            {
            }
        }

        public string? GetParameter(string key)
        {
            var parameters = Parameters;
            // Lookup is case-sensitive, so "Locked" and "locked" are different keys.
            if (parameters?.ContainsKey(key) == true)
            {
                return parameters[key];
            }
            return null;
        }

        public void RemoveParameter(string key)
        {
            // Removal goes through the cached dictionary and then rewrites ParametersJson; a
            // missing key changes nothing.
            var parameters = Parameters;
            if (parameters?.ContainsKey(key) == true)
            {
                parameters.Remove(key);
                ParametersJson = JsonConvert.SerializeObject(parameters);
            }
        }

        /// <summary>
        /// Fixes duplicate or case-inconsistent "locked" parameters.
        /// Normalizes to lowercase "locked" parameter and removes duplicates.
        /// </summary>
        /// <returns>True if any changes were made, false otherwise.</returns>
        public bool FixLockedParameter()
        {
            bool changesMade = false;
            var parameters = Parameters;
            
            if (parameters == null)
                return false;

            // Check for both "Locked" and "locked" parameters
            bool hasLowercaseLocked = parameters.ContainsKey("locked");
            // The keys differ only in case, and the dictionary is case-sensitive, so both can
            // exist together.
            bool hasUppercaseLocked = parameters.ContainsKey("Locked");

            // Only the upper-case key triggers a change; a job that has only "locked" returns
            // false.
            if (hasUppercaseLocked)
            {
                // Get the value from "Locked"
                string value = parameters["Locked"];
                
                // Remove the uppercase version
                RemoveParameter("Locked");
                // The upper-case value is read before removal so it can be carried over.
                changesMade = true;
                
                // If we don't have a lowercase version, create it with the same value
                if (!hasLowercaseLocked)
                {
                    // When both keys exist, the lower-case value wins and the upper-case value is
                    // discarded.
                    SetParameter("locked", value);
                    System.Diagnostics.Debug.WriteLine($"Job {Id} ({Name}): Renamed 'Locked' parameter to 'locked' with value '{value}'");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"Job {Id} ({Name}): Removed duplicate 'Locked' parameter, kept 'locked'");
                }
            }

            // True only if "Locked" was present; the caller still has to save the entity for the
            // change to persist.
            return changesMade;
        }
    }
}
