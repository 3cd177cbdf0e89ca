using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace SodRelaciones;

/// <summary>
/// Presentación de denuncias y gravedad de los delitos
/// Filing reports and the seriousness of crimes.
/// </summary>
public static class Reports
{
    /// <summary>Ventana en la que nuevos delitos se consideran el mismo incidente
    /// Window in which new crimes count as the same incident.</summary>
    private const float SameIncidentWindow = 2f;

    // Cambios de confianza y multas
    // Trust changes and fines.
    private const float WitnessTrustLoss = 0.3f;
    /// <summary>
    /// Scaled by how well each acquaintance knows the witness.
    /// </summary>
    private const float RumourTrustLoss = 0.1f;

    /// <summary>
    /// Obstrucción y falsificación no están contempladas como delitos en el juego;
    /// se añaden aquí, con su multa propia.
    /// Obstruction and forgery aren't crimes in the game; they're added
    /// here, with their own fine.
    /// </summary>
    public const int ObstructionFine = 200;
    public const int ForgeryFine = 1000;

    /// <summary>
    /// Gravedad de cada delito.
    /// Seriousness of each crime.
    /// </summary>
    public static int Severity(StatusController.CrimeType crime) => crime switch
    {
        StatusController.CrimeType.Trespass => 1,       // allanamiento / entry without permission
        StatusController.CrimeType.Damage => 1,         // destrozos pequeños / small damage
        StatusController.CrimeType.TrafficViolation => 1, // infracción de tráfico / parquing
        StatusController.CrimeType.Robbery => 2,        // robo a mano armada / armed robbery
        StatusController.CrimeType.Assault => 3,        // amenaza / intimidación / intimidation
        StatusController.CrimeType.Murder => 4,         // asesinato / sospechoso de asesinato (expediente)
        _ => 1,
    };

    /// <summary>
    /// Added once per distinct crime type in a report. Unlisted types cost 100.
    /// </summary>
    private static int BaseFine(StatusController.CrimeType crime) => crime switch
    {
        StatusController.CrimeType.Trespass => 50,           // Entrar sin permiso / trespassing
        StatusController.CrimeType.Damage => 100,            // Pequeños destrozos / minor damage
        StatusController.CrimeType.TrafficViolation => 100,  // Infracción de tráfico / parquing
        StatusController.CrimeType.Robbery => 150,           // Robo / petty theft
        StatusController.CrimeType.Assault => 250,           // Intimidación / intimidation
        StatusController.CrimeType.Murder => 400,            // Asesinato
        _ => 100,
    };

    /// <summary>
    /// Crime list as readable text.
    /// </summary>
    public static string CrimeList(IEnumerable<StatusController.CrimeType> crimes)
        => string.Join(", ", crimes.Select(c => Texts.Get(CrimeKey(c))));

    /// <summary>
    /// The Texts key of each game crime.
    /// </summary>
    private static string CrimeKey(StatusController.CrimeType crime) => crime switch
    {
        StatusController.CrimeType.Trespass => "crime_trespassing",
        StatusController.CrimeType.Damage => "crime_vandalism",
        StatusController.CrimeType.TrafficViolation => "crime_traffic",
        StatusController.CrimeType.Robbery => "crime_theft",
        StatusController.CrimeType.Assault => "crime_assault",
        _ => "crime_murder",
    };

    /// <summary>
    /// All crimes as readable text — the game's ones first, then the added ones.
    /// </summary>
    public static string Describe(Report r)
    {
        // Game crimes are looked up by CrimeKey and added ones under "crime_" plus the name, so
        // ExtraCrimes must not be null.
        IEnumerable<string> items = r.Crimes.Select(c => Texts.Get(CrimeKey(c)))
            .Concat(r.ExtraCrimes.Select(k => Texts.Get("crime_" + k)));
        return string.Join(", ", items);
    }

