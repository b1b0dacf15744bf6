/*
 * Holds the parameters attached to one API key, referenced by ApiKeyId, as a JSON object of string
 * pairs in Parameters. The methods share a dictionary parsed lazily from Parameters and
 * reserialize it after each change. GetParameter and RemoveParameter read through the
 * ParametersDictionary getter, so malformed JSON gives them an empty dictionary. SetParameter
 * parses on its own and lets such an error propagate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace BRIBERIX.Core.Models
{
    [Table("API_KEY_PARAMS")]
    public class ApiKeyParamsModel
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public int Id { get; set; }
        [Column("apiKeyId")]
        public int ApiKeyId { get; set; }

        [Column("params")]
        public string Parameters { get; set; } = string.Empty;

        [NotMapped]
        private Dictionary<string, string> _parametersDictionary;

        [NotMapped]
        public Dictionary<string, string> ParametersDictionary
        {
            get
            {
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
            // JSON text null parses to null here, so the fallback supplies an empty dictionary
            // before the key is written.
            if (_parametersDictionary == null)
            {
                _parametersDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(Parameters ?? "{}")
                    ?? new Dictionary<string, string>();
            }
            _parametersDictionary[key] = value;
            Parameters = JsonConvert.SerializeObject(_parametersDictionary);
        }
        public string? GetParameter(string key)
        {
            var parameters = ParametersDictionary;
            // The getter still returns null when Parameters holds JSON null, hence this check;
            // keys match case-sensitively.
            if (parameters != null && parameters.ContainsKey(key))
            {
                return parameters[key];
            }
            return null;
        }
        public void RemoveParameter(string key)
        {
            var parameters = ParametersDictionary;
            // Parameters is rewritten only when the key was present, and removal needs an exact
            // key match.
            if (parameters != null && parameters.ContainsKey(key))
            {
                parameters.Remove(key);
                Parameters = JsonConvert.SerializeObject(parameters);
            }
        }

    }
}
