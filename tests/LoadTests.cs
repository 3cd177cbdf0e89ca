/*
 * Loads the plugin directly with a ConfigFile in a temporary folder, then uses Harmony's patch
 * registry to check that every class marked [HarmonyPatch] in the plugin assembly is applied to
 * its target method. It finally reads the written config file back to check the default settings.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using SodRelaciones;
using Xunit;

namespace Tests;

public class LoadTests
{
    [Fact]
    public void LoadAppliesEveryPatchAndWritesTheTenSettings()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("sodrel").FullName, "BepInEx", "config", Plugin.Guid + ".cfg");
        var plugin = new Plugin { Log = BepInEx.Logging.Logger.CreateLogSource("SoD Relaciones"), Config = new ConfigFile(path, true) };
        plugin.Load();

        var patchClasses = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
        // Adding or removing a patch class changes this count.
        Assert.Equal(24, patchClasses.Count);
        foreach (var type in patchClasses)
        {
            var info = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(type));
            var target = AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
            var patches = Harmony.GetPatchInfo(target);
            // A class only counts as applied if its target has a prefix or postfix owned by
            // Plugin.Guid whose method is declared in that very class.
            Assert.True(patches != null && patches.Prefixes.Concat(patches.Postfixes).Any(p => p.owner == Plugin.Guid && p.PatchMethod.DeclaringType == type),
                $"{type.Name} is not on {info.declaringType.Name}.{info.methodName}");
        }

        var text = File.ReadAllText(path);
        // The defaults are checked as plain text, so renaming a setting or changing its default
        // breaks this check.
        foreach (var setting in new[] { "Influencia = 0.3", "HorasParaPagar = 48", "ValorRoboGrave = 500", "MultiplicadorMultaGrave = 5",
                     "PrecioDNIFalso = 1500", "OcultarPreguntaOriginal = True", "ProbabilidadAsesinato = 0.15",
                     "LogDetallado = False", "PanelConfianza = False", "TeclasDePrueba = False" })
            Assert.Contains(setting, text);
    }
}
