/*
 * Handles citizens recognising the player and the player being arrested. Tick scans living, awake
 * citizens within SightRange who have line of sight and a record. An on-duty enforcer who
 * recognises the player pursues them, and other citizens may call the police; at most one reaction
 * happens per call. DamagePatch records the last attacker that was not the player, and ArrestPatch
 * treats a knockout shortly after an enforcer's hit as an arrest that collects unpaid fines.
 * _lastIdentify is shared by all reactions as a real-time cooldown.
 */
using HarmonyLib;
using UnityEngine;

namespace SodRelaciones
{
    /// <summary>
    /// Recognising a suspect on sight. Line of sight is the game's own ActorRaycastCheck,
    /// so walls and distance stop vision. An enforcer who recognises you chases you; a
    /// citizen who distrusts you may call the police.
    /// </summary>
    public static class Police
    {
        private const float SightRange = 12f;
        private const float DescriptionChancePerReport = 0.03f;
        private const float MaxDescriptionChance = 0.15f;
        private const float CitizenCallChance = 0.02f;
        private const float CitizenCallMaxTrust = 0.4f;
        private const float EnforcerResponseRange = 50f;
        private const float IdentifyCooldown = 60f;
        private const float LastHitWindow = 10f;

        /// <summary>
        /// Starting at -999 means the 60-second cooldown check passes on the first Tick.
        /// </summary>
        private static float _lastIdentify = -999f;
        private static float _lastHitTime = -999f;
        /// <summary>
        /// Written by DamagePatch and read by ArrestPatch through KnockedOutByPolice.
        /// </summary>
        private static Actor _lastAttacker;

        public static void Tick()
        {
            if (Player.Instance == null || SessionData.Instance == null || !SessionData.Instance.play) return;
            bool nowWanted = RelationState.Wanted;
            // The cooldown uses real time and is reset only in Identified, so there is at most one
            // identification or police call every 60 seconds.
            if (Time.realtimeSinceStartup - _lastIdentify < IdentifyCooldown) return;
            if (Player.Instance.isDead || Player.Instance.playerKOInProgress) return;

            Vector3 playerPos = Player.Instance.transform.position;
            // Grows by 0.03 per filed report and is capped at 0.15: 3 reports give 0.09, and 5 or
            // more give 0.15.
            float hearChance = Mathf.Min(MaxDescriptionChance, DescriptionChancePerReport * RelationState.FiledReports);
            RaycastHit hit = default;
            foreach (Citizen c in CityData.Instance.citizenDirectory)
            {
                if (c == null || c.isDead || c.isStunned || c.isAsleep || c.ai == null || c.ai.ko) continue;
                // The cheap distance check runs before the raycast.
                if (Vector3.Distance(c.transform.position, playerPos) > SightRange) continue;
                if (!c.ActorRaycastCheck(Player.Instance, SightRange, ref hit, false, default, default, default, 1f)) continue;
                // Citizens without a record are ignored.
                if (!RelationState.TryGet(c, out CitizenRecord rec)) continue;

                bool knowsName = rec.Identity == IdentityGiven.RealName;
                if (c.isEnforcer && c.isOnDuty)
                {
                    // A suspicious record always triggers pursuit. Otherwise the player must be
                    // wanted and either have given their real name or lose the roll against
                    // hearChance.
                    if (rec.Suspicious || (nowWanted && (knowsName || Random.value < hearChance)))
                    {
                        Identified(c, rec.Suspicious ? "recuerda que huiste de enseñarle los papeles" :
                            knowsName ? "te conoce por tu nombre" : "te reconoce por la descripción");
                        c.ai.SetPersue(Player.Instance, false, 1, true, EnforcerResponseRange);
                        // Returns after the first enforcer reacts, so no other citizen is checked
                        // this Tick.
                        return;
                    }
                }
                else if (rec.Suspicious || (nowWanted && knowsName && rec.Trust < CitizenCallMaxTrust))
                {
                    // Each qualifying citizen in range gets its own 2% roll per Tick. On success
                    // the scan ends even if CallPolice finds no responder.
                    if (Random.value < CitizenCallChance) { CallPolice(c); return; }
                }
            }
        }

        private static void Identified(Human who, string how)
        {
            _lastIdentify = Time.realtimeSinceStartup;
            Reports.Notify(string.Format(Texts.Get("msg_identified"), who.GetCitizenName()));
            Plugin.Debug($"{who.GetCitizenName()} {how}: ¡a por ti!");
        }

