using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace DTMASDXXXX.Tests.Package
{
    /// <summary>
    /// The classes of an assembly file as its metadata describes them, without loading any type (the WPF controls can't
    /// load under Mono): each class's base class and the parameter types of its constructors, by full name.
    /// </summary>
    internal sealed class AssemblyClasses : ISignatureTypeProvider<string, object>
    {
        private static readonly Dictionary<string, AssemblyClasses> _Loaded = new Dictionary<string, AssemblyClasses>();
        private readonly MetadataReader _Reader;
        public readonly Dictionary<string, string> Bases = new Dictionary<string, string>();
        public readonly Dictionary<string, List<string[]>> Constructors = new Dictionary<string, List<string[]>>();
        public readonly HashSet<string> Abstract = new HashSet<string>();

        private AssemblyClasses(string path)
        {
            using (PEReader pe = new PEReader(new MemoryStream(File.ReadAllBytes(path))))
            {
                _Reader = pe.GetMetadataReader();
                foreach (TypeDefinitionHandle handle in _Reader.TypeDefinitions)
                {
                    TypeDefinition type = _Reader.GetTypeDefinition(handle);
                    string name = GetTypeFromDefinition(_Reader, handle, 0);
                    Bases[name] = type.BaseType.IsNil ? null : Name(type.BaseType);
                    if ((type.Attributes & System.Reflection.TypeAttributes.Abstract) != 0) Abstract.Add(name);
                    Constructors[name] = type.GetMethods().Select(_Reader.GetMethodDefinition).Where(m => _Reader.GetString(m.Name) == ".ctor")
                        .Select(m => m.DecodeSignature(this, null).ParameterTypes.ToArray()).ToList();
                }
            }
        }

        /// <summary>The classes of the assembly of that name beside the tests (the build's output), or null.</summary>
        public static AssemblyClasses Of(string assemblyName)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(AssemblyClasses).Assembly.Location), assemblyName.Trim() + ".dll");
            if (!_Loaded.ContainsKey(path)) _Loaded[path] = File.Exists(path) ? new AssemblyClasses(path) : null;
            return _Loaded[path];
        }

        /// <summary>The class a package names ("Namespace.Class, Assembly"): its constructors' parameter types, or null when the build has no such class.</summary>
        public static List<string[]> ConstructorsOf(string typeName)
        {
            string[] parts = (typeName ?? string.Empty).Split(',');
            AssemblyClasses classes = parts.Length == 2 ? Of(parts[1]) : null;
            List<string[]> constructors;
            return classes != null && classes.Constructors.TryGetValue(parts[0].Trim(), out constructors) ? constructors : null;
        }

        /// <summary>True when the named class has that base class somewhere in its own assembly.</summary>
        public static bool Derives(string typeName, string baseName)
        {
            string[] parts = typeName.Split(',');
            AssemblyClasses classes = Of(parts[1]);
            string next;
            for (string name = parts[0].Trim(); name != null; name = classes.Bases.TryGetValue(name, out next) ? next : null)
            {
                if (name == baseName) return true;
            }
            return false;
        }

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
            string prefix = outer.IsNil ? (type.Namespace.IsNil ? string.Empty : reader.GetString(type.Namespace) + ".") : GetTypeFromDefinition(reader, outer, 0) + "+";
            return prefix + reader.GetString(type.Name);
        }

        public string GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind)
        {
            TypeReference type = reader.GetTypeReference(handle);
            string prefix = type.ResolutionScope.Kind == HandleKind.TypeReference ? GetTypeFromReference(reader, (TypeReferenceHandle)type.ResolutionScope, 0) + "+"
                : type.Namespace.IsNil ? string.Empty : reader.GetString(type.Namespace) + ".";
            return prefix + reader.GetString(type.Name);
        }

        public string GetTypeFromSpecification(MetadataReader reader, object context, TypeSpecificationHandle handle, byte rawTypeKind)
        {
            return reader.GetTypeSpecification(handle).DecodeSignature(this, context);
        }

        public string GetPrimitiveType(PrimitiveTypeCode typeCode) { return "System." + typeCode; }
        public string GetSZArrayType(string elementType) { return elementType + "[]"; }
        public string GetArrayType(string elementType, ArrayShape shape) { return elementType + "[" + new string(',', shape.Rank - 1) + "]"; }
        public string GetByReferenceType(string elementType) { return elementType + "&"; }
        public string GetPointerType(string elementType) { return elementType + "*"; }
        public string GetPinnedType(string elementType) { return elementType; }
        public string GetModifiedType(string modifier, string unmodifiedType, bool isRequired) { return unmodifiedType; }
        public string GetGenericInstantiation(string genericType, ImmutableArray<string> typeArguments) { return genericType + "<" + string.Join(",", typeArguments) + ">"; }
        public string GetGenericTypeParameter(object context, int index) { return "!" + index; }
        public string GetGenericMethodParameter(object context, int index) { return "!!" + index; }
        public string GetFunctionPointerType(MethodSignature<string> signature) { return "method"; }
    }
}
