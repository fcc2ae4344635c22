using Brasanix.Core;
using Brasanix.Module.FamilyAudit.Audit;

namespace Brasanix.Module.FamilyAudit.Fixes
{
    /// <summary>
    /// Исправление ревизии семейства: документ на входе — открытое семейство.
    /// </summary>
    public abstract class FamilyFixCommand : BrasanixFixCommand
    {
        /// <summary>
        /// Registration must run before any fix in this module executes, and the target is always
        /// the active document, which is expected to be an open family.
        /// </summary>
        protected override void Configure(RunOptions options)
        {
            FamilyAuditRun.EnsureRegistered();
            options.Target = RunTarget.ActiveDocument;
        }
    }
}
