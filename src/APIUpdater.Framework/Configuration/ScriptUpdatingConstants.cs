/*
 * Holds a Cecil reference to UnityEngineInternal.APIUpdaterRuntimeServices that is built with no
 * module or scope.
 */
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
    public static class ScriptUpdatingConstants
    {
        public static readonly TypeReference RuntimeHelperClass = new TypeReference("UnityEngineInternal", "APIUpdaterRuntimeServices", null, null);
    }
}
