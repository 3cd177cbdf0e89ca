using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SodRelaciones;

/// <summary>
/// Static helpers for the player's identities. Aliases live in RelationState.Aliases in the order
/// they were added, so the last entries are the newest.
/// </summary>
public static class Aliases
{
    public const int MaxOffered = 3;
    public const int MaxFakeIds = 2;

    private static bool _traderLogged;

    /// <summary>El nombre real con el que ha entrado en la partida.</summary>
    public static string RealName => Game.Instance.playerFirstName + " " + Game.Instance.playerSurname;

    /// <summary>
    /// Identidades que puede dar: el alias improvisado vigente y, después, los DNI falsos sin
    /// quemar más recientes, hasta un máximo de MaxOffered.
    /// </summary>
    public static List<Alias> Usable()
    {
        // EnsureImprovised runs first so the list below always holds exactly one improvised alias,
        // leaving room for at most MaxOffered - 1 = 2 fake IDs.
        EnsureImprovised();
        var result = RelationState.Aliases.Where(a => !a.Burned && !a.FakeId).Take(1).ToList();
        // Reverse puts the most recently bought fake IDs first, so the newest unburned ones are
        // offered.
        result.AddRange(RelationState.Aliases.Where(a => !a.Burned && a.FakeId).Reverse().Take(MaxOffered - result.Count));
        return result;
    }

    /// <summary>
    /// Burned fake IDs don't count, so burning one frees a slot under MaxFakeIds.
    /// </summary>
    public static int FakeIdsHeld => RelationState.Aliases.Count(a => a.FakeId && !a.Burned);

    /// <summary>
    /// Si no le queda ningún alias improvisado sin quemar, se inventa uno nuevo.
    /// </summary>
    private static void EnsureImprovised()
    {
        // Only an unburned improvised alias satisfies this; holding fake IDs never stops a new
        // improvised one from being made.
        if (RelationState.Aliases.Any(a => !a.Burned && !a.FakeId))
        {
            return;
        }
        var alias = new Alias { Name = NewName() };
        RelationState.Aliases.Add(alias);
        Plugin.Debug("Nuevo alias improvisado: " + alias.Name);
    }

    public static Alias BuyFakeId()
    {
        // No cap check here; CanBuyHere enforces MaxFakeIds.
        var alias = new Alias { Name = NewName(), FakeId = true };
        RelationState.Aliases.Add(alias);
        Plugin.Debug("DNI falso comprado: " + alias.Name);
        return alias;
    }

    /// <summary>
    /// Nombre nuevo, con gente de la ciudad: el nombre de alguien del mismo género que el
    /// jugador (o de cualquiera si no sale) y el apellido de otro, sin repetir uno conocido.
    /// </summary>
    private static string NewName()
    {
        var people = CityData.Instance.citizenDirectory;
        // Taken names are the real name, every citizen's full name and every alias, burned ones
        // included.
        var taken = new HashSet<string> { RealName };
        foreach (var cit in people)
        {
            taken.Add(cit.firstName + " " + cit.surName);
        }
        foreach (var alias in RelationState.Aliases)
        {
            taken.Add(alias.Name);
        }
        var wanted = Player.Instance.gender;
        // Null directory entries still use up a try.
        for (var tries = 0; tries < 100; tries++)
        {
            var give = people[UnityEngine.Random.Range(0, people.Count)];
            var take = people[UnityEngine.Random.Range(0, people.Count)];
            if (give == null || take == null)
            {
                continue;
            }
            // For the first 80 tries the first name must come from someone of the player's gender.
            // Tries 80 to 99 accept anyone.
            if (give.gender == wanted || tries >= 80)
            {
                var name = give.firstName + " " + take.surName;
                if (!taken.Contains(name))
                {
                    return name;
                }
            }
        }
        // This fixed name is returned after 100 tries and is not checked against the taken names.
        return "John Doe";
    }

    /// <summary>
    /// Ver documentos: el nombre real, las identidades que puede dar y los DNI falsos ya
    /// quemados.
    /// </summary>
    public static void ShowDocuments()
    {
        var lines = new List<string> { string.Format(Texts.Get("docs_real_id"), RealName) };
        foreach (var alias in Usable())
        {
            lines.Add(string.Format(Texts.Get(alias.FakeId ? "docs_fake_id" : "docs_improvised"), alias.Name));
        }
        // Only burned fake IDs are listed. Burned improvised aliases are left out.
        foreach (var alias in RelationState.Aliases.Where(a => a.Burned && a.FakeId))
        {
            lines.Add(string.Format(Texts.Get("docs_burned"), alias.Name));
        }
        IdentityDialog.Notify(string.Join(" · ", lines));
        Plugin.Debug("Documentos: " + string.Join(" | ", lines));
    }

    /// <summary>
    /// [depuración] Muestra, una vez por partida, dónde está el mercado negro de esta ciudad:
    /// edificio, calle, planta y contraseña. Solo si "LogDetallado" está activado.
    /// </summary>
    public static void LogTraderLocation()
    {
        if (_traderLogged || !Plugin.DebugLog.Value || CityData.Instance == null)
        {
            return;
        }
        // The flag is set before the search, so a city without a trader logs the not-found line
        // only once.
        _traderLogged = true;
        foreach (var address in CityData.Instance.addressDirectory)
        {
            if (address == null || address.addressPreset == null || address.addressPreset.name != "BlackmarketTrader")
            {
                continue;
            }
            var building = address.building != null ? address.building.name : "?";
            var street = address.building != null && address.building.street != null ? address.building.street.name : "?";
            var floor = address.floor != null ? address.floor.floor.ToString() : "?";
            Plugin.Debug($"Mercado negro: {address.name} — edificio {building}, calle {street}, planta {floor}, " +
                $"contraseña {address.GetPassword()}");
            return;
        }
        Plugin.Debug("Mercado negro: no se ha encontrado en esta ciudad");
    }

    /// <summary>
    /// [depuración] Vuelta a empezar al cargar: mirará donde está el mercado en la partida nueva.
    /// </summary>
    public static void ResetTraderLog()
    {
        _traderLogged = false;
    }

    public static bool IsTrader(Citizen cit)
    {
        return cit != null && cit.isAtWork && cit.job != null && cit.job.employer != null &&
            cit.job.employer.preset != null && cit.job.employer.preset.name == "BlackmarketTrader";
    }

    /// <summary>
    /// El jugador sabe la contraseña del local del traficante o la del sitio donde está ahora.
    /// </summary>
    private static bool KnowsPassword(Citizen cit)
    {
        var known = GameplayController.Instance.playerKnowsPasswords;
        var there = cit.currentGameLocation != null ? cit.currentGameLocation.thisAsAddress : null;
        // Either password is enough: the one for the employer's address, or the one for the
        // address where the trader is standing now.
        return (cit.job.employer.address != null && known.Contains(cit.job.employer.address.id)) ||
            (there != null && known.Contains(there.id));
    }

    /// <summary>
    /// Puede comprar aquí si es el traficante, aún no tiene el máximo de DNI falsos y conoce
    /// la contraseña.
    /// </summary>
    public static bool CanBuyHere(Citizen cit)
    {
        return IsTrader(cit) && FakeIdsHeld < MaxFakeIds && KnowsPassword(cit);
    }
}