    /// <summary>
    /// Denuncia inmediata (vecino que llama a la policía), registrada ya sin presentar.
    /// Immediate report (a neighbour calling the police), filed right away but not yet submitted.
    /// </summary>
    public static void FileNow(Human witness, string crimeKey, int fine, bool serious)
    {
        // FileAt is now, so the next Tick files it. Fine and Serious are taken as given instead of
        // being computed by SetCrimes.
        var now = SessionData.Instance.gameTime;
        var r = new Report
        {
            WitnessId = witness.humanID,
            WitnessName = witness.GetCitizenName(),
            ExtraCrimes = new List<string> { crimeKey },
            WitnessedAt = now,
            FileAt = now,
            Fine = fine,
            Serious = serious,
        };
        RelationState.Reports.Add(r);
        Plugin.Debug($"Denuncia inmediata de {r.WitnessName} por {crimeKey}: {fine}, grave: {serious}");
    }

    /// <summary>
    /// Cuando el testigo ya sabe tu nombre, denuncia los delitos que te vio cometer.
    /// Once the witness knows your name, they report the crimes they saw you commit.
    /// </summary>
    public static void ReportPastCrimes(Human witness)
    {
        var rec = RelationState.Get(witness);
        // With nothing seen, no report is made and RecognitionDone is left as it is.
        if (rec.SawCrimes.Count == 0) return;
        var now = SessionData.Instance.gameTime;
        var r = new Report
        {
            WitnessId = witness.humanID,
            WitnessName = witness.GetCitizenName(),
            Address = rec.SawCrimeAddress,
            WitnessedAt = now,
            FileAt = now + MinFileDelay,
        };
        // Copied because SawCrimes is cleared just below. The stolen value is 0 because SawCrimes
        // keeps no amount.
        SetCrimes(r, new List<StatusController.CrimeType>(rec.SawCrimes), 0);
        RelationState.Reports.Add(r);
        rec.SawCrimes.Clear();
        rec.RecognitionDone = true;
        Plugin.Debug($"{r.WitnessName} ya sabe tu nombre: denunciará {CrimeList(r.Crimes)} ({r.Fine})");
    }

    /// <summary>
    /// Delitos que te ven cometer ahora mismo (multas activas en la dirección actual más el
    /// allanamiento), con la dirección donde estás.
    /// The crimes being witnessed now (active fines at the current address plus
    /// trespassing), with the address you're at.
    /// </summary>
    private static List<StatusController.CrimeType> CurrentCrimes(out string addressName, out int addressId, out int stolenValue)
    {
        // Off any address the ID is -1, which matches only fines that have no address.
        var here = Player.Instance.currentGameLocation != null ? Player.Instance.currentGameLocation.thisAsAddress : null;
        addressName = here != null ? here.name : null;
        addressId = here != null ? here.id : -1;
        var crimes = CrimesAt(addressId, out stolenValue);
        if (Player.Instance.isTrespassing && !crimes.Contains(StatusController.CrimeType.Trespass))
            crimes.Add(StatusController.CrimeType.Trespass);
        return crimes;
    }

    /// <summary>
    /// Delitos ya reconocidos (multas activas) en una dirección dada o sin dirección concreta
    /// (-1), y valor robado.
    /// Already-recognised crimes (active fines) at a given address or without a
    /// specific one (-1), and how much was stolen.
    /// </summary>
    private static List<StatusController.CrimeType> CrimesAt(int addressId, out int stolenValue)
    {
        var crimes = new List<StatusController.CrimeType>();
        stolenValue = 0;
        foreach (var fine in StatusController.Instance.activeFineRecords)
        {
            // Fines without an address count at every address.
            if (fine.addressID != addressId && fine.addressID != -1) continue;
            // Each type is listed once, but the stolen value sums every robbery fine.
            if (!crimes.Contains(fine.crime)) crimes.Add(fine.crime);
            if (fine.crime == StatusController.CrimeType.Robbery)
                stolenValue += StolenValue(fine);
        }
        return crimes;
    }

    /// <summary>
    /// Asigna los delitos de una denuncia y recalcula su gravedad y su multa.
    /// Sets a report's crimes and recalculates its seriousness and fine.
    /// </summary>
    private static void SetCrimes(Report r, List<StatusController.CrimeType> crimes, int stolenValue)
    {
        var heavy = crimes.Contains(StatusController.CrimeType.Murder);
        r.Crimes = crimes;
        r.StolenValue = stolenValue;
        // Murder always makes a report serious. Otherwise it is serious only when the stolen value
        // is above the configured limit.
        r.Serious = heavy || stolenValue > Plugin.SeriousTheftValue.Value;
        // A murder report is surcharged up front, so Tick never adds a second surcharge when it
        // falls overdue.
        r.Surcharged = heavy;
        // Example with a multiplier of 1.5: Robbery plus Murder with 200 stolen is 150 + 400 + 200
        // + 100 = 850.
        r.Fine = crimes.Sum(BaseFine) + stolenValue + (heavy ? Surcharge(stolenValue) : 0);
    }

