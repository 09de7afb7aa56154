/*
 * Pins down the text form of member references used in configuration: parsing with Parse and
 * ParseType, the parts a spec exposes, ToString and the Matches rule. The full form is a return
 * type, an optional [assembly], a namespace-qualified type with '/' for nesting, '::' and the
 * member name, optional <generic arguments> and an optional (parameter list). Matching treats '*'
 * as matching anything on either side, treats an omitted part as matching anything, and otherwise
 * compares each part.
 */
using APIUpdater.Framework.Configuration;
using Xunit;

namespace AssemblyUpdater.Tests
{
    public class MemberReferenceSpecTests
    {
        [Fact]
        public void ParsesEveryPartOfTheTextForm()
        {
            // The namespace is the text up to the last dot before the type, giving "UnityEngine"
            // and "Outer/Inner". The comma inside Dictionary`2<...> does not split parameters, so
            // the list has two entries.
            const string text = "System.Collections.Generic.List`1 [UnityEngine]UnityEngine.Outer/Inner::Find<T,U>(System.Collections.Generic.Dictionary`2<System.Int32,System.String>,T[])";
            var spec = text.Parse();

            Assert.Equal("System.Collections.Generic.List`1", spec.ElementType.FullyQualifiedName);
            Assert.Equal("UnityEngine", spec.DefiningAssembly);
            Assert.Equal("UnityEngine", spec.Namespace);
            Assert.Equal("Outer/Inner", spec.TypeName);
            Assert.Equal("Find", spec.MemberName);
            Assert.Equal(new[] { "T", "U" }, spec.GenericArguments);
            Assert.Equal(new[] { "System.Collections.Generic.Dictionary`2<System.Int32,System.String>", "T[]" }, spec.ParameterTypes);
            Assert.True(spec.IsMethod);
            // Round trip: ToString reproduces the input text exactly.
            Assert.Equal(text, spec.ToString());
        }

        [Fact]
        public void ParsesTypesAndNameOnlyTargets()
        {
            // ParseType keeps generic arguments out of FullyQualifiedName and records a trailing
            // [] as IsArray.
            var generic = "System.Collections.Generic.List`1<UnityEngine.Ping>[]".ParseType();
            Assert.Equal("System.Collections.Generic.List`1", generic.FullyQualifiedName);
            Assert.True(generic.IsArray);
            // Angle brackets wrapping a whole name are part of the name, not generic arguments.
            Assert.Equal("<PrivateImplementationDetails>", "<PrivateImplementationDetails>".ParseType().TypeName);

            // Without '::' the text is a type-only spec, with the namespace taken before the last
            // dot and a null MemberName.
            var type = "UnityEngine.Experimental.Networking.UnityWebRequest".Parse();
            Assert.Equal("UnityEngine.Experimental.Networking", type.Namespace);
            Assert.Null(type.MemberName);

            // A target with nothing before '::' gives an empty type name, which makes the
            // replacement a simple rename.
            var rename = new MemberReferenceReplacementConfig { Source = "UnityEngine.AudioSource::pan".Parse(), Target = "::panStereo".Parse() };
            Assert.True(rename.IsSimpleNameReplacement());
            Assert.Equal(string.Empty, rename.Target.ElementType.TypeName);
            // No parentheses means a property-like target, not a method.
            Assert.False(rename.Target.IsMethod);
        }

        [Fact]
        public void WildcardsMatchAnythingOnEitherSide()
        {
            var setter = "System.Void [UnityEngine]UnityEngine.AudioSource::priority(System.Single)".Parse();
            var wildcard = "* [*]*.AudioSource::*(*)".Parse();

            // Matching works both ways, and a spec giving only type and member matches a full
            // setter signature.
            Assert.True(wildcard.Matches(setter));
            Assert.True(setter.Matches(wildcard));
            Assert.True("UnityEngine.AudioSource::priority".Parse().Matches(setter));
            Assert.True(wildcard.IsWildcard(MemberReferenceSpec.ReferenceSubcomponent.PropertyName));
            Assert.True(wildcard.ElementType.IsWildcard());
        }

        [Fact]
        public void MatchingComparesEachPart()
        {
            var method = "[UnityEngine]UnityEngine.Light::SetShadowResolution(System.Int32,System.Boolean)".Parse();

            // Each call differs from the method in one part: assembly, parameter count, parameter
            // type, omitted parameter list (which matches), return type and generic argument
            // count.
            Assert.False(method.Matches("[Other]UnityEngine.Light::SetShadowResolution(System.Int32,System.Boolean)".Parse()));
            Assert.False(method.Matches("UnityEngine.Light::SetShadowResolution(System.Int32)".Parse()));
            Assert.False(method.Matches("UnityEngine.Light::SetShadowResolution(System.Int32,System.Single)".Parse()));
            Assert.True(method.Matches("UnityEngine.Light::SetShadowResolution".Parse()));
            Assert.False("System.Single UnityEngine.AudioSource::priority".Parse().Matches("System.Int32 UnityEngine.AudioSource::priority".Parse()));
            Assert.False("Ns.Type::Method<A>()".Parse().Matches("Ns.Type::Method<A,B>()".Parse()));
        }
    }
}
