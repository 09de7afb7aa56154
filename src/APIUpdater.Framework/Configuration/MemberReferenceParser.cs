/*
 * Turns rule text such as "UnityEngine.Application::LoadLevel(System.Int32)" into
 * MemberReferenceSpec values. Parse reads, in order, an optional element type before the first
 * top-level space, a type before '::', and then a member name with optional generic arguments and
 * an optional parameter list. ParseType reads each type part. Brackets are tracked by counting '<'
 * against '>' before an index, so spaces, commas and dots inside generic arguments are skipped.
 */
using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
    public static class MemberReferenceParser
    {
        /// <summary>
        /// Text without '::' gives a type-only spec and drops any element type. "::panStereo" gives
        /// an empty type name, which Matches treats as a wildcard.
        /// </summary>
        public static MemberReferenceSpec Parse(this string text)
        {
            var space = IndexOutsideBrackets(text, ' ');
            var elementType = space < 0 ? null : text.Substring(0, space);
            text = text.Substring(space + 1);

            var separator = text.IndexOf("::");
            if (separator < 0)
                return ParseType(text);

            var type = ParseType(text.Substring(0, separator));
            var member = text.Substring(separator + 2);
            var parameters = member.IndexOf('(');
            // Parameters sit between the first '(' and the last ')'. "LoadLevel(System.Int32)"
            // gives ["System.Int32"], and "M()" gives an empty list but still marks the spec as a
            // method.
            var parameterTypes = parameters < 0 ? null : SplitOutsideBrackets(member.Substring(parameters + 1, member.LastIndexOf(')') - parameters - 1));
            var memberName = parameters < 0 ? member : member.Substring(0, parameters);

            IList<string> genericArguments = null;
            var genericStart = memberName.IndexOf('<');
            // genericStart must be above zero, so a name that begins with '<' is kept whole.
            if (genericStart > 0 && memberName.EndsWith(">"))
            {
                genericArguments = SplitOutsideBrackets(memberName.Substring(genericStart + 1, memberName.Length - genericStart - 2));
                memberName = memberName.Substring(0, genericStart);
            }

            return new MemberReferenceSpec(type.DefiningAssembly, type.Namespace, type.TypeName, memberName, elementType, parameterTypes, parameters >= 0)
            {
                GenericArguments = genericArguments
            };
        }

        public static MemberReferenceSpec ParseType(this string text)
        {
            string assembly = null;
            // A leading "[asm]" sets the defining assembly and needs a closing ']'.
            if (text.StartsWith("["))
            {
                var end = text.IndexOf(']');
                assembly = text.Substring(1, end - 1);
                text = text.Substring(end + 1);
            }

            var isArray = text.EndsWith("[]");
            if (isArray)
                text = text.Substring(0, text.Length - 2);

            var genericArguments = text.EndsWith(">") ? MatchingOpeningBracket(text) : 0;
            // The generic argument list is cut off, so "Ns.List`1<System.Int32>" gives type
            // List`1. When the '<' follows a '.' or a '/', the brackets are part of the name and
            // stay.
            if (genericArguments > 0 && text[genericArguments - 1] != '.' && text[genericArguments - 1] != '/')
                text = text.Substring(0, genericArguments);

            var dot = text.LastIndexOf('.');
            // The last dot outside brackets splits the namespace from the type, so a nested name
            // such as "Outer/Inner" stays whole in TypeName.
            while (dot >= 0 && Depth(text, dot) > 0)
                dot = text.LastIndexOf('.', dot - 1);

            var @namespace = dot < 0 ? string.Empty : text.Substring(0, dot);
            return new MemberReferenceSpec(assembly, @namespace, text.Substring(dot + 1), null, (MemberReferenceSpec) null) { IsArray = isArray };
        }

        private static int IndexOutsideBrackets(string text, char character)
        {
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == character && Depth(text, i) == 0)
                    return i;
            }
            return -1;
        }

        private static IList<string> SplitOutsideBrackets(string text)
        {
            var parts = new List<string>();
            var start = 0;
            for (var i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && (text[i] != ',' || Depth(text, i) > 0))
                    continue;
                parts.Add(text.Substring(start, i - start).Trim());
                start = i + 1;
            }
            // Looping up to text.Length flushes the last part. Empty parts are dropped, so "A,
            // List<B,C>" gives ["A", "List<B,C>"] and "" gives no parts.
            return parts.Where(part => part.Length > 0).ToList();
        }

        private static int MatchingOpeningBracket(string text)
        {
            var depth = 0;
            for (var i = text.Length - 1; i >= 0; i--)
            {
                depth += text[i] == '>' ? 1 : text[i] == '<' ? -1 : 0;
                if (depth == 0)
                    return i;
            }
            // With no balancing '<', text.Length is returned and ParseType leaves the text
            // unchanged.
            return text.Length;
        }

        private static int Depth(string text, int index)
        {
            return text.Take(index).Count(c => c == '<') - text.Take(index).Count(c => c == '>');
        }
    }
}
