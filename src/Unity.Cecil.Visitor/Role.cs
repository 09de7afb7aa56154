/*
 * Labels in a Context why an object was reached, such as base type, generic argument or operand
 * type.
 */
namespace Unity.Cecil.Visitor
{
    public enum Role
    {
        Definition,
        BaseType,
        Interface,
        Constraint,
        GenericArgument,
        MemberType,
        Variable,
        MethodArgument,
        OperandType,
        TypeCast
    }
}