        internal static void CallPolice(Human caller)
        {
            // Indoors, the building goes on alert instead of a specific officer being sent.
            NewBuilding here = Player.Instance.currentBuilding;
            if (here != null)
            {
                // SetWantedInBuilding puts the building on alert for the player.
                StatusController.Instance.SetWantedInBuilding(here, GameplayControls.Instance.buildingWantedTime);
                Identified(caller, $"ha avisado a la policía (edificio {here.name})");
                return;
            }
            // Outdoors: have the nearest on-duty enforcer respond.
            Human responder = null;
            // Starting at the response range means only enforcers closer than 50 can be chosen.
            float best = EnforcerResponseRange;
            Vector3 playerPos = Player.Instance.transform.position;
            foreach (Citizen c in CityData.Instance.citizenDirectory)
            {
                if (c == null || !c.isEnforcer || !c.isOnDuty || c.isDead || c.isStunned || c.ai == null) continue;
                float d = Vector3.Distance(c.transform.position, playerPos);
                if (d < best) { best = d; responder = c; }
            }
            // With no responder, Identified is not called, so the cooldown does not start.
            if (responder == null) return;
            Identified(caller, $"ha avisado a la policía ({responder.GetCitizenName()} a {best:0} m)");
            responder.ai.SetPersue(Player.Instance, false, 1, true, EnforcerResponseRange);
        }

        // ---- Being apprehended --------------------------------------------
        // A knockout by an officer in the middle of being accused means being taken in:
        // if a fine is still unpaid, it is collected on the spot from the player's money.

        private static bool KnockedOutByPolice()
            => _lastAttacker != null && _lastAttacker.isEnforcer && Time.realtimeSinceStartup - _lastHitTime < LastHitWindow;

        [HarmonyPatch(typeof(Player), nameof(Player.RecieveDamage))]
        private static class DamagePatch
        {
            /// <summary>
            /// Harmony fills this argument by matching the parameter name fromWho in RecieveDamage.
            /// </summary>
            private static void Prefix(Actor fromWho)
            {
                // Damage with no source or from the player leaves the previous attacker in place.
                if (fromWho == null || fromWho.isPlayer) return;
                _lastAttacker = fromWho;
                _lastHitTime = Time.realtimeSinceStartup;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TriggerPlayerKO))]
        private static class ArrestPatch
        {
            private static void Prefix()
            {
                // Skips a knockout that is already in progress and any knockout during dialog.
                if (Player.Instance.playerKOInProgress || InteractionController.Instance.dialogMode) return;
                if (!KnockedOutByPolice()) return;
                Plugin.Debug($"Detenido por {_lastAttacker.TryCast<Human>()?.GetCitizenName()}");
                RelationState.ClearSuspicion();
                // Suspicion is cleared on every police knockout, but money is only taken while the
                // player is wanted with fines pending.
                if (!RelationState.Wanted || RelationState.PendingFines <= 0) return;

                int debt = RelationState.PendingFines;
                // Example: a debt of 800 with 300 money gives paid 300, and 500 is left as
                // PendingFines with Wanted cleared and a new deadline of gameTime plus GraceHours.
                int paid = Mathf.Min(debt, GameplayController.Instance.money);
                if (paid > 0) GameplayController.Instance.AddMoney(-paid, true, "Fines");
                string cur = CityControls.Instance.cityCurrency;
                if (debt - paid > 0)
                {
                    // The officers take what they can; the rest becomes legal debt again
                    // with a fresh deadline.
                    RelationState.PendingFines = debt - paid;
                    RelationState.Wanted = false;
                    float deadline = SessionData.Instance.gameTime + Plugin.GraceHours.Value;
                    foreach (Report r in RelationState.Reports)
                        if (r.Filed && !r.Paid) r.DueAt = deadline;
                    Reports.Notify(string.Format(Texts.Get("msg_arrested_partial"), cur + paid, cur + RelationState.PendingFines));
                }
                else
                {
                    // Full payment clears all fines, which also covers the case where there was no
                    // money at all but the debt was zero.
                    RelationState.ClearFines();
                    Reports.Notify(string.Format(Texts.Get("msg_arrested_paid"), cur + paid));
                }
                Plugin.Debug($"Detenido: cobrados {paid} de {debt}; quedan {RelationState.PendingFines}");
            }
        }
    }
}
