using System;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SodRelaciones;

/// <summary>
/// Reacciones al increpar por un rumor o una enemistad: la cara al mentir, incomodidad,
/// negativas.
/// </summary>
public static class Confront
{
    // Tabla de tonos
    private const float LieTrustLoss = -0.1f;       // pillado mintiendo
    private const float AnnoyTrustLoss = -0.04f;    // te metes en lo que no te importa
    private const float AdmitArgumentChance = 0.75f; // admite una bronca que no era crimen
    private const float AffairAdmitTrust = 0.7f;    // con esa confianza admite una aventura a la cara
    private const float AnnoyBase = 0.03f;
    private const float AnnoyDisagreeable = 0.05f;  // × (1 − amabilidad)
    private const float RefuseTrust = 0.35f;        // por debajo, la conversación se acaba

    // Más de tres veces en la misma conversación y cierra el grifo.
    private const int MaxPerConversation = 3;

    /// <summary>
    /// State for the conversation in progress. A value of -1 means no citizen has been confronted
    /// yet.
    /// </summary>
    private static int _convCitizen = -1;
    private static int _convCount;
    private static float _convLast;

    private static float Now => SessionData.Instance.gameTime;

    /// <summary>
    /// Clave de un rumor: tipo, sujeto, dirección y noche.
    /// </summary>
    private static string Key(Rumour r) => $"{(int)r.Kind}:{r.SubjectId}:{r.AddressId}:{Gossip.NightIndex(r.Time)}";

    private static int CountThisConversation(Citizen cit)
    {
        // The count restarts for a different citizen, or after more than 1 unit of gameTime since
        // the last confrontation.
        if (_convCitizen != cit.humanID || Now - _convLast > 1f)
        {
            _convCount = 0;
        }
        _convCitizen = cit.humanID;
        _convLast = Now;
        // The count is 1-based. The fourth confrontation returns 4, which is above
        // MaxPerConversation.
        return ++_convCount;
    }

    private static bool AtHome(Rumour r, Human h)
    {
        return h.home != null && r.AddressId == h.home.id;
    }

    /// <summary>
    /// Lo que más le duele: un rumor que le implica (o donde vive) todavía no increpado.
    /// </summary>
    public static Rumour Topic(Citizen cit)
    {
        if (cit == null)
        {
            return null;
        }
        var rec = RelationState.Get(cit);
        // Only rumours already told to us count. The highest priority one wins, and the newest
        // wins on a tie.
        return RelationState.Rumours
            .Where(r => r.Told && (r.SubjectId == cit.humanID || AtHome(r, cit)) && !rec.Confronted.Contains(Key(r)))
            .OrderByDescending(r => Gossip.Priority(r)).ThenByDescending(r => r.Time)
            .FirstOrDefault();
    }

    public static bool Available(Citizen cit)
    {
        return Topic(cit) != null || FeudTopic(cit) != null;
    }

    /// <summary>
    /// The key depends only on the feud's A/B order, so it is the same whichever side is
    /// confronted. It is still stored per citizen.
    /// </summary>
    private static string FeudKey(Feud f) => $"Feud:{f.AId}:{f.BId}";

    /// <summary>
    /// También se le puede increpar por una enemistad que su rival nos ha contado y de la que
    /// aún no le hemos hablado.
    /// </summary>
    public static Feud FeudTopic(Citizen cit)
    {
        if (cit == null)
        {
            return null;
        }
        var feud = Feuds.Of(cit);
        if (feud == null)
        {
            return null;
        }
        // The one who told us is the rival. If cit is A, that is B.
        var toldUs = feud.AId == cit.humanID ? feud.ToldByB : feud.ToldByA;
        return toldUs && !RelationState.Get(cit).Confronted.Contains(FeudKey(feud)) ? feud : null;
    }

