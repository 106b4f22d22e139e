/*
 * Maps environment names to their configurations and offers add, remove and lookup helpers. Adding
 * an existing name replaces its config instead of throwing. Removing an absent name does nothing.
 * Name matching uses the dictionary's default case-sensitive comparer.
 */
using System.Collections.Generic;

namespace Code.Models
{
    public class EnvironmentsYml
    {
        public Dictionary<string, EnvironmentConfig> Environments { get; set; } = new Dictionary<string, EnvironmentConfig>();
        
        public void AddEnvironment(string name, EnvironmentConfig config)
        {
            Environments[name] = config;
        }

        public void RemoveEnvironment(string name)
        {
            Environments.Remove(name);
        }

        public bool EnvironmentExists(string name)
        {
            return Environments.ContainsKey(name);
        }

        public bool HasEnvironments()
        {
            return Environments.Count > 0;
        }
    }
}
