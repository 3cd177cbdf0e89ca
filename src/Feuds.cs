using BepInEx.Logging;
using HarmonyLib;
using Il2CppSystem.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SodRelaciones;

// ENEMISTADES: dos ciudadanos que se detestan; el juego sólo conoce la amistad (Acquaintance.like),
// los pleitos son otra cosa. Las siembra la ciudad al cargar: vecinos del mismo bloque (con poco
// aprecio, para que no salgan amigos), compañeros del mismo empleador y miembros del mismo club.
//  - RUMORES: de noche, un enemigo vecino puede inventarse bulos sobre el otro (Gossip.AddRumour);
//  - QUEJA: el ciudadano puede quejarse una vez de su enemigo y, más tarde, dar los detalles;
//  - ASESINATO: el asesino puede cambiar su víctima por su enemigo.
public static class Feuds
{
    private const float MaxLike = 0.42f;
    private const float PairChance = 0.5f;
    // Una enemistad vecinal por cada tantos ciudadanos, y una laboral por cada tantos otros.
    private const int CitizensPerFeud = 12, CitizensPerWorkFeud = 20;
    private const float ClubFeudChance = 0.5f;
    private const float SlanderPerHour = 0.04f;   // por enemigo y hora nocturna
    // Sólo inventan bulos los poco amables; de día, de vez en cuando, sale una carta entre enemigos.
    private const float SlanderMaxAgreeableness = 0.6f;
    private const float MailPerHour = 0.01f;

    /// <summary>
    /// Makes the next Tick only record the hour.
    /// </summary>
    public static void Reset() => _lastHour = -1;

    // Hay enemistad, ya se ha quejado y todavía no se le han dado detalles (ToldBy* / DetailedBy*).
    public static bool HasGrievanceDetails(Human h)
    {
        var f = Of(h);
        if (f == null) return false;
        return f.AId == h.humanID ? f.ToldByA && !f.DetailedByA : f.ToldByB && !f.DetailedByB;
    }

    // Los detalles: desde cuándo lo soporta y, si corre un bulo suyo aún no contado, lo suelta;
    // y el nombre y la casa del otro. Quedan marcados como dados (DetailedBy*).
    public static System.Collections.Generic.List<string> GrievanceDetails(Human h, out Human person,
        out NewAddress place)
    {
        person = null; place = null;
        var lines = new System.Collections.Generic.List<string>();
        var f = Of(h);
        // Marked as detailed even when the rival can no longer be found, so the details are only
        // offered once.
        if (f != null) { if (f.AId == h.humanID) f.DetailedByA = true; else f.DetailedByB = true; }
        var rival = f != null ? Rival(f, h) : null; if (rival == null) return lines; person = rival;
        if (f.Kind == "neighbour") place = rival.home;
        // Real elapsed days (at least 1) plus an extra 20–199 days. The extra is seeded by the
        // pair's ids, so repeated details give the same figure. For example, 1 + 119 = 120 days
        // reads as 4 months.
        int days = Mathf.Max(1, Mathf.RoundToInt((Now - f.Since) / 24f))
            + new System.Random(f.AId * 31 + f.BId).Next(20, 200);
        lines.Add(string.Format(Texts.Variant("grievance_more_" + f.Cause), rival.GetCitizenName(), Months(days)));
        // Only a rumour this citizen both witnessed and invented. Marking it Told keeps it from
        // being repeated.
        var r = RelationState.Rumours.FirstOrDefault(x => x.WitnessId == h.humanID && x.FabricatedBy == h.humanID && !x.Told);
        if (r != null && h.TryCast<Citizen>() != null)
        {
            r.Told = true; r.ToldAt = Now;
            lines.Add(Texts.Variant("grievance_more_and") + " " + Gossip.Phrase(r, h));
        }
        Plugin.Debug($"Detalles de la enemistad de {h.GetCitizenName()} con {rival.GetCitizenName()} ({f.Kind}/{f.Cause})"
            + (r != null ? ", y suelta su bulo" : ""));
        return lines;
    }

    /// <summary>
    /// Under 45 days the text is a fixed "weeks" string; from 45 days up it gives days/30 rounded,
    /// so 45 shows as 2 months.
    /// </summary>
    private static string Months(int days) => days >= 45
        ? string.Format(Texts.Get("feud_months"), Mathf.RoundToInt(days / 30f)) : Texts.Get("feud_weeks");

    private static float Now => SessionData.Instance.gameTime;

