/*
 * Covers persistence and tooling. Saving writes a JSON sidecar next to the save file and loading
 * reads it back, with older file names, older versions and unreadable files all handled. Language
 * switches reload the texts, and broken speech is dropped with a logged warning. The debug menu,
 * the info panel, the F8 identity line and the black-market log line that appears once per game
 * are checked under the settings that enable them.
 */
using System.IO;
using Xunit;
using static Tests.Host;

namespace Tests;

/// <summary>Save and load, language, speech guards, and the debug tools.</summary>
public class SaveDebugTests
{
    /// <summary>
    /// Only Ana's night sighting of Diego, which is enough to give her a diary entry.
    /// </summary>
    private const string Night = "wait 1; time 23; move Ana 150; move Diego ElmStreet; move Diego 102; move Ana 101; ";

    [Fact]
    public void TheStateIsSavedBesideTheGameAndComesBackOnLoadOnly()
    {
        // A fresh temporary folder keeps each run's sidecar files apart.
        var dir = Directory.CreateTempSubdirectory("sodrel").FullName;
        // The state saved with slot1.sav is wiped by new, so Ana asks who you are and has no
        // messages; load then restores her knowing you, the report in the tray and her diary.
        var o = Run(Night + "goto 101; talk Ana; ask 2; bye; crime Trespass; chase Ana; wait 100; save slot1.sav; new; talk Ana; bye; messages Ana; tray; " +
                    "load slot1.sav; talk Ana; bye; wait 5; messages Ana; tray", Settings(), dir: dir);
        // The sidecar name replaces the .sav extension with .sodrel.json.
        Assert.Matches(@"Guardadas \d+ relaciones y 1 denuncias en slot1.sodrel.json", After(o, "save slot1.sav"));
        Assert.Contains("\"Identity\":1", File.ReadAllText(Path.Combine(dir, "slot1.sodrel.json")));
        Assert.Contains("Ana Ortega: And who are you?", After(o, "talk Ana", 2));
        Assert.Contains("[messages] Ana Ortega: 0", After(o, "messages Ana"));
        Assert.Equal("[tray] Inspect\n[game] you use Case tray: Inspect\n", After(o, "tray"));
        Assert.Matches(@"Cargadas \d+ relaciones y 1 denuncias de", After(o, "load slot1.sav"));
        Assert.Contains("  • Ana Ortega: trespassing (Ash Court 1A) — $50", After(o, "tray", 2));
        Assert.DoesNotContain("who are you", After(o, "talk Ana", 3));
        Assert.Contains("[messages] Ana Ortega: 1\n  Ana Ortega -> Ana Ortega (23:00)\n    Diary — Day 1, 23:00", After(o, "messages Ana", 2));

        // An older sidecar name is found too; an unreadable one leaves a fresh state.
        File.Move(Path.Combine(dir, "slot1.sodrel.json"), Path.Combine(dir, "slot1.sod.sodrel.json"));
        // The renamed file still loads, and Ana's knowledge of your name comes back from it.
        o = Run("load slot1.sav; goto 101; talk Ana", Settings(), dir: dir);
        Assert.Contains("slot1.sod.sodrel.json", After(o, "load slot1.sav"));
        Assert.DoesNotContain("who are you", After(o, "talk Ana"));
        // An older sidecar with fines but no reports shows the fines without hours.
        File.WriteAllText(Path.Combine(dir, "slot1.sodrel.json"), "{\"Version\":3,\"PendingFines\":120}");
        // A version 3 file that holds only PendingFines gives a neutral grey HUD showing the
        // amount and no hours.
        o = Run("load slot1.sav; wait 1; screen", Settings(), dir: dir);
        Assert.Equal("[screen] SodRelFinesHUD/Text RGBA(0.95, 0.95, 0.95, 1.00): $120\n", After(o, "screen"));
        File.WriteAllText(Path.Combine(dir, "slot1.sodrel.json"), "{ not json");
        // Unparseable JSON logs an error and leaves a fresh state, so Ana asks who you are again.
        o = Run("load slot1.sav; goto 101; talk Ana", Settings(), dir: dir);
        Assert.Contains("[Error  :SoD Relaciones] No se pudo cargar el estado de relaciones", After(o, "load slot1.sav"));
        Assert.Contains("Ana Ortega: And who are you?", After(o, "talk Ana"));
    }

    [Fact]
    public void TheLanguageFollowsTheGameAndAReloadPutsTheTextsBack()
    {
        // The tray entry and the form title follow whichever language was set last before the tray
        // was opened.
        var o = Run("goto 101; lang Spanish; talk Ana; ask 2; bye; crime Trespass; chase Ana; wait 100; tray; press 0; lang English; tray", Settings());
        Assert.Contains("  2. Soy Sam Marlowe.\n", After(o, "talk Ana"));
        Assert.Contains("Ana Ortega: Encantada. ¿En qué puedo ayudarle?", After(o, "ask 2"));
        Assert.Contains("[tray] Inspect, Formulario de multas\n[popup] Formulario de multas", After(o, "tray"));
        Assert.Contains("[tray] Inspect, Fines form\n[popup] Fines form", After(o, "tray", 2));
    }

