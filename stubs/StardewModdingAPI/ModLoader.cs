// Stand-in for the game's mod loader (SMAPI): loads one mod from its folder (manifest.json + EntryDll), gives it helper, monitor and manifest, and calls Entry.
using System.Reflection;

namespace StardewModdingAPI;

/// <summary>A loaded mod with the handles the host's part drives it through.</summary>
public sealed record LoadedMod(Mod Mod, ModHelper Helper, ModMonitor Monitor, Manifest Manifest);

public static class ModLoader
{
    /// <summary>
    /// Reads manifest.json of <paramref name="modFolder"/>, loads its EntryDll, creates the one <see cref="Mod"/> subclass in it,
    /// sets Helper, Monitor and ModManifest, and calls Entry. Other mods and their APIs are answered by <paramref name="modRegistry"/>
    /// (a new empty registry when null); the loaded mod is registered there too.
    /// </summary>
    public static LoadedMod Load(string modFolder, ModRegistryHelper? modRegistry = null)
    {
        string folder = Path.GetFullPath(modFolder);
        Manifest manifest = Manifest.Read(folder);
        string dllPath = Path.Combine(folder, manifest.EntryDll);
        if (!File.Exists(dllPath))
            throw new FileNotFoundException($"The mod '{manifest.Name}' names EntryDll '{manifest.EntryDll}', which is not in its folder.", dllPath);

        Assembly assembly = LoadAssembly(dllPath);
        Type[] modTypes = assembly.GetTypes()
            .Where(type => typeof(Mod).IsAssignableFrom(type) && !type.IsAbstract)
            .ToArray();
        if (modTypes.Length != 1)
            throw new InvalidOperationException($"'{manifest.EntryDll}' must hold exactly one Mod subclass; it holds {modTypes.Length}.");

        var mod = (Mod)(Activator.CreateInstance(modTypes[0])
            ?? throw new InvalidOperationException($"Could not create {modTypes[0].FullName}."));
        var monitor = new ModMonitor(manifest.Name);
        modRegistry ??= new ModRegistryHelper();
        var helper = new ModHelper(folder, manifest, monitor, modRegistry);
        mod.Helper = helper;
        mod.Monitor = monitor;
        mod.ModManifest = manifest;
        modRegistry.Register(manifest.UniqueID);
        // Each asset the game loads is offered to the mod (AssetRequested), and the edits it asks for are applied in priority order.
        StardewValley.LocalizedContentManager.AssetLoading += (name, data) => helper.Events.Content.RaiseAssetRequested(name).ApplyEdits(data);
        mod.Entry(helper);
        return new LoadedMod(mod, helper, monitor, manifest);
    }

    /// <summary>Uses the assembly if one of that name is already loaded (the host may reference the mod), else loads the file.</summary>
    private static Assembly LoadAssembly(string dllPath)
    {
        AssemblyName name = AssemblyName.GetAssemblyName(dllPath);
        Assembly? loaded = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(assembly => AssemblyName.ReferenceMatchesDefinition(assembly.GetName(), name));
        return loaded ?? Assembly.LoadFrom(dllPath);
    }
}
