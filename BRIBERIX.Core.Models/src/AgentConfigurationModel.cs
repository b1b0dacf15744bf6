/*
 * Holds one agent's configuration row, whose free-form settings live in Parameters as a JSON
 * object of string pairs. ParametersDictionary and the Get, Set and Remove methods share one
 * cached dictionary, parsed from Parameters on first use. Each write serializes the whole
 * dictionary back into Parameters so the mapped column stays current. Once the cache exists,
 * assigning Parameters directly does not reset it, and later reads keep returning the cached
 * values.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace BRIBERIX.Core.Models
{
    public class AgentConfigurationModel
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Version { get; set; }
        public int? CompanyId { get; set; }
        public int? SiteId { get; set; }
        public DateTime LastStart { get; set; }
        public DateTime LastEnd { get; set; }
        public string? IpAddress { get; set; }
        public string? Parameters { get; set; }
        /// <summary>
        /// Cache of the parsed Parameters; null means not parsed yet. It is not mapped, so it is
        /// never stored.
        /// </summary>
        [NotMapped]
        private Dictionary<string, string> _parametersDictionary;
        [NotMapped]
        public Dictionary<string, string> ParametersDictionary
        {
            get
            {
                // Null Parameters parses as an empty object, and JSON text null yields a null
                // dictionary. Malformed JSON falls to the catch, which gives an empty dictionary
                // that is not written back to Parameters.
                if (_parametersDictionary == null)
                {
                    try
                    {
                        _parametersDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(Parameters ?? "{}");
                    }
                    catch (Exception ex)
                    {
                        _parametersDictionary = new Dictionary<string, string>();
                    }
                }
                return _parametersDictionary;
            }
            set
            {
                _parametersDictionary = value;
                Parameters = JsonConvert.SerializeObject(_parametersDictionary);
            }
        }
        public void SetParameter(string key, string value)
        {
            try
            {
                if (_parametersDictionary == null)
                {
                    _parametersDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(Parameters ?? "{}");
                }
                // A null dictionary throws here, and the empty catch below then returns with
                // Parameters unchanged.
                _parametersDictionary[key] = value;
                Parameters = JsonConvert.SerializeObject(_parametersDictionary, Formatting.None);
            } 
            catch (Exception ex)
            {
                 
            }
        }
        public string? GetParameter(string key)
        {
            if (_parametersDictionary == null)
            {
                _parametersDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(Parameters ?? "{}");
            }
            // Lookup uses the dictionary's default comparer, which is case-sensitive.
            if (_parametersDictionary != null && _parametersDictionary.ContainsKey(key))
            {
                return _parametersDictionary[key];
            }
            return null;
        }
        
        public void RemoveParameter(string key)
        {
            if (_parametersDictionary == null)
            {
                _parametersDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(Parameters ?? "{}");
            }
            if (_parametersDictionary != null)
            {
               // Unlike GetParameter, removal matches keys case-insensitively: with key Port
               // stored, RemoveParameter("port") removes it, while GetParameter("port") returns
               // null.
               var k = _parametersDictionary.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)); 
                if (k != null)
                {
                    _parametersDictionary.Remove(k);
                    Parameters = JsonConvert.SerializeObject(_parametersDictionary);
                }
            }
        }
        public string Hash { get; set; } = string.Empty;
    }
}
