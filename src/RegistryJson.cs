/*
 * Saves and loads the pin registry as indented JSON, honouring [Serializable] on the data types.
 * Save writes through a temporary file and then clears the registry's flags. Read fills in missing
 * lists and strips nulls, so callers can iterate without checks.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace ResourcePins;

public static class RegistryJson {
    static readonly JsonSerializerSettings Settings = new() {
        ContractResolver = new DefaultContractResolver {
            // the types are [Serializable], and the resolver ignores that by default
            IgnoreSerializableAttribute = false,
        },
    };

    public static string Write(RegistryData data) => JsonConvert.SerializeObject(data, Formatting.Indented, Settings);

    // back up once, on the first save after an upgrade
    public static void Save(PinRegistry registry, string path) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bak = path + ".v2.bak";
        if (registry.Migrated && File.Exists(path) && !File.Exists(bak)) File.Copy(path, bak);
        var tmp = path + ".tmp";
        // Serialisation and writing go to the .tmp file first, so if either throws, the existing
        // file is still untouched.
        File.WriteAllText(tmp, Write(registry.Export()));
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
        // The flags are cleared only after the move, so a save that throws leaves Dirty and
        // Migrated set.
        registry.Dirty = false;
        registry.Migrated = false;
    }

    public static RegistryData Read(string json) {
        // A file holding just null deserialises to null and is treated as an empty registry.
        var data = JsonConvert.DeserializeObject<RegistryData>(json, Settings) ?? new RegistryData();
        data.Pins ??= new List<PinRecord>();
        data.Ignored ??= new List<Spot>();
        data.Gone ??= new List<GoneNode>();
        // a stray null inside an otherwise valid file is dropped here
        data.Pins.RemoveAll(p => p == null);
        foreach (var p in data.Pins) {
            p.Members ??= new List<Member>();
            p.Chests ??= new List<ChestState>();
            p.Members.RemoveAll(m => m == null);
            p.Chests.RemoveAll(c => c == null);
        }
        return data;
    }
}