    [Fact]
    public void BrokenBubblesAndKeylessSpeechAreDroppedAndTheGameGoesOn()
    {
        // Kim's speech contains a line with an empty key; the guard drops it with a warning that
        // includes the stack, and the conversation still reaches her question.
        var o = Run("goto 202; talk Kim; ask 2; wait 10", Settings());
        var talk = After(o, "talk Kim");
        Assert.Contains("[Warning:SoD Relaciones] Frase descartada sin clave (diccionario 'dds.blocks', clave ''):", talk);
        Assert.Contains("at SodRelaciones.NullSpeechGuard.Prefix", talk);
        Assert.Contains("Kim Park: And who are you?", talk);
        Assert.Contains("Bocadillo de texto roto eliminado", After(o, "wait 10"));
    }

    [Fact]
    public void TheDebugMenuRunsEachCommandAndRefusesCitizenCommandsWithoutOne()
    {
        var keys = "";
        // After looking at Ana, each Right runs the selected menu row and each Down moves to the
        // next one, fourteen times over, so every row listed below runs once; the earlier Right,
        // made with no citizen looked at, is refused.
        for (int i = 0; i < 14; i++) keys += "key Right; key Down; ";
        var o = Run("key F7; wait 1; screen; key Down; key Right; look Ana; " + keys + "key F7; screen", Settings(keys: true));
        Assert.Contains("[screen] SodRelDebugMenu/Text RGBA(1.00, 1.00, 1.00, 1.00): <b>Depuración</b>", After(o, "screen"));
        Assert.Contains("   <color=#777777>Confianza +0,2</color>", After(o, "screen"));
        Assert.Contains("[message] Depuración: mira a un ciudadano primero", After(o, "key Right"));
        foreach (var line in new[]
                 {
                     "Depuración: Confianza +0,2 → Ana Ortega", "Depuración: Confianza -0,2 → Ana Ortega",
                     "[message] Depuración: Ana Ortega tiene cotilleos nuevos de cada tipo",
                     "y diario creados en el ordenador de Ana Ortega", "cotilleos de Ana Ortega volcados al log", "rumores propagados",
                     "[message] Testigos: ", "[message] Depuración: borrados 0 correos de cotilleo antiguos", "enemistades volcadas al log",
                     "enemistades creadas", "llegadas tarde", "[message] Depuración: Ana Ortega lo ha olvidado todo", "[money] +5000 (Debug)",
                     "[message] Depuración: tiempo rápido",
                 })
            Assert.Contains(line, o);
        // The closing F7 removes the menu from the screen.
        Assert.DoesNotContain("SodRelDebugMenu", After(o, "screen", 2));

        // With keys: false the debug keys do nothing: no menu appears, and cash stays at 3000
        // without the +5000 row.
        o = Run("key F7; key F9; wait 1; screen; money", Settings(keys: false));
        Assert.Equal("", After(o, "screen"));
        Assert.Contains("[money] 3000", After(o, "money"));
    }

    [Fact]
    public void TheInfoPanelShowsTheCitizenLookedAtAndF8ListsYourPapers()
    {
        // panel: true shows the info panel for the citizen being looked at, and after witnessing a
        // trespass Bruno shows as hostile.
        var o = Run("goto 102; crime Trespass; chase Bruno; look Bruno; wait 1; screen; look none; wait 1; screen; key F8; key F9", Settings(panel: true));
        var panel = After(o, "screen");
        Assert.Contains("[screen] SodRelDebugPanel/Text RGBA(1.00, 1.00, 1.00, 1.00): <b>Bruno Vidal</b>  confianza 0.16", panel);
        Assert.Contains("Actitud: <color=#ff5040>Hostil (no habla)</color>\nTe conoce: aún no ha preguntado\nTestigo: paranoico\n", panel);
        Assert.Contains("Te vio: trespassing\n", panel);
        Assert.Contains("fuera del trabajo · amabilidad 0.30", panel);
        // Looking at nobody clears the panel.
        Assert.Equal("", After(o, "screen", 2));
        // The alias can be any two words, so it is matched by pattern.
        Assert.Matches(@"\[message\] ID: Sam Marlowe · Alias, no papers: \w+ \w+\n", After(o, "key F8"));
        Assert.Equal("", After(o, "key F9"));
    }

    [Fact]
    public void TheBlackMarketIsLoggedOnceAGame()
    {
        // The line is logged once in the first game and again after new starts another game, and
        // with log: false it never appears.
        var o = Run("wait 2; new; wait 2", Settings());
        const string line = "Mercado negro: The Cellar — edificio Dock Warehouse, calle Dock Street, planta -1, contraseña swordfish";
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(After(o, "wait 2"), line));
        Assert.Contains(line, After(o, "wait 2", 2));
        Assert.DoesNotContain(line, Run("wait 2", Settings(log: false)));
    }
}
