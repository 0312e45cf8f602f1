// Stand-in for Android.Runtime (Mono.Android): JNI handle types, and the resource id table. Here the
// "compiled resources" are the app's Resource class (ids made by aapt) and its Resources/ files,
// embedded in the app assembly under "Resources/".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) => FullName = fullName;

        public string FullName { get; }

        public bool IsApplication { get; set; }
    }

    public static class ResourceIdManager
    {
        static readonly object gate = new object();
        static Assembly app;
        static Dictionary<int, (string Type, string Name)> byId;

        // Reads the ids of the application's Resource class (the assembly marked IsApplication).
        public static void UpdateIdValues()
        {
            // Builds, once, the table that Lookup, IdOf and the loaders use from the public static
            // int fields of the nested types in the IsApplication assembly's Resource class. If no
            // assembly is marked, byId stays null and the scan repeats on every call.
            lock (gate)
            {
                if (byId != null)
                    return;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var attr = asm.GetCustomAttribute<ResourceDesignerAttribute>();
                    if (attr == null || !attr.IsApplication)
                        continue;
                    var table = new Dictionary<int, (string, string)>();
                    foreach (var nested in asm.GetType(attr.FullName, true).GetNestedTypes())
                        foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                            table[(int)f.GetValue(null)] = (nested.Name.ToLowerInvariant(), f.Name);
                    app = asm;
                    byId = table;
                    return;
                }
            }
        }

        internal static (string Type, string Name) Lookup(int id)
        {
            UpdateIdValues();
            if (byId == null || !byId.TryGetValue(id, out var entry))
                throw new InvalidOperationException($"Resources$NotFoundException: Resource ID #0x{id:x}");
            return entry;
        }

        internal static int IdOf(string type, string name)
        {
            UpdateIdValues();
            name = name.Replace('.', '_');
            return byId?.FirstOrDefault(e => e.Value.Type == type && e.Value.Name == name).Key ?? 0;
        }

        // A resource file of the app, e.g. ("layout", "AlarmActivity", ".xml").
        internal static XDocument LoadXml(string path)
        {
            UpdateIdValues();
            using var stream = app?.GetManifestResourceStream("Resources/" + path)
                ?? throw new FileNotFoundException("No such resource in the app", path);
            return XDocument.Load(stream);
        }

        internal static IEnumerable<XDocument> LoadValues()
        {
            UpdateIdValues();
            foreach (var name in app?.GetManifestResourceNames().Where(n => n.StartsWith("Resources/values/")) ?? Enumerable.Empty<string>())
                yield return LoadXml(name.Substring("Resources/".Length));
        }

        internal static Assembly AppAssembly
        {
            get { UpdateIdValues(); return app; }
        }
    }
}
