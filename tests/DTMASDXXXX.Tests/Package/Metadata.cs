/*
 * Reads an assembly's metadata and IL with System.Reflection.Metadata, so tests can check package
 * descriptions against the build without loading types. The constructor visits every type
 * definition to record its base, its abstract flag and its constructor parameter types, naming
 * types through the ISignatureTypeProvider methods at the end. It then scans each method body to
 * collect string literals per class and the keys passed to a resource provider's GetString. Of
 * caches one instance per path, null included. ConstructorsOf and Derives resolve the
 * "Namespace.Class, Assembly" names that packages use.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace DTMASDXXXX.Tests.Package
{
    /// <summary>
    /// The classes of an assembly file as its metadata describes them, without loading any type (the WPF controls can't
    /// load under Mono): each class's base class and the parameter types of its constructors, by full name, the
    /// string keys its code asks a resource provider for, and the string literals of each class's code.
    /// </summary>
    internal sealed class AssemblyClasses : ISignatureTypeProvider<string, object>
    {
        /// <summary>
        /// Keyed by full path; a missing file is cached as null so it is not looked for again.
        /// </summary>
        private static readonly Dictionary<string, AssemblyClasses> _Loaded = new Dictionary<string, AssemblyClasses>();
        private readonly MetadataReader _Reader;
        public readonly Dictionary<string, string> Bases = new Dictionary<string, string>();
        public readonly Dictionary<string, List<string[]>> Constructors = new Dictionary<string, List<string[]>>();
        public readonly HashSet<string> Abstract = new HashSet<string>();
        public readonly HashSet<string> ResourceKeys = new HashSet<string>();
        public readonly Dictionary<string, HashSet<string>> Literals = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Every field of OpCodes, keyed by its Value: a one-byte code by the byte, and a two-byte
        /// code as the short 0xFE00 ORed with its second byte, which is how the loop below looks
        /// them up.
        /// </summary>
        private static readonly Dictionary<short, OpCode> _OpCodes = typeof(OpCodes).GetFields().Select(f => (OpCode)f.GetValue(null)).ToDictionary(c => c.Value);

        private AssemblyClasses(string path)
        {
            // The whole file is read into memory first, and all reading happens inside the using
            // because the metadata reader works on the PEReader's image.
            using (PEReader pe = new PEReader(new MemoryStream(File.ReadAllBytes(path))))
            {
                _Reader = pe.GetMetadataReader();
                foreach (TypeDefinitionHandle handle in _Reader.TypeDefinitions)
                {
                    TypeDefinition type = _Reader.GetTypeDefinition(handle);
                    // GetTypeFromDefinition gives nested types as Outer+Inner, the same form the
                    // base names stored below use.
                    string name = GetTypeFromDefinition(_Reader, handle, 0);
                    // A nil base, as an interface has, is stored as null, and that ends the walk
                    // in Derives.
                    Bases[name] = type.BaseType.IsNil ? null : Name(type.BaseType);
                    if ((type.Attributes & System.Reflection.TypeAttributes.Abstract) != 0) Abstract.Add(name);
                    // Each .ctor signature is decoded with this class as provider, giving one
                    // string[] of parameter type names per constructor; a class with no
                    // constructor gets an empty list.
                    Constructors[name] = type.GetMethods().Select(_Reader.GetMethodDefinition).Where(m => _Reader.GetString(m.Name) == ".ctor")
                        .Select(m => m.DecodeSignature(this, null).ParameterTypes.ToArray()).ToList();
                }
                ReadResourceKeys(pe);
            }
        }

        /// <summary>
        /// The literal keys the code hands a resource provider's GetString(key), which has no text of its own to fall back
        /// on: straight, or through a method of one string parameter that hands that on to it (ShowWarning(key)). Read
        /// from the IL, where the literal or the argument is loaded just before the call.
        /// </summary>
        private void ReadResourceKeys(PEReader pe)
        {
            // One entry per call: the calling method, the callee token, and what the instruction
            // just before loaded (a string literal, an argument index as an int, or null).
            List<System.Tuple<MethodDefinitionHandle, EntityHandle, object>> calls = new List<System.Tuple<MethodDefinitionHandle, EntityHandle, object>>();
            foreach (MethodDefinitionHandle method in _Reader.MethodDefinitions)
            {
                MethodDefinition body = _Reader.GetMethodDefinition(method);
                // A method with no body has RVA 0; the default BlobReader has no bytes, so the
                // loop is skipped but the class still gets a Literals entry.
                BlobReader il = body.RelativeVirtualAddress == 0 ? default(BlobReader) : pe.GetMethodBody(body.RelativeVirtualAddress).GetILReader();
                object loaded = null;
                string declaring = GetTypeFromDefinition(_Reader, body.GetDeclaringType(), 0);
                if (!Literals.ContainsKey(declaring)) Literals[declaring] = new HashSet<string>();
                while (il.RemainingBytes > 0)
                {
                    byte first = il.ReadByte();
                    // Two-byte opcodes start with the 0xFE prefix, so the next byte is read and
                    // joined to it to form the key.
                    OpCode code = _OpCodes[first == 0xFE ? unchecked((short)(0xFE00 | il.ReadByte())) : first];
                    int operand = 0;
                    // Operands are read only far enough to reach the next opcode, and their value
                    // is kept only for the sizes that tokens and argument indexes use.
                    switch (code.OperandType)
                    {
                        case OperandType.InlineNone: break;
                        case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: operand = il.ReadByte(); break;
                        case OperandType.InlineVar: operand = il.ReadUInt16(); break;
                        case OperandType.InlineI8: case OperandType.InlineR: il.ReadInt64(); break;
                        // A switch has a 4-byte count followed by that many 4-byte targets.
                        case OperandType.InlineSwitch: for (int n = il.ReadInt32(); n > 0; n--) il.ReadInt32(); break;
                        // Tokens, 4-byte branch targets and ints, and short floats are all 4
                        // bytes.
                        default: operand = il.ReadInt32(); break;
                    }
                    // loaded still holds the result of the previous instruction here, because it
                    // is replaced only after this check.
                    if (code == OpCodes.Call || code == OpCodes.Callvirt) calls.Add(System.Tuple.Create(method, MetadataTokens.EntityHandle(operand), loaded));
                    // Only the instruction right before the call counts: ldstr gives the literal,
                    // ldarg.0 to ldarg.3 give 0 to 3, and ldarg.s or ldarg give the operand.
                    // Anything else clears the value, so a key pushed earlier and then moved is
                    // not recognised.
                    loaded = code == OpCodes.Ldstr ? _Reader.GetUserString(MetadataTokens.UserStringHandle(operand))
                        : code.Value >= OpCodes.Ldarg_0.Value && code.Value <= OpCodes.Ldarg_3.Value ? code.Value - OpCodes.Ldarg_0.Value
                        : code == OpCodes.Ldarg_S || code == OpCodes.Ldarg ? (object)operand : null;
                    if (loaded is string) Literals[declaring].Add((string)loaded);
                }
            }
            // A GetString callee is a member reference named GetString, on a referenced type whose
            // name ends with ResourceProvider, that takes exactly one string.
            System.Func<EntityHandle, bool> isGetString = callee =>
            {
                if (callee.Kind != HandleKind.MemberReference) return false;
                MemberReference member = _Reader.GetMemberReference((MemberReferenceHandle)callee);
                return _Reader.GetString(member.Name) == "GetString" && member.Parent.Kind == HandleKind.TypeReference && Name(member.Parent).EndsWith("ResourceProvider")
                    && member.DecodeMethodSignature(this, null).ParameterTypes.SequenceEqual(new[] { "System.String" });
            };
            // Hand-on methods are those that call GetString with one of their own arguments.
            HashSet<EntityHandle> handOn = new HashSet<EntityHandle>(calls.Where(c => isGetString(c.Item2) && c.Item3 is int).Select(c => c.Item1).Where(m =>
            {
                MethodDefinition definition = _Reader.GetMethodDefinition(m);
                // The string parameter is argument 0 of a static method but argument 1 of an
                // instance method, where 0 is this.
                int key = (definition.Attributes & System.Reflection.MethodAttributes.Static) != 0 ? 0 : 1;
                // The method must take exactly one string and pass that very argument straight to
                // GetString.
                return definition.DecodeSignature(this, null).ParameterTypes.SequenceEqual(new[] { "System.String" }) && calls.Any(c => c.Item1 == m && isGetString(c.Item2) && Equals(c.Item3, key));
            }).Select(m => (EntityHandle)m));
            // A key is a literal loaded right before a call to GetString or to a hand-on method,
            // for example the literal passed to ShowWarning when ShowWarning forwards its
            // argument.
            foreach (System.Tuple<MethodDefinitionHandle, EntityHandle, object> call in calls.Where(c => c.Item3 is string && (isGetString(c.Item2) || handOn.Contains(c.Item2))))
                ResourceKeys.Add((string)call.Item3);
        }

        /// <summary>The classes of the assembly of that name beside the tests (the build's output), or null.</summary>
        public static AssemblyClasses Of(string assemblyName)
        {
            // The assembly is looked for beside the test assembly, and the name is trimmed because
            // in a package type name it follows a comma.
            string path = Path.Combine(Path.GetDirectoryName(typeof(AssemblyClasses).Assembly.Location), assemblyName.Trim() + ".dll");
            if (!_Loaded.ContainsKey(path)) _Loaded[path] = File.Exists(path) ? new AssemblyClasses(path) : null;
            return _Loaded[path];
        }

        /// <summary>The class a package names ("Namespace.Class, Assembly"): its constructors' parameter types, or null when the build has no such class.</summary>
        public static List<string[]> ConstructorsOf(string typeName)
        {
            // A null name, or one without exactly one comma, gives null.
            string[] parts = (typeName ?? string.Empty).Split(',');
            AssemblyClasses classes = parts.Length == 2 ? Of(parts[1]) : null;
            List<string[]> constructors;
            return classes != null && classes.Constructors.TryGetValue(parts[0].Trim(), out constructors) ? constructors : null;
        }

        /// <summary>True when the named class has that base class somewhere in its own assembly.</summary>
        public static bool Derives(string typeName, string baseName)
        {
            // Expects the "Class, Assembly" form and an assembly that exists in the build output.
            string[] parts = typeName.Split(',');
            AssemblyClasses classes = Of(parts[1]);
            string next;
            // The walk starts at the class itself, so a class counts as deriving from itself. A
            // base from another assembly is still compared, but it has no entry in Bases, so the
            // walk ends there.
            for (string name = parts[0].Trim(); name != null; name = classes.Bases.TryGetValue(name, out next) ? next : null)
            {
                if (name == baseName) return true;
            }
            return false;
        }

        /// <summary>
        /// A base can be a definition, a reference, or for a generic base a specification, which
        /// decodes to a name like Name&lt;args&gt;.
        /// </summary>
        private string Name(EntityHandle handle)
        {
            if (handle.Kind == HandleKind.TypeDefinition) return GetTypeFromDefinition(_Reader, (TypeDefinitionHandle)handle, 0);
            if (handle.Kind == HandleKind.TypeReference) return GetTypeFromReference(_Reader, (TypeReferenceHandle)handle, 0);
            return GetTypeFromSpecification(_Reader, null, (TypeSpecificationHandle)handle, 0);
        }

        public string GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind)
        {
            TypeDefinition type = reader.GetTypeDefinition(handle);
            TypeDefinitionHandle outer = type.GetDeclaringType();
            // A nested type gets its enclosing type's name and "+"; a top-level type gets its
            // namespace and ".".
            string prefix = outer.IsNil ? (type.Namespace.IsNil ? string.Empty : reader.GetString(type.Namespace) + ".") : GetTypeFromDefinition(reader, outer, 0) + "+";
            return prefix + reader.GetString(type.Name);
        }

        public string GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind)
        {
            TypeReference type = reader.GetTypeReference(handle);
            // A reference scoped by another type reference is a nested type; any other scope, such
            // as an assembly reference, adds only the namespace.
            string prefix = type.ResolutionScope.Kind == HandleKind.TypeReference ? GetTypeFromReference(reader, (TypeReferenceHandle)type.ResolutionScope, 0) + "+"
                : type.Namespace.IsNil ? string.Empty : reader.GetString(type.Namespace) + ".";
            return prefix + reader.GetString(type.Name);
        }

        public string GetTypeFromSpecification(MetadataReader reader, object context, TypeSpecificationHandle handle, byte rawTypeKind)
        {
            return reader.GetTypeSpecification(handle).DecodeSignature(this, context);
        }

        /// <summary>
        /// PrimitiveTypeCode names give System.String, System.Int32 and so on, the form the
        /// one-string parameter checks above compare against.
        /// </summary>
        public string GetPrimitiveType(PrimitiveTypeCode typeCode) { return "System." + typeCode; }
        public string GetSZArrayType(string elementType) { return elementType + "[]"; }
        /// <summary>
        /// A multi-dimensional array gets rank − 1 commas, so rank 2 gives T[,].
        /// </summary>
        public string GetArrayType(string elementType, ArrayShape shape) { return elementType + "[" + new string(',', shape.Rank - 1) + "]"; }
        public string GetByReferenceType(string elementType) { return elementType + "&"; }
        public string GetPointerType(string elementType) { return elementType + "*"; }
        public string GetPinnedType(string elementType) { return elementType; }
        /// <summary>
        /// Pinning and custom modifiers do not change the name.
        /// </summary>
        public string GetModifiedType(string modifier, string unmodifiedType, bool isRequired) { return unmodifiedType; }
        public string GetGenericInstantiation(string genericType, ImmutableArray<string> typeArguments) { return genericType + "<" + string.Join(",", typeArguments) + ">"; }
        /// <summary>
        /// Generic parameters are named by position, !0 for a type's and !!0 for a method's.
        /// </summary>
        public string GetGenericTypeParameter(object context, int index) { return "!" + index; }
        public string GetGenericMethodParameter(object context, int index) { return "!!" + index; }
        public string GetFunctionPointerType(MethodSignature<string> signature) { return "method"; }
    }
}