    /// <summary>
    /// La frase del diálogo para increparle.
    /// </summary>
    public static string OptionText(Citizen cit)
    {
        var r = Topic(cit);
        if (r == null)
        {
            var fTopic = FeudTopic(cit);
            var rival = fTopic != null ? Feuds.Rival(fTopic, cit) : null;
            // Returns an empty string when there is neither a rumour nor a feud with a known
            // rival.
            return rival != null ? string.Format(Texts.Variant("opt_confront_feud_" + fTopic.Cause), rival.GetCitizenName()) : string.Empty;
        }
        var clock = Gossip.Clock(r.Time);
        var place = Gossip.Place(Gossip.AddressById(r.AddressId));
        var key = r.Kind switch
        {
            GossipKind.Scream => "opt_confront_scream",
            GossipKind.Gunshot => "opt_confront_gunshot",
            GossipKind.CoupleNoise => "opt_confront_couple",
            GossipKind.NightVisitor => r.SubjectId == cit.humanID ? "opt_confront_visit" : "opt_confront_host",
            GossipKind.LateArrival => "opt_confront_late",
            _ => "opt_confront_seen",
        };
        // Suspicious sightings use the free-text place in r.Where instead of the address.
        return string.Format(Texts.Variant(key), clock, r.Kind == GossipKind.Suspicious ? r.Where ?? "?" : place, Gossip.DayWord(r.Time));
    }