    /// <summary>
    /// Amplía las denuncias aún sin presentar con los delitos reconocidos después en la misma
    /// dirección.
    /// Widens unsubmitted reports with crimes recognised later at the same address.
    /// </summary>
    private static void MergePendingReports()
    {
        foreach (var r in RelationState.Reports)
        {
            // Only unfiled, live reports with a known address can grow.
            if (r.Filed || r.Cancelled || r.AddressId < 0) continue;
            var current = CrimesAt(r.AddressId, out var stolen);
            // Union keeps the old crimes first and drops duplicates, so it can only add.
            var merged = r.Crimes.Union(current).ToList();
            // CrimesAt already re-counts the earlier robbery fines, so summing would count them
            // twice. Max also keeps the old amount if those fines are gone.
            var total = System.Math.Max(stolen, r.StolenValue);
            // Comparing counts is enough because the union never removes crimes.
            if (merged.Count == r.Crimes.Count && total == r.StolenValue) continue; // nada nuevo
            SetCrimes(r, merged, total);
            Plugin.Debug($"Denuncia de {r.WitnessName} ampliada: {CrimeList(r.Crimes)}, robado {r.StolenValue}, " +
                      $"multa {r.Fine}, grave: {r.Serious}");
        }
    }

    /// <summary>
    /// La multa activa está cubierta por una denuncia en trámite (no hacen falta multas duplicadas).
    /// The active fine is covered by a report being processed (no duplicate fines needed).
    /// Covered fines are taken off the game's list, so only the others are charged on the spot.
    /// </summary>
    private static bool ActiveFinesCoveredByReport()
    {
        // Any open report at the fine's address counts, filed or not. Fines without an address
        // never match, because AddressId must be 0 or more. Backwards, so RemoveAt skips none.
        var fines = StatusController.Instance.activeFineRecords;
        var covered = false;
        for (int i = fines.Count - 1; i >= 0; i--)
            foreach (var r in RelationState.Reports)
                if (!r.Cancelled && !r.Paid && r.AddressId >= 0 && r.AddressId == fines[i].addressID)
                {
                    fines.RemoveAt(i);
                    covered = true;
                    break;
                }
        return covered;
    }

    private static int StolenValue(StatusController.FineRecord fine)
    {
        // Uses the item's value rounded, or else a tenth of the forced penalty with integer
        // division (255 gives 25).
        if (fine.objectID > -1 && CityData.Instance.savableInteractableDictionary.TryGetValue(fine.objectID, out var item) && item != null)
            return UnityEngine.Mathf.RoundToInt(item.val);
        if (fine.forcedPenalty > 0)
            return fine.forcedPenalty / 10;
        return 0;
    }

    private static void OnWitness(Human witness)
    {
        if (witness == null || witness.isPlayer || witness.isDead) return;
        var now = SessionData.Instance.gameTime;
        var rec = RelationState.Get(witness);
        // Sightings within the same-incident window after the last counted one are ignored.
        if (now - rec.LastWitnessTime < SameIncidentWindow) return;

        var crimes = CurrentCrimes(out var addressName, out var addressId, out var stolenValue);
        // LastWitnessTime is set only below, so a plain sighting does not start the window.
        if (crimes.Count == 0) return; // te ve sin más / just spots you
        rec.LastWitnessTime = now;
        Plugin.Debug($"{witness.GetCitizenName()} te ha visto cometer: {CrimeList(crimes)} en {addressName} " +
                  $"(robado: {stolenValue}, sabe tu nombre: {rec.Identity == IdentityGiven.RealName})");

        // Trust loss and the rumour happen whether or not the witness knows the name.
        RelationState.AddTrust(witness, -WitnessTrustLoss, "te ha visto cometer un delito");
        SpreadRumour(witness);

        // Sin nombre no hay denuncia.
        // Without a name there's no report.
        if (rec.Identity != IdentityGiven.RealName)
        {
            // Guarda dirección y delitos por si sabe tu nombre más adelante
            // Stores address and crimes in case they learn your name later.
            foreach (var c in crimes)
                if (!rec.SawCrimes.Contains(c)) rec.SawCrimes.Add(c);
            // The crimes accumulate but only the latest address name is kept. No address ID is
            // stored, so the later report from ReportPastCrimes has none.
            rec.SawCrimeAddress = addressName;
            // Re-armed so the next recognition files these crimes.
            rec.RecognitionDone = false;
            return;
        }

        // Uniform in 0.25..1.5 game hours.
        var fileIn = MinFileDelay + (float)new System.Random().NextDouble() * (MaxFileDelay - MinFileDelay);
        var report = new Report
        {
            WitnessId = witness.humanID,
            WitnessName = witness.GetCitizenName(),
            Address = addressName,
            AddressId = addressId,
            WitnessedAt = now,
            FileAt = now + fileIn,
        };
        SetCrimes(report, crimes, stolenValue);
        RelationState.Reports.Add(report);
        Plugin.Debug($"Denuncia programada para dentro de {fileIn:0.00} h de juego");
    }

