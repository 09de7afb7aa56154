/*
 * Holds a fixed table of IL opcode sequences that convert a primitive numeric value on the
 * evaluation stack into another primitive type. The table is keyed first by destination type and
 * then by source type, and MapConversion reads it in that order. Each entry is a Conversion
 * holding zero or more opcodes, and an empty entry means the stack value can be used as it is. The
 * static constructor fills the table before the first lookup, and nothing modifies it afterwards.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil.Cil;

namespace AssemblyUpdater.Steps
{
    internal class IntegralTypeConversions
    {
        /// <summary>
        /// Maps destination type, then source type, to a conversion. Only the pairs listed in the
        /// static constructor are supported.
        /// </summary>
        private static IDictionary<Type, IDictionary<Type, Conversion>> conversions;

        public static IEnumerable<OpCode> MapConversion(Type from, Type to)
        {
            // Identical types need no opcodes, because NotRequired holds an empty sequence.
            if (from == to)
                return Conversion.NotRequired.OpCodes;
            // Any pair not in the table throws. For example, Int64 to Int32 fails because the
            // Int32 entry lists no Int64 source.
            if (!conversions.ContainsKey(to) || !conversions[to].ContainsKey(from))
                throw new InvalidOperationException(string.Format("No valid conversion available from type {0} to {1}", from.Name, to.Name));
            return conversions[to][from].OpCodes;
        }

        /// <summary>
        /// Runs once, before the first use of MapConversion, so a lookup never sees an empty table.
        /// </summary>
        static IntegralTypeConversions()
        {
            // Small integers are held as 32-bit values on the IL evaluation stack, so widening
            // into Int16, Int32, UInt16 or UInt32 from smaller types needs no opcode. Int64 and
            // UInt64 use conv.i8 to sign-extend signed sources and conv.u8 to zero-extend unsigned
            // ones. For example, a UInt32 of 4000000000 stays positive with conv.u8, and an SByte
            // of -1 becomes all ones with conv.i8. From UInt32 and UInt64 to Single or Double,
            // conv.r.un first reads the bits as unsigned, so 4294967295 becomes 4294967295.0
            // rather than -1, and conv.r4 or conv.r8 then fixes the precision. Byte from SByte
            // uses conv.u1, so -1 becomes 255. SByte from Byte uses conv.i1, so 200 becomes -56.
            conversions = new Dictionary<Type, IDictionary<Type, Conversion>>
                {
                    { typeof(SByte), new Dictionary<Type, Conversion>{
                        { typeof(Byte), OpCodes.Conv_I1}
                    }},
                    { typeof(Int16), new Dictionary<Type, Conversion>{
                        // smaller signed types don't need casting, they will be promoted
                        { typeof(SByte), Conversion.NotRequired},
                        // smaller unsigned types don't need casting, they will be promoted
                        { typeof(Byte), Conversion.NotRequired}
                    }},
                    { typeof(Int32), new Dictionary<Type, Conversion>{
                        // smaller signed types don't need casting, they will be promoted
                        { typeof(SByte), Conversion.NotRequired},
                        { typeof(Int16), Conversion.NotRequired},
                        
                        // smaller unsigned types don't need casting, they will be promoted
                        { typeof(Byte), Conversion.NotRequired},
                        { typeof(UInt16), Conversion.NotRequired}
                    }},
                    { typeof(Int64), new Dictionary<Type, Conversion>{
                        { typeof(SByte), OpCodes.Conv_I8},
                        { typeof(Int16), OpCodes.Conv_I8},
                        { typeof(Int32), OpCodes.Conv_I8},
                        
                        { typeof(Byte), OpCodes.Conv_U8},
                        { typeof(UInt16), OpCodes.Conv_U8},
                        { typeof(UInt32), OpCodes.Conv_U8}
                    }},

                    { typeof(Single), new Dictionary<Type, Conversion>{
                        // smaller signed
                        { typeof(SByte), OpCodes.Conv_R4},
                        { typeof(Int16), OpCodes.Conv_R4},
                        { typeof(Int32), OpCodes.Conv_R4},

                        // larger signed
                        { typeof(Int64), OpCodes.Conv_R4},

                        // smaller unsigned
                        { typeof(Byte), OpCodes.Conv_R4},
                        { typeof(UInt16), OpCodes.Conv_R4},

                        // larger unsigned
                        { typeof(UInt32), new[]{ OpCodes.Conv_R_Un, OpCodes.Conv_R4 }},
                        { typeof(UInt64), new[]{ OpCodes.Conv_R_Un, OpCodes.Conv_R4}}
                    }},
                    { typeof(Double), new Dictionary<Type, Conversion>{
                        // smaller signed
                        { typeof(SByte), OpCodes.Conv_R8},
                        { typeof(Int16), OpCodes.Conv_R8},
                        { typeof(Int32), OpCodes.Conv_R8},

                        // larger signed
                        { typeof(Int64), OpCodes.Conv_R8},

                        // smaller unsigned
                        { typeof(Byte), OpCodes.Conv_R8},
                        { typeof(UInt16), OpCodes.Conv_R8},

                        // larger unsigned
                        { typeof(UInt32), new[]{ OpCodes.Conv_R_Un, OpCodes.Conv_R8 }},
                        { typeof(UInt64), new[]{ OpCodes.Conv_R_Un, OpCodes.Conv_R8}}
                    }},
                    { typeof(Byte), new Dictionary<Type, Conversion>{
                        { typeof(SByte), OpCodes.Conv_U1}
                    }},
                    { typeof(UInt16), new Dictionary<Type, Conversion>{
                        { typeof(SByte), OpCodes.Conv_U2},
                        { typeof(Byte), Conversion.NotRequired}
                    }},
                    { typeof(UInt32), new Dictionary<Type, Conversion>{
                        // smaller signed types don't need casting, they will be promoted
                        { typeof(SByte), Conversion.NotRequired},
                        { typeof(Int16), Conversion.NotRequired},
                        
                        // smaller unsigned types don't need casting, they will be promoted
                        { typeof(Byte), Conversion.NotRequired},
                        { typeof(UInt16), Conversion.NotRequired}
                    }},
                    { typeof(UInt64), new Dictionary<Type, Conversion>{
                        { typeof(SByte), OpCodes.Conv_I8},
                        { typeof(Int16), OpCodes.Conv_I8},
                        { typeof(Int32), OpCodes.Conv_I8},
                        
                        { typeof(Byte), OpCodes.Conv_U8},
                        { typeof(UInt16), OpCodes.Conv_U8},
                        { typeof(UInt32), OpCodes.Conv_U8}
                    }}
                };
        }

        /// <summary>
        /// Wraps the opcode list for one table entry. The implicit operators let the table be
        /// written with a bare OpCode or an OpCode array.
        /// </summary>
        internal class Conversion
        {
            /// <summary>
            /// Built with no arguments, so its OpCodes is an empty array; every NotRequired entry
            /// shares this one instance.
            /// </summary>
            public static Conversion NotRequired = new Conversion();
            
            public Conversion(params OpCode[] opcodes)
            {
                OpCodes = opcodes;
            }

            /// <summary>
            /// The setter is private, so the opcode sequence is fixed once the object is
            /// constructed.
            /// </summary>
            public IEnumerable<Mono.Cecil.Cil.OpCode> OpCodes { get; private set; }

            public static implicit operator Conversion(OpCode opcode)
            {
                return new Conversion(opcode);
            }

            public static implicit operator Conversion(OpCode[] opcodes)
            {
                return new Conversion(opcodes);
            }
        }
    }
}
