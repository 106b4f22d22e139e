/*
 * Holds one environment's variable list, empty rather than null by default.
 */
using System.Collections.Generic;

namespace Code.Models
{
    public class EnvironmentConfig
    {
        public List<string> Variables { get; set; } = new List<string>();
    }
}
