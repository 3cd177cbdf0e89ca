using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;

namespace SodRelaciones;

/// <summary>
/// Cuánto le gustan los detectives a un ciudadano. La gente afín confía algo más; los policías,
/// los mercaderes y los asesinos te miran mal.
/// <para>Cuando descubre que eres detective, la opinión se vuelca en su confianza, una sola
/// vez por ciudadano.</para>
/// </summary>
public static class Detective
{
    private const float RevealTrust = 0.30f;

    /// <summary>
    /// Cuánto influye su opinión de los detectives en su disposición a cooperar.
    /// </summary>
    public const float CooperationInfluence = 0.15f;

    /// <summary>
    /// Visión por defecto de los detectives en el mundo: algo favorable.
    /// </summary>
    private const float BaseOpinion = 0.08f;

    /// <summary>
    /// Keyed by the trait asset name. Traits not listed here add nothing.
    /// </summary>
    private static readonly Dictionary<string, float> TraitWeights = new()
    {
        // Intereses
        ["Interest-MysteryNovels"] = 0.40f,
        ["Interest-FilmNoir"] = 0.35f,
        ["Interest-PulpFiction"] = 0.25f,
        // Carácter
        ["Char-Nosy"] = 0.25f,
        ["Char-Selfless"] = 0.15f,
        ["Char-Honest"] = 0.15f,
        ["Char-Empathetic"] = 0.10f,
        ["Char-Kind"] = 0.10f,
        ["Char-Enthusiastic"] = 0.10f,
        ["Char-Paranoid"] = -0.15f,
        ["Char-Suspicious"] = -0.12f,
        ["Char-Guarded"] = -0.08f,
        ["Char-Dishonest"] = -0.10f,
        ["Char-Hostile"] = -0.10f,
        ["Char-Spiteful"] = -0.05f,
        // Principios
        ["Principle-TrustOfAuthority"] = 0.10f,
        ["Principle-DistrustOfAuthority"] = -0.15f,
        // Problemas
        ["Affliction-Kleptomaniac"] = -0.15f,
        // Secretos: los criminales y los implicados en asuntos sucios no trabajan con la justicia
        ["Secret-CrimeSyndicate"] = -0.50f,
        ["Secret-KilledSomeone"] = -0.50f,
        ["Secret-InWitnessProtection"] = -0.40f,
        ["Secret-Affair"] = -0.20f,
        ["Secret-Paramour"] = -0.20f,
        ["Secret-StealsFromWork"] = -0.20f,
        ["Secret-Addict"] = -0.10f,
    };

    /// <summary>Opinión de un detective, estable para cada ciudadano durante la partida.</summary>
    public static float Opinion(Human h)
    {
        // Una parte aleatoria, fija para cada ciudadano, más el peso de sus rasgos.
        float opinion = BaseOpinion + (float)(new Random(h.humanID * 7919).NextDouble() - 0.5) * 0.30f;

        // The seeded part is 0.08 ± 0.15 and is fixed for a given humanID. Each listed trait adds
        // its weight on top, once per entry in characterTraits.
        foreach (Human.Trait tr in h.characterTraits)
            if (tr != null && tr.trait != null && TraitWeights.TryGetValue(tr.trait.name, out float w)) opinion += w;

        // The penalties stack: police -0.4, trader -0.3, active murderer -0.6.
        if (h.isEnforcer) opinion -= 0.4f;
        Citizen? c = h.TryCast<Citizen>();
        if (c != null && Aliases.IsTrader(c)) opinion -= 0.3f;
        // El que ya mató ve al detective como una amenaza.
        if (IdentityDialog.IsActiveMurderer(h)) opinion -= 0.6f;

        // For example, 0.08 + 0.15 (random) + 0.40 (mystery novels) + 0.25 (nosy) = 0.88; a
        // stacked result below -1 clamps to -1.
        return UnityEngine.Mathf.Clamp(opinion, -1f, 1f);
    }

    /// <summary>Categoría de la opinión de un ciudadano sobre los detectives.</summary>
    public static string Tier(float opinion) => opinion switch
    {
        >= 0.35f => "fan",
        >= 0.12f => "warm",
        > -0.18f => "neutral",
        > -0.45f => "cold",
        _ => "hostile",
    };

    /// <summary>
    /// Se llama cuando el ciudadano descubre que eres detective: se registra y su postura
    /// se vuelca en la confianza. No ocurre más de una vez por ciudadano.
    /// </summary>
    public static void Reveal(Human h)
    {
        CitizenRecord r = RelationState.Get(h);
        // This guard makes the trust change happen at most once per citizen.
        if (r.KnowsDetective) return;
        r.KnowsDetective = true;
        r.MotiveTime = SessionData.Instance.gameTime;
        float op = Opinion(h);
        // The trust change is opinion × 0.3, so at most ±0.3. An opinion of -0.5 costs 0.15 trust.
        RelationState.AddTrust(h, op * RevealTrust, $"sabe que eres detective (opinión {op:+0.00;-0.00})");
    }

    /// <summary>Influencia de los detectives en la cooperación con su caso; positiva si le gustan.</summary>
    public static float CooperationBonus(Human h)
    {
        // Zero unless a record exists and the citizen knows you are a detective. Otherwise the
        // result lies within ±0.15.
        if (!RelationState.TryGet(h, out CitizenRecord r) || !r.KnowsDetective) return 0f;
        return Opinion(h) * CooperationInfluence;
    }
}