    // Enemistad (de RelationState) en la que interviene h.
    public static Feud Of(Human h)
        => h == null ? null : RelationState.Feuds.FirstOrDefault(f => f.AId == h.humanID || f.BId == h.humanID);

    public static Human Rival(Feud f, Human h) => Gossip.HumanById(f.AId == h.humanID ? f.BId : f.AId);

    public static void Seed()
    {
        RelationState.FeudsSeeded = true;
        var all = CityData.Instance.citizenDirectory;
        // Shuffled once and reused by the work pass, so order is random in both.
        var pool = all.ToArray().Where(c => c != null && !c.isDead).OrderBy(_ => Random.value).ToList();

        // At least one feud even in a tiny city. With 300 citizens this gives 25 neighbour feuds,
        // and 15 work feuds further down.
        int wanted = Mathf.Max(1, all.Count / CitizensPerFeud), made = 0;
        foreach (var c in pool)
        {
            if (made >= wanted) break;
            // Of returns only the first feud found, so every pass skips anyone already in one.
            // Candidate also excludes them, which keeps each citizen in at most one feud.
            if (c.home == null || Of(c) != null) continue;
            var neighbour = Candidate(c, o => o.home != null && o.home.id != c.home.id
                && o.home.building != null && c.home.building != null && o.home.building.buildingID == c.home.building.buildingID);
            if (neighbour == null) continue;
            bool sameFloor = c.home.floor != null && neighbour.home.floor != null
                && Mathf.Abs(c.home.floor.floor - neighbour.home.floor.floor) <= 1;
            var f = Create(c, neighbour, "neighbour", sameFloor && Random.value < PairChance ? "noise"
                : Random.value < 0.45f ? "debt" : "grudge");
            made++;
            for (int d = 1; d <= 2; d++)
            {
                // Backdates rumours to the last two nights. For Now = 50, day start is 48; with d
                // = 1 the time is 46 + 1..5, so 47..51. Anything at or past Now is dropped by
                // Slander.
                if (Random.value < PairChance) Slander(c, neighbour, f, Mathf.Floor(Now / 24f) * 24f - 24f * d + 22f + Random.Range(1f, 5f));
                if (Random.value < PairChance * 0.6f) Slander(neighbour, c, f, Mathf.Floor(Now / 24f) * 24f - 24f * d + 22f + Random.Range(1f, 5f));
            }
        }

        wanted = Mathf.Max(1, all.Count / CitizensPerWorkFeud); made = 0;
        foreach (var c in pool)
        {
            if (made >= wanted) break;
            if (c.job?.employer == null || Of(c) != null) continue;
            var peer = Candidate(c, o => o.job?.employer != null && o.job.employer.companyID == c.job.employer.companyID);
            if (peer == null) continue;
            float r = Random.value;
            Create(c, peer, "work", r < 0.35f ? "credit" : r < 0.7f ? "blame" : "promotion");
            made++;
        }

        if (GroupsController.Instance != null)
            foreach (var g in GroupsController.Instance.groups)
            {
                if (g == null || g.members == null || Random.value >= ClubFeudChance) continue;
                if (!Toolbox.Instance.groupsDictionary.TryGetValue(g.preset, out var preset)
                    || preset.groupType != GroupPreset.GroupType.socialClub) continue;
                var members = new System.Collections.Generic.HashSet<int>(g.members.ToArray());
                foreach (var id in g.members.ToArray().OrderBy(_ => Random.value))
                {
                    var c = Gossip.HumanById(id);
                    if (c == null || c.isDead || Of(c) != null) continue;
                    var peer = Candidate(c, o => members.Contains(o.humanID));
                    if (peer == null) continue;
                    Create(c, peer, "club", Random.value < 0.5f ? "leadership" : "insult");
                    // At most one feud per club; the loop stops after the first pair made.
                    break;
                }
            }

        Plugin.Debug($"Enemistades: {RelationState.Feuds.Count} (vecinos, trabajo y clubes)");
    }

    private static Human Candidate(Human a, System.Func<Human, bool> where)
    {
        // Half of all calls return nothing, so the seeding loops go through more of the pool
        // before reaching their quota.
        if (Random.value >= PairChance) return null;
        // Enemigo entre los conocidos con menos aprecio (Acquaintance.like), pero no íntimos
        // (IdentityDialog.IsIntimate).
        Human best = null; float bestLike = MaxLike;
        foreach (var ac in a.acquaintances)
        {
            var c = ac.with;
            if (c == null || c.isDead || c.isPlayer || c.humanID == a.humanID || Of(c) != null || !where(c)) continue;
            if (ac.like >= bestLike || IdentityDialog.IsIntimate(a, c, ac)) continue;
            best = c; bestLike = ac.like;
        }
        return best;
    }