    /// <summary>
    /// La víctima ligada al rumor: los de la casa, un visitante que salió y murió esa noche,
    /// o el que apareció muerto a la mañana siguiente en esa dirección.
    /// </summary>
    private static Human Victim(Rumour r)
    {
        // Death window runs from 1 before to 4 after the rumour time. A rumour at 22.0 matches
        // deaths from 21.0 to 26.0.
        bool DiedAround(Human o) => o != null && o.isDead && o.death != null && o.death.time >= r.Time - 1f && o.death.time <= r.Time + 4f;
        var subject = Gossip.HumanById(r.SubjectId);
        // The subject counts as the victim only for visitor and late-arrival rumours. Otherwise
        // only the people living at the address are checked.
        if ((r.Kind == GossipKind.NightVisitor || r.Kind == GossipKind.LateArrival) && DiedAround(subject))
        {
            return subject;
        }
        var addr = Gossip.AddressById(r.AddressId);
        if (addr != null)
        {
            foreach (var h in addr.inhabitants)
            {
                if (DiedAround(h))
                {
                    return h;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Es el culpable: mató a esa víctima, es el sospechoso de un avistamiento, o es un
    /// asesino activo al que el rumor señala cuando hay víctima.
    /// </summary>
    private static bool IsKiller(Human h, Human victim, Rumour r)
    {
        return (victim != null && victim.death != null && victim.death.killer == h.humanID) ||
            (r.Kind == GossipKind.Suspicious && r.SubjectId == h.humanID) ||
            (victim != null && IdentityDialog.IsActiveMurderer(h) && r.SubjectId == h.humanID);
    }

    public static string React(Citizen cit, out bool ends)
    {
        ends = false;
        var r = Topic(cit);
        // A pending rumour takes precedence; the feud is only used when there is none.
        var feud = r == null ? FeudTopic(cit) : null;
        if (r == null && feud == null)
        {
            return Texts.Variant("confront_nothing");
        }

        // Counted only when there is a topic. Refusals also raise the count.
        var count = CountThisConversation(cit);
        var trust = RelationState.Get(cit).Trust;

        // Con poca confianza, o si se insiste más de la cuenta, se niega a hablar.
        if (trust < RefuseTrust || count > MaxPerConversation)
        {
            RelationState.AddTrust(cit, -0.05f, "insistes con los rumores");
            ends = true;
            Plugin.Debug($"{cit.GetCitizenName()} se niega a hablar de rumores (confianza {trust:0.00}, vez {count})");
            return Texts.Variant("confront_refuse");
        }

        // Marked before replying, so the topic is not offered again even if this reply ends the
        // conversation.
        RelationState.Get(cit).Confronted.Add(r != null ? Key(r) : FeudKey(feud));
        // The loss grows with each repeat and with low agreeableness. At agreeableness 0.2 and
        // count 2: (0.03 + 0.05 × 0.8) × 2 = 0.14.
        RelationState.AddTrust(cit, -(AnnoyBase + AnnoyDisagreeable * (1f - cit.agreeableness)) * count, "le incomodas con lo que dicen de él");
        // Uses the trust read before this loss.
        var opener = count >= 2 || trust < 0.5f ? Texts.Variant("confront_annoyed") + " " : string.Empty;

        if (feud != null)
        {
            var feudLine = FeudReply(cit, feud);
            // Trust is read again after the losses above. Dropping below RefuseTrust ends the
            // conversation.
            if (RelationState.Get(cit).Trust < RefuseTrust)
            {
                ends = true;
            }
            return opener + feudLine;
        }

        var clock = Gossip.Clock(r.Time);
        var place = Gossip.Place(Gossip.AddressById(r.AddressId));
        var subject = Gossip.HumanById(r.SubjectId);
        var victim = Victim(r);

        string reply;
        string truth;
        // A negative FabricatedBy means the rumour is genuine. A rumour invented by someone else
        // takes precedence over the killer check.
        if (r.FabricatedBy >= 0 && r.FabricatedBy != cit.humanID)
        {
            var liar = Gossip.HumanById(r.FabricatedBy);
            var liarFeud = liar != null ? Feuds.Of(liar) : null;
            // The plain slander line is used when the rumour names them or the liar's feud
            // involves them. Otherwise the housemate variant is used.
            var onUs = r.SubjectId == cit.humanID ||
                (liarFeud != null && (liarFeud.AId == cit.humanID || liarFeud.BId == cit.humanID));
            reply = liar != null ? Fmt(onUs ? "confront_slander" : "confront_slander_housemate", liar.GetCitizenName()) : Fmt("confront_nothing");
            truth = "bulo inventado por " + (liar?.GetCitizenName()) + " (enemistad)";
        }
        else
        if (IsKiller(cit, victim, r))
        {
            reply = r.Kind switch
            {
                GossipKind.Scream or GossipKind.Gunshot => Fmt("confront_lie_noise", clock),
                GossipKind.NightVisitor => Fmt("confront_lie_visit", clock, place),
                GossipKind.LateArrival => Fmt("confront_lie_late", clock),
                GossipKind.Suspicious => Fmt("confront_lie_seen", clock, r.Where ?? "?"),
                _ => Fmt("confront_private"),
            };
            // The chance of showing nerves rises with emotionality. Emotionality 0.4 gives 0.3 +
            // 0.2 = 0.5.
            Tell(cit, 0.3f + 0.5f * cit.emotionality);
            RelationState.AddTrust(cit, LieTrustLoss, "le has echado en cara algo que oculta");
            truth = "miente: es el asesino" + (victim != null ? " de " + victim.GetCitizenName() : "");
        }
        else if (victim != null)
        {
            // Hay un muerto, pero no fue cosa suya: lo cuenta tal cual.
            reply = r.SubjectId == cit.humanID && r.Kind == GossipKind.NightVisitor
                ? Fmt("confront_murder_visit", victim.GetCitizenName()) : Fmt("confront_murder_home", clock);
            if (cit.emotionality > 0.6f)
            {
                Tell(cit, 0.5f);
            }
            truth = "dice la verdad: no fue cosa suya, está relacionado con la muerte de " + victim.GetCitizenName();
        }
        else
        {
            reply = Innocent(cit, r, subject, clock, place, out truth);
        }

        Plugin.Debug($"Increpas a {cit.GetCitizenName()} por {r.Kind} ({place}, {clock}): {truth}");
        if (RelationState.Get(cit).Trust < RefuseTrust)
        {
            ends = true;
        }
        return opener + reply;
    }

    /// <summary>
    /// Increpado por una enemistad: si mató a su rival, miente; si no, da su versión y nos
    /// remite a él.
    /// </summary>
    private static string FeudReply(Citizen cit, Feud f)
    {
        var they = Feuds.Rival(f, cit);
        if (they == null)
        {
            return Fmt("confront_nothing");
        }
        var name = they.GetCitizenName();

        // Si lo mató él, sacarle a su enemigo es pillarle: miente.
        if (they.isDead && they.death != null && they.death.killer == cit.humanID)
        {
            Tell(cit, 0.4f + 0.5f * cit.emotionality);
            RelationState.AddTrust(cit, LieTrustLoss, "le has sacado a su enemigo muerto");
            Plugin.Debug($"Increpas a {cit.GetCitizenName()} por su enemistad con {name}: miente, lo ha matado");
            return Fmt("confront_feud_killer", name);
        }

        // Da su versión: la enemistad queda contada también por su parte.
        if (f.AId == cit.humanID) { f.ToldByA = true; } else { f.ToldByB = true; }
        IdentityDialog.Refer(cit, they);
        Plugin.Debug($"Increpas a {cit.GetCitizenName()} por su enemistad con {name} ({f.Kind}/{f.Cause}): da su versión");
        return Fmt("confront_feud_" + f.Cause, name);
    }

    /// <summary>Lo que sí ocurrió, pero no era crimen.</summary>
    private static string Innocent(Citizen cit, Rumour r, Human subject, string clock, string place, out string truth)
    {
        truth = "dice la verdad: no tiene que ver con ningún crimen";
        switch (r.Kind)
        {
            case GossipKind.Scream:
                // A couple here means a partner who shares the same home.
                if (IsCoupleMember(cit))
                {
                    RelationState.AddTrust(cit, AnnoyTrustLoss, "le has preguntado por una bronca");
                    return UnityEngine.Random.value < AdmitArgumentChance
                        ? Fmt("confront_argument", clock) : Fmt("confront_private");
                }
                return Fmt("confront_scream_tv", clock);
            case GossipKind.Gunshot:
                return Fmt("confront_gunshot", clock);
            case GossipKind.CoupleNoise:
                RelationState.AddTrust(cit, AnnoyTrustLoss, "le has preguntado por su vida íntima");
                return Fmt("confront_couple");
            case GossipKind.NightVisitor:
            {
                // El visitante: él mismo si el rumor va de él; si no, el sujeto del rumor.
                var hereSubject = r.SubjectId == cit.humanID ? cit : subject;
                var affair = Affair(cit, hereSubject, Gossip.AddressById(r.AddressId));
                if (affair != null)
                {
                    truth = "oculta una aventura con " + affair.GetCitizenName() + " (no tiene que ver con el crimen)";
                    var partner = cit.partner;
                    // The affair is admitted only if there is a partner to name, trust is at least
                    // 0.7 and a 40% roll passes. Otherwise they deny it, show nerves and lose
                    // trust.
                    if (partner != null && RelationState.Get(cit).Trust >= AffairAdmitTrust && UnityEngine.Random.value < 0.4f)
                    {
                        return Fmt("confront_affair_admit", partner.GetFirstName());
                    }
                    Tell(cit, 0.5f + 0.4f * cit.emotionality);
                    RelationState.AddTrust(cit, LieTrustLoss, "le has sacado su aventura");
                    return Fmt("confront_affair_deny");
                }
                var host = Gossip.AddressById(r.AddressId);
                if (hereSubject != null && hereSubject.humanID == cit.humanID)
                {
                    // They were the visitor. They name the housemate they know best, excluding
                    // themselves.
                    var known = BestKnown(host, cit, cit);
                    if (known == null)
                    {
                        return Fmt("confront_private");
                    }
                    var kindHere = Reason(cit, known);
                    // A visit to a house where they know nobody is treated as hiding something.
                    if (kindHere == "stranger")
                    {
                        truth = "no conoce a nadie en esa casa: oculta algo (no tiene por qué ser el crimen)";
                        Tell(cit, 0.3f + 0.4f * cit.emotionality);
                        RelationState.AddTrust(cit, AnnoyTrustLoss, "le preguntas por una visita que no puede explicar");
                    }
                    return Fmt("confront_visit_" + kindHere, known.GetCitizenName());
                }
                if (hereSubject == null)
                {
                    return Fmt("confront_private");
                }
                var alreadyThere = BestKnown(host, hereSubject, null);
                // Another resident who knows the visitor is named and becomes the referral
                // instead.
                if (alreadyThere != null && alreadyThere.humanID != cit.humanID && Reason(alreadyThere, hereSubject) != "stranger")
                {
                    IdentityDialog.Refer(cit, alreadyThere);
                    return Fmt("confront_host_housemate", hereSubject.GetCitizenName(), alreadyThere.GetCitizenName());
                }
                var kind = Reason(cit, hereSubject);
                if (kind == "stranger")
                {
                    truth = "no conoce de nada a " + hereSubject.GetCitizenName() + ": alguien se coló en su casa";
                }
                return Fmt("confront_host_" + kind, hereSubject.GetCitizenName());
            }
            case GossipKind.LateArrival:
                return Fmt(cit.job != null && cit.job.employer != null && UnityEngine.Random.value < 0.5f ? "confront_late_work" : "confront_late_out");
            default:
                return Fmt("confront_seen_innocent", r.Where ?? "?");
        }
    }

    /// <summary>
    /// Su amante, si la visita tiene que ver con él o ella: el visitante es el amante, o fue
    /// él quien visitó la casa donde vive el amante.
    /// </summary>
    private static Human Affair(Human cit, Human visitor, NewAddress addr)
    {
        if (cit.paramour == null || addr == null || visitor == null)
        {
            return null;
        }
        if (visitor.humanID == cit.humanID)
        {
            foreach (var h in addr.inhabitants)
            {
                if (IdentityDialog.Same(h, cit.paramour))
                {
                    return cit.paramour;
                }
            }
            return null;
        }
        return IdentityDialog.Same(visitor, cit.paramour) ? cit.paramour : null;
    }

    /// <summary>Cómo lo conoce (o dice conocerlo): pareja, amigo/a, del trabajo, de vista...</summary>
    private static string Reason(Human a, Human b)
    {
        // The partner is checked before the acquaintance list.
        if (IdentityDialog.Same(a.partner, b))
        {
            return "partner";
        }
        Acquaintance acq = null;
        foreach (var c in a.acquaintances)
        {
            if (c.with != null && c.with.humanID == b.humanID)
            {
                acq = c;
                break;
            }
        }
        if (acq is null)
        {
            return "stranger";
        }
        var kinds = acq.connections;
        if (kinds.Contains(Acquaintance.ConnectionType.lover))
        {
            return "partner";
        }
        if (kinds.Contains(Acquaintance.ConnectionType.friend))
        {
            return "friend";
        }
        if (kinds.Contains(Acquaintance.ConnectionType.boss) ||
            kinds.Contains(Acquaintance.ConnectionType.workTeam) ||
            kinds.Contains(Acquaintance.ConnectionType.familiarWork) ||
            kinds.Contains(Acquaintance.ConnectionType.workOther))
        {
            return "work";
        }
        // Without a listed connection type, a like above 0.6 reads as a friend.
        return acq.like > 0.6f ? "friend" : "neighbour";
    }

    /// <summary>El habitante de esa casa al que mejor conoce, sin contarse a sí mismo ni a except.</summary>
    private static Human BestKnown(NewAddress addr, Human who, Human except)
    {
        if (addr == null)
        {
            return null;
        }
        Human best = null;
        // Starting at -1 means any other inhabitant is picked, even an unknown one with a score of
        // 0. It returns null only if nobody else lives there.
        var bestScore = -1f;
        foreach (var h in addr.inhabitants)
        {
            if (h == null || h.humanID == who.humanID || (except != null && h.humanID == except.humanID))
            {
                continue;
            }
            var score = 0f;
            foreach (var acq in who.acquaintances)
            {
                if (acq.with != null && acq.with.humanID == h.humanID)
                {
                    // The 0.01 lets a known value of 0 beat a stranger. With no break, the last
                    // matching acquaintance sets the score.
                    score = acq.known + 0.01f;
                }
            }
            if (score > bestScore)
            {
                best = h;
                bestScore = score;
            }
        }
        return best;
    }

    private static bool IsCoupleMember(Human h)
    {
        return h.partner != null && h.home != null && h.partner.home != null && h.partner.home.id == h.home.id;
    }

    private static Human FirstInhabitant(NewAddress addr, Human except)
    {
        if (addr == null)
        {
            return null;
        }
        foreach (var h in addr.inhabitants)
        {
            if (h != null && h.humanID != except.humanID)
            {
                return h;
            }
        }
        return null;
    }

    /// <summary>Un aviso de lo nervioso que se le ha puesto.</summary>
    private static void Tell(Citizen cit, float chance)
    {
        // Nerves show with probability chance, so any chance of 1 or more always shows them.
        if (UnityEngine.Random.value >= chance)
        {
            return;
        }
        // The int overload excludes the upper bound, so i is 0, 1 or 2.
        var i = UnityEngine.Random.Range(0, 3);
        IdentityDialog.Notify(string.Format(Texts.Variant("msg_nervous_" + i), cit.GetCitizenName()));
    }

    private static string Fmt(string key, params object[] args)
    {
        return string.Format(Texts.Variant(key), args);
    }
}
