/*
 * The BepInEx IL2CPP entry point. Load binds every setting to a static ConfigEntry that other
 * classes read, applies all Harmony patches declared in the assembly, and adds the ReportTicker
 * component. Debug writes to the log only when the LogDetallado setting is on.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SodRelaciones
{
    /// <summary>
    /// The same Guid is also the Harmony instance id used in Load.
    /// </summary>
    [BepInPlugin(Guid, "SoD Relaciones", "0.1.0")]
    public class Plugin : BasePlugin
    {
        public const string Guid = "modder.sod.relaciones";
        /// <summary>
        /// Set at the start of Load; other classes, such as Mails when a build fails, log through
        /// it.
        /// </summary>
        internal static ManualLogSource Logger;
        internal static ConfigEntry<float> TrustInfluence;
        internal static ConfigEntry<bool> DebugLog;
        internal static ConfigEntry<float> GraceHours;
        internal static ConfigEntry<int> SeriousTheftValue;
        internal static ConfigEntry<float> SeriousFineMultiplier;
        internal static ConfigEntry<bool> DebugKeys;
        internal static ConfigEntry<int> FakeIdPrice;
        internal static ConfigEntry<bool> DebugPanel;
        internal static ConfigEntry<bool> HideVanillaUnusual;
        internal static ConfigEntry<float> FeudMurderChance;

        /// <summary>
        /// Settings are bound before PatchAll, so patches and Debug can read their values. Debug
        /// dereferences DebugLog, so calling it before this point would throw.
        /// </summary>
        public override void Load()
        {
            Logger = Log;
            // The ranges and meanings in these descriptions are not enforced here; any value the
            // user enters is passed through.
            TrustInfluence = Config.Bind("Confianza", "Influencia", 0.3f,
                "Máximo que la confianza suma o resta a la probabilidad de éxito de las preguntas (0-1).");
            GraceHours = Config.Bind("Denuncias", "HorasParaPagar", 48f,
                "Horas de juego que tienes para pagar cada denuncia antes de la orden de búsqueda y el recargo.");
            SeriousTheftValue = Config.Bind("Denuncias", "ValorRoboGrave", 500,
                "Un robo por encima de este valor (en la misma escena) es delito grave: orden de búsqueda inmediata.");
            SeriousFineMultiplier = Config.Bind("Denuncias", "MultiplicadorMultaGrave", 5f,
                "Multiplicador del valor robado si hubo violencia o si no pagas a tiempo.");
            FakeIdPrice = Config.Bind("Identidad", "PrecioDNIFalso", 1500,
                "Lo que cobra el comerciante del mercado negro por un DNI falso.");
            HideVanillaUnusual = Config.Bind("Cotilleos", "OcultarPreguntaOriginal", true,
                "Oculta la pregunta del juego «¿Ha visto u oído algo inusual?»; en su lugar se usan los cotilleos del mod.");
            FeudMurderChance = Config.Bind("Enemistades", "ProbabilidadAsesinato", 0.15f,
                "Si el asesino de un caso tiene una enemistad, probabilidad de que elija a su enemigo como víctima (0-1).");
            DebugLog = Config.Bind("Depuración", "LogDetallado", false,
                "Escribe en el log los cambios de confianza y las comprobaciones de diálogo.");
            DebugPanel = Config.Bind("Depuración", "PanelConfianza", false,
                "Muestra arriba a la izquierda la confianza y actitud del ciudadano al que miras o con el que hablas.");
            DebugKeys = Config.Bind("Depuración", "TeclasDePrueba", false,
                "F7: menú de depuración. F9: +5000 de dinero (solo para probar el mod).");

            // Patches every [HarmonyPatch] class in this assembly, including the nested damage and
            // knockout patches in Police.
            new Harmony(Guid).PatchAll();
            AddComponent<ReportTicker>();
            Log.LogInfo("SoD Relaciones cargado");
        }

        internal static void Debug(string msg)
        {
            // Messages are dropped unless LogDetallado is true; errors are logged with Logger
            // directly.
            if (DebugLog.Value) Logger.LogInfo(msg);
        }
    }
}