    private static Feud Create(Human a, Human b, string kind, string cause)
    {
        var f = new Feud { AId = a.humanID, BId = b.humanID, Kind = kind, Cause = cause, Since = Now };
        RelationState.Feuds.Add(f);
        return f;
    }

    public static void Tick()
    {
        // Runs at most once per game hour. The first call after Reset only records the hour, so
        // nothing fires on the tick that follows a load.
        int hour = Mathf.FloorToInt(Now);
        if (hour == _lastHour) return;
        bool first = _lastHour < 0;
        _lastHour = hour;
        if (first) return;
        // Adding 24 and taking the remainder again keeps the hour in 0–24 even if gameTime is
        // negative. Night is 23:00 up to 05:59.
        float w = ((Now % 24f) + 24f) % 24f;
        bool night = w >= 23f || w < 6f;

        foreach (var f in RelationState.Feuds.ToList())
        {
            var a = Gossip.HumanById(f.AId); var b = Gossip.HumanById(f.BId);
            if (a == null || b == null || a.isDead || b.isDead) continue;

            // Rumores: de noche, cada vecino enemigo puede inventarse un bulo sobre el otro.
            if (night && f.Kind == "neighbour")
            {
                if (Random.value < SlanderPerHour) Slander(a, b, f, Now - Random.Range(0.2f, 1f));
                if (Random.value < SlanderPerHour) Slander(b, a, f, Now - Random.Range(0.2f, 1f));
            }

            // Si no, de vez en cuando, una carta de uno de los dos sobre el otro (Mails).
            else if (Random.value < MailPerHour && Now - f.LastMail > 48f)
            {
                f.LastMail = Now;
                // A is the sender 60% of the time and B otherwise. LastMail keeps mails for the
                // same feud at least 48 game hours apart.
                var (liar, target) = Random.value < 0.6f ? (a, b) : (b, a);
                Mails.FeudMail(liar, target, f.Cause);
            }
        }
    }

    private static void Slander(Human liar, Human target, Feud f, float time)
    {
        // Liars at or above 0.6 agreeableness never slander, and seeding does not filter them out.
        // Times not strictly in the past are rejected.
        if (liar.agreeableness >= SlanderMaxAgreeableness || target.home == null || time >= Now) return;
        var home = target.home;
        // El bulo se adapta a la causa de la enemistad.
        var rumour = f.Cause == "noise" && !HasCouple(home)
                        ? new Rumour { Kind = GossipKind.Scream, AddressId = home.id, Take = "argument" }
                    : f.Cause == "noise"
                        ? new Rumour { Kind = GossipKind.CoupleNoise, AddressId = home.id }
                    : f.Cause == "debt"
                        ? new Rumour { Kind = GossipKind.LateArrival, SubjectId = target.humanID, AddressId = home.id, Seen = true }
                        : new Rumour { Kind = GossipKind.NightVisitor, AddressId = home.id, Seen = false };
        rumour.WitnessId = liar.humanID; rumour.Time = time;
        rumour.FabricatedBy = liar.humanID;
        Gossip.AddRumour(rumour);
        Plugin.Debug($"Enemistad: {liar.GetCitizenName()} se inventa {rumour.Kind} sobre {target.GetCitizenName()}");
    }

    // Si en la casa vive una pareja.
    private static bool HasCouple(NewAddress a)
    {
        foreach (var h in a.inhabitants)
            if (h != null && h.partner != null && h.partner.home != null && h.partner.home.id == a.id) return true;
        return false;
    }

    // La queja del ciudadano contra su enemigo; una sola vez por parte (Feud.ToldBy*).
    public static string Grievance(Human h)
    {
        var f = Of(h);
        if (f == null) return null;
        bool mine = f.AId == h.humanID;
        if (mine ? f.ToldByA : f.ToldByB) return null;
        // The flag is set before the rival checks, so a missing rival still uses up the single
        // complaint.
        if (mine) f.ToldByA = true; else f.ToldByB = true;
        var r = Rival(f, h);
        if (r == null || (f.Kind == "neighbour" && r.home == null)) return null;
        IdentityDialog.Refer(h, r);
        Plugin.Debug($"{h.GetCitizenName()} se queja de su enemigo {r.GetCitizenName()} ({f.Kind}/{f.Cause})");
        return string.Format(Texts.Variant("grievance_" + f.Cause), r.GetCitizenName(),
            r.home != null ? Gossip.Place(r.home) : "?");
    }