    /// <summary>
    /// El testigo lo cuenta a sus conocidos: cuanto mejor lo conocen, más desconfían de ti.
    /// The witness tells their acquaintances: the better they know them, the more
    /// they distrust you.
    /// </summary>
    internal static void SpreadRumour(Human witness)
    {
        var spread = 0;
        foreach (var acquaintance in witness.acquaintances)
        {
            var other = acquaintance.with;
            if (other == null || other.isPlayer || other.isDead) continue;
            // Example: known 0.5 gives 0.05. When known is below 0.1 the hit is under 0.01, so it
            // is skipped and no record is created.
            var hit = RumourTrustLoss * UnityEngine.Mathf.Clamp01(acquaintance.known);
            if (hit >= 0.01f)
            {
                // Creates the record at initial trust the first time, then subtracts the hit.
                var oRec = RelationState.Get(other);
                oRec.Trust = UnityEngine.Mathf.Clamp01(oRec.Trust - hit);
                spread++;
            }
        }
        Plugin.Debug($"Rumor: {spread} conocidos de {witness.GetCitizenName()} desconfían más de ti");
    }

    /// <summary>
    /// Counts ticks. Every 30th one logs a summary.
    /// </summary>
    private static int _heartbeat;

    /// <summary>
    /// Presenta las denuncias cuyo momento ha llegado y aplica el recargo a las que vencen sin pagar.
    /// Files the reports whose time has come and surcharges those left unpaid past the deadline.
    /// </summary>
    public static void Tick()
    {
        if (SessionData.Instance == null || !SessionData.Instance.startedGame) return;
        Aliases.LogTraderLocation();
        var now = SessionData.Instance.gameTime;
        if (++_heartbeat % 30 == 0)
        {
            var pending = RelationState.Reports.Where(r => !r.Filed && !r.Cancelled).ToList();
            if (pending.Count > 0)
                Plugin.Debug($"Seguimiento: hora de juego {now:0.00}, {pending.Count} denuncia(s) por presentar, " +
                          $"la próxima a las {pending.Min(r => r.FileAt):0.00}");
        }

        foreach (var report in RelationState.Reports)
        {
            if (report.Filed || report.Cancelled || now < report.FileAt) continue;
            CityData.Instance.citizenDictionary.TryGetValue(report.WitnessId, out var witness);
            // A witness who is missing or dead cancels the report for good.
            if (witness == null || witness.isDead)
            {
                report.Cancelled = true;
                Plugin.Debug("Denuncia de " + report.WitnessName + " cancelada: el testigo ya no puede denunciar");
            }
            else if (witness.ai != null && witness.ai.ko)
            {
                // A knocked-out witness is retried half an hour later and the report is not
                // cancelled.
                report.FileAt = now + 0.5f;
            }
            else
            {
                report.Filed = true;
                report.DueAt = now + Plugin.GraceHours.Value;
                // Pending fines grow only when a report is filed.
                RelationState.PendingFines += report.Fine;
                Notify(string.Format(Texts.Get(report.Serious ? "msg_reported_serious" : "msg_reported"),
                    report.WitnessName, Describe(report), CityControls.Instance.cityCurrency + report.Fine));
                if (report.Serious) RelationState.Wanted = true;
                Plugin.Debug($"Denuncia presentada por {report.WitnessName}: {report.Fine}. Multas pendientes: {RelationState.PendingFines}, " +
                          $"plazo hasta las {report.DueAt:0.0}");
            }
        }

        // This pass runs after filing, so with a grace of 0 a report can fall overdue in the same
        // tick.
        var surcharge = 0;
        var overdue = false;
        foreach (var report in RelationState.Reports)
        {
            if (!report.Filed || report.Paid || now < report.DueAt) continue;
            overdue = true;
            // Each report is surcharged at most once.
            if (report.Surcharged) continue;
            report.Surcharged = true;
            var extra = Surcharge(report.StolenValue);
            report.Fine += extra;
            surcharge += extra;
        }
        // The notice repeats only when a new surcharge appears or the player is not yet wanted, so
        // it does not fire every tick.
        if (overdue && RelationState.PendingFines > 0 && (surcharge > 0 || !RelationState.Wanted))
        {
            RelationState.PendingFines += surcharge;
            RelationState.Wanted = true;
            Notify(string.Format(Texts.Get("msg_wanted"), CityControls.Instance.cityCurrency + RelationState.PendingFines));
            Plugin.Debug($"Plazo vencido: recargo de {surcharge}, total {RelationState.PendingFines}. Orden de búsqueda activa");
        }
    }

