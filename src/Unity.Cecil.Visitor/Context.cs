/*
 * One link in the chain of roles from a visited object up to its assembly, whose context has a
 * null Parent.
 */
namespace Unity.Cecil.Visitor
{
    public class Context
    {
        public Context(Role role, object data, Context parent)
        {
            Role = role;
            Data = data;
            Parent = parent;
        }

        public Role Role { get; private set; }
        public object Data { get; private set; }
        public Context Parent { get; private set; }
    }
}
