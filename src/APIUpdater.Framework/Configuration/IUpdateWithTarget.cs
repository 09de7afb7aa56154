/*
 * Exposes the replacement spec of a rule; MemberReferenceReplacementConfig implements it.
 */
namespace APIUpdater.Framework.Configuration
{
    public interface IUpdateWithTarget
    {
        MemberReferenceSpec Target { get; }
    }
}