    /// <summary>
    /// Example: 200 stolen with a multiplier of 1.5 gives 100. A multiplier of 1 or nothing stolen
    /// gives 0.
    /// </summary>
    private static int Surcharge(int stolenValue)
        => UnityEngine.Mathf.RoundToInt(stolenValue * (Plugin.SeriousFineMultiplier.Value - 1f));

    internal static void Notify(string msg)
        => InterfaceController.Instance.NewGameMessage(InterfaceController.GameMessageType.notification, 0, msg, InterfaceControls.Icon.PeopleWaiting);

    /// <summary>
    /// In game hours, the same unit as gameTime.
    /// </summary>
    private const float MinFileDelay = 0.25f;  // el más rápido en presentar / fastest to file
    private const float MaxFileDelay = 1.5f;   // el más lento / slowest

    [HarmonyPatch(typeof(StatusController), nameof(StatusController.FineEscapeCheck))]
    private static class EscapePatch
    {
        private static void Prefix()
        {
            // Runs before the game's escape check. Errors are swallowed so the game's method still
            // runs.
            try { MergePendingReports(); }
            catch (System.Exception e) { Plugin.Logger.LogError("Error ampliando denuncias: " + e); }
        }
    }

    [HarmonyPatch(typeof(StatusController), nameof(StatusController.PayActiveFines))]
    private static class CaughtInsidePatch
    {
        private static void Prefix(out int __state)
        {
            // -1 tells the Postfix that no fine was deferred.
            __state = -1;
            try
            {
                // Antes de cobrar las multas en el momento, amplía las denuncias pendientes
                // Before charging fines on the spot, widens the pending reports.
                MergePendingReports();
                // The fines that a report already covers leave the list before the game charges.
                if (ActiveFinesCoveredByReport()) __state = GameplayController.Instance.money;
            }
            catch (System.Exception e) { Plugin.Logger.LogError("Error comprobando multas en el momento: " + e); }
        }

        private static void Postfix(int __state)
        {
            if (__state < 0) return;
            // What the game charged is for the fines that no report covers; nothing is refunded.
            var spent = __state - GameplayController.Instance.money;
            // No se cobran ahora: se cobran con la denuncia
            // They aren't deducted now: they're collected with the report.
            Notify(Texts.Get("msg_fine_deferred"));
            Plugin.Debug($"Multas en el momento cubiertas por una denuncia: se pagarán con ella (cobrado ahora: {spent})");
        }
    }

    [HarmonyPatch(typeof(NewAIController), nameof(NewAIController.SetPersueTarget))]
    private static class PursuitPatch
    {
        private static void Postfix(NewAIController __instance, Actor newTarget)
        {
            // Only a pursuit aimed at the player counts as witnessing.
            if (newTarget == null || !newTarget.isPlayer) return;
            try { OnWitness(__instance.human); }
            catch (System.Exception e) { Plugin.Logger.LogError("Error registrando testigo: " + e); }
        }
    }
}