    // El asesino puede cambiar su víctima por su enemigo vivo (salvo en casos políticos), si
    // el enemigo pasa la prueba de rasgos del MO escogido.
    private static void PreferRival(MurderController mc)
    {
        var killer = mc.currentMurderer;
        if (killer == null || mc.murderPreset == null || mc.chosenMO == null) return;
        if (mc.murderPreset.caseType == MurderPreset.CaseType.political) return;
        var f = Of(killer);
        var rival = f != null ? Rival(f, killer)?.TryCast<Citizen>() : null;
        if (rival == null || rival.isDead || rival.isPlayer || rival.isHomeless || rival.home == null) return;
        // When the killer already picked the rival on his own, it is recorded without rolling the
        // chance.
        if (mc.currentVictim != null && mc.currentVictim.humanID == rival.humanID) { f.Murderous = true; return; }    // ya lo eligió él solo
        // A rival who was a previous murderer is never swapped in.
        foreach (var h in mc.previousMurderers) if (h != null && h.humanID == rival.humanID) return;
        if (Random.value >= Plugin.FeudMurderChance.Value) return;
        var rules = mc.chosenMO.victimTraitModifiers;
        float score = 0f;
        // The rival must pass the chosen MO's victim trait test; otherwise the original victim
        // stands.
        if (!mc.TraitTest(rival, ref rules, ref score)) return;
        var from = mc.currentVictim != null ? mc.currentVictim.GetCitizenName() : "nadie";
        // The site is cleared because it was picked for the previous victim.
        mc.currentVictim = rival; mc.currentVictimSite = null;
        f.Murderous = true;
        Plugin.Debug($"Enemistad: {killer.GetCitizenName()} va a por su enemigo {rival.GetCitizenName()} "
            + $"({f.Kind}/{f.Cause}) en vez de {from}");
    }

    public static string Describe(Human h)
    {
        var f = Of(h); var r = f != null ? Rival(f, h) : null;
        return r == null ? null : $"con {r.GetCitizenName()} ({f.Kind}, {f.Cause})"
            + (f.Murderous ? " · ¡víctima elegida!" : "");
    }

    private static string Where(Human h)
    {
        if (h == null) return "?";
        var home = h.home == null ? "sin casa"
            : (h.home.building != null ? h.home.building.name : "?") + ", " + Gossip.Place(h.home);
        var work = h.job?.employer != null ? " · trabaja en " + h.job.employer.name : "";
        return home + work;
    }

    // Depuración: quita los bulos inventados y vuelve a sembrar las enemistades.
    public static void DebugReseed()
    {
        // Drops every rumour with a non-negative FabricatedBy before clearing feuds; Seed then
        // creates fresh backdated rumours.
        RelationState.Rumours.RemoveAll(r => r.FabricatedBy >= 0);
        RelationState.Feuds.Clear();
        Seed();
        IdentityDialog.Notify($"Depuración: {RelationState.Feuds.Count} enemistades creadas");
    }

    public static void DebugDump()
    {
        var sb = new System.Text.StringBuilder($"Enemistades ({RelationState.Feuds.Count}):");
        foreach (var f in RelationState.Feuds)
        {
            var a = Gossip.HumanById(f.AId); var b = Gossip.HumanById(f.BId);
            int bad = RelationState.Rumours.Count(r => r.FabricatedBy == f.AId || r.FabricatedBy == f.BId);
            sb.Append($"\n  {a?.GetCitizenName()} ({Where(a)}) contra {b?.GetCitizenName()} ({Where(b)}): {f.Kind}/{f.Cause}, {bad} bulos" + (f.Murderous ? ", ASESINATO" : ""));
        }
        Plugin.Debug(sb.ToString());
        IdentityDialog.Notify($"Depuración: {RelationState.Feuds.Count} enemistades volcadas al log");
    }

    private static int _lastHour = -1;

    // Justo tras elegir víctima: el asesino puede cambiarla por su enemigo.
    [HarmonyPatch(typeof(MurderController), nameof(MurderController.PickNewVictim))]
    private static class VictimPatch
    {
        private static void Postfix(MurderController __instance)
        {
            // Errors are logged and swallowed so victim selection carries on without the swap.
            try { Feuds.PreferRival(__instance); }
            catch (System.Exception e) { Plugin.Logger.LogError("Error en enemistades (víctima): " + e); }
        }
    }
}
