/*
 * Adds a list of integer Removals to a Source method spec.
 */
using System.Collections.Generic;

namespace APIUpdater.Framework.Configuration
{
    public class MethodSignatureChangeConfig : UpdateStepConfig
    {
        public IEnumerable<int> Removals { get; set; }
    }
}
