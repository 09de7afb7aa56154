/*
 * Pairs a Source member spec with the CLR type that member's type changes to.
 */
using System;

namespace APIUpdater.Framework.Configuration
{
    public class MemberTypeChangeConfig : UpdateStepConfig
    {
        public Type TargetType { get; set; }
    }
}
