/*
 * Adds custom dialog options to the game's face-to-face conversations with citizens and runs a
 * staged flow: asking who the detective is, checking her documents, and asking why she wants to
 * know. Harmony patches drive it. SetDialogPatch resets the per-conversation state whenever a
 * conversation opens or closes, adds options and picks an opening reaction. AvailabilityPatch
 * shows only the options that fit the current stage and hides the game's own options while a stage
 * is open. ExecutePatch sends chosen options to handlers and diverts the game's personal questions
 * into the motive or identity stage. All stage data lives in static fields, so only one NPC's
 * stage is tracked at a time, and Tick has to keep being called so that fleeing from a document
 * check and police pursuits are resolved.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace SodRelaciones
{
    /// <summary>
    /// NPCs ask for the detective's identity:
    ///  - when they start conversation, by reaction,
    ///  - when the player asks them a personal question.
    /// She answers with her real name or with one from the list, adds her motive,
    /// then they add the rumours they know about her and what they are reporting.
    /// If she refuses or contradicts herself they may end the conversation.
    /// </summary>
    public static class IdentityDialog
    {
        // Probability that a NPC hears from an acquaintance a different claim
        // the detective made to them.
        // Nosy characters: they remember what they were told and repeat it.
        private const float ClaimHearNosy = 0.9f;
        // Everyone else forgets after a while.
        private const float ClaimHearNormal = 0.3f;
        /// <summary>
        /// Trust lost when an NPC learns of a contradicting claim and no police angle applies;
        /// Contradiction uses ContradictionTrustSerious (-0.5) when police are involved.
        /// </summary>
        private const float ContradictionTrust = -0.3f;
        /// <summary>
        /// Game hours that must pass after another NPC was given a claim before word of it can
        /// reach this NPC; HeardOtherClaim halves it to 4 when either side is nosy.
        /// </summary>
        private const float ClaimTravelHours = 8f;

        private const float ContradictionTrustSerious = -0.5f;
        /// <summary>
        /// Trust below this makes a refusal, a missing ID, being caught lying or a hostile
        /// detective reaction end the conversation.
        /// </summary>
        private const float EndConversationThreshold = 0.3f;
        /// <summary>
        /// Chances that WantsDocuments adds up: base or distrust chance, plus the at-home bonus;
        /// on-duty police use their own fixed chance instead.
        /// </summary>
        private const float DocsChanceBase = 0.1f;
        private const float DocsChanceDistrust = 0.35f;
        private const float DocsChanceAtHome = 0.25f;
        private const float DocsChancePolice = 0.6f;
        /// <summary>
        /// ShowFakeId adds these: base, plus the official bonus for police and city or enforcer
        /// staff, plus conscientiousness times 0.15.
        /// </summary>
        private const float FakeDetectBase = 0.1f;
        private const float FakeDetectOfficial = 0.3f;
        private const float FakeDetectConscientious = 0.15f;
        /// <summary>
        /// GossipCheck skips acquaintances known less than this unless the two are intimate; those
        /// that pass still roll against GossipChance scaled by how well they are known.
        /// </summary>
        private const float GossipMinKnown = 0.3f;
        private const float GossipChance = 0.6f;

        /// <summary>
        /// Does useful work only if called repeatedly, because both of its jobs wait on time
        /// passing or on the dialog closing. The first job turns a documents request left
        /// unanswered for longer than DocsGraceSeconds into fleeing. The second starts a pursuit
        /// that was queued during a conversation.
        /// </summary>
        public static void Tick()
        {
            // Se fue de la conversación sin enseñar la documentación
            if (_leftDocsCitizen != null && Time.realtimeSinceStartup - _leftDocsAt > DocsGraceSeconds)
            {
                // The field is cleared before FledFromDocuments runs, so a single departure is
                // punished only once even though Tick keeps running.
                Citizen gone = _leftDocsCitizen;
                _leftDocsCitizen = null;
                FledFromDocuments(gone);
            }

            // While any dialog is open the pursuer stays queued, so the officer gives chase only
            // after the conversation has closed.
            if (_pendingPursuer == null || InteractionController.Instance == null || InteractionController.Instance.dialogMode)
            {
                return;
            }

            // The queued pursuer is consumed here, whether or not it can act.
            Human pursuer = _pendingPursuer;
            _pendingPursuer = null;

            // A dead or knocked-out pursuer drops the request for good; it is not queued again.
            if (pursuer.isDead || pursuer.ai == null || pursuer.ai.ko)
            {
                return;
            }

            // Persigue al jugador
            pursuer.ai.SetPersue(Player.Instance, false, 1, true, 10f);
            Plugin.Debug(pursuer.GetCitizenName() + " intenta detenerte por el DNI falso");
        }

        // ===================================================================
        // Confianza previa y cotilleo
        // ===================================================================

        private static string _pending = null;
        /// <summary>
        /// DecideOnOpen makes off-work NPCs whose trust is below this refuse to talk at all.
        /// </summary>
        private const float HostileThreshold = 0.2f;

        /// <summary>
        /// In a hostile opening with an NPC marked Suspicious, half the time the NPC also calls the
        /// police.
        /// </summary>
        private const float SuspiciousCallChance = 0.5f;
        /// <summary>
        /// Realtime seconds in which coming back to the same NPC resumes the documents request;
        /// once they pass, Tick counts the departure as fleeing.
        /// </summary>
        private const float DocsGraceSeconds = 6f;
        /// <summary>
        /// The SetDialogPatch prefix fills these three fields when a conversation changes while the
        /// Documents stage is open: who was left, when, and which alias had been given.
        /// </summary>
        private static Citizen _leftDocsCitizen = null;
        private static float _leftDocsAt;
        private static Alias _leftDocsAlias = null;

        private const string MsgFetch = "sodrel_fetch";
        /// <summary>
        /// Fetch refuses below FetchMinTrust; a sleeping target is woken only at WakeTrust or more.
        /// </summary>
        private const float FetchMinTrust = 0.4f;
        private const float WakeTrust = 0.7f;
        private static DialogPreset _fetch = null;
        // ===================================================================
        // Excusa del motivo
        // ===================================================================
        //
        // Antes de contestar a una pregunta personal, el NPC te pide un
        // motivo. Según el que des, se lo cree más o menos, te pilla
        // mintiendo (y el rumor corre) o se queda en nada.
        //
        // Deciden los rasgos y la personalidad del NPC.

        private const string MsgMotiveDetective = "sodrel_motive_detective";
        /// <summary>
        /// Every motive ID shares the "sodrel_motive_" start, which is how IsMotiveOption
        /// recognises them.
        /// </summary>
        private const string MsgMotiveFamily = "sodrel_motive_family";
        private const string MsgMotivePolice = "sodrel_motive_police";
        private const string MsgMotiveReporter = "sodrel_motive_reporter";
        private const string MsgMotiveCurious = "sodrel_motive_curious";
        /// <summary>
        /// Trust lost by MotiveCaught when an excuse is seen through.
        /// </summary>
        private const float MotiveCaughtTrust = -0.35f;
        private const int ImpersonationFine = 500;
        /// <summary>
        /// EnsureMotivePresets creates these five presets together with the others, the first time
        /// presets are built.
        /// </summary>
        private static DialogPreset _motiveDetective = null;
        private static DialogPreset _motiveFamily = null;
        private static DialogPreset _motivePolice = null;
        private static DialogPreset _motiveReporter = null;
        private static DialogPreset _motiveCurious = null;
        /// <summary>
        /// PickRelative chooses this person each time a motive stage starts; it fills the family
        /// option's text and becomes the claim's target.
        /// </summary>
        private static Human _familyOf = null;

        /// <summary>
        /// Returns the claim that counts for contradictions: one of four motives, or "detective"
        /// when the NPC knows her as one but holds no motive. A "curious" or "caught" record gives
        /// null and never conflicts. For example, Motive null with KnowsDetective true gives
        /// "detective".
        /// </summary>
        private static string ClaimOf(CitizenRecord rec)
        {
            string m = rec.Motive;
            if (m == "detective" || m == "police" || m == "reporter" || m == "family") return rec.Motive;
            if (rec.KnowsDetective && rec.Motive == null) return "detective";
            return null;
        }

        /// <summary>
        /// Family claims also have to name the same relative: "family" for citizen 12 and "family"
        /// for citizen 15 count as different claims.
        /// </summary>
        private static bool SameClaim(string a, int aTarget, string b, int bTarget)
        {
            return a == b && (a != "family" || aTarget == bTarget);
        }

        /// <summary>
        /// Walks this NPC's acquaintances and returns the first one who was given a different claim
        /// long enough ago and whose word reaches this NPC on a random roll. Because it stops at
        /// the first success, the order of acquaintances matters. The other person's record comes
        /// back through told.
        /// </summary>
        private static Human HeardOtherClaim(Citizen cit, string claim, int target, out CitizenRecord told)
        {
            bool nosy = HasTrait(cit, "Char-Nosy");
            var acquaintances = cit.acquaintances.GetEnumerator();
            while (acquaintances.MoveNext())
            {
                Acquaintance a = acquaintances.Current;
                Human h = a.with;
                // The player, the dead and the NPC itself are never a source of hearsay.
                if (h == null || h.isPlayer || h.isDead || h.humanID == cit.humanID) continue;
                CitizenRecord r;
                if (!RelationState.TryGet(h, out r)) continue;
                string hc = ClaimOf(r);
                if (hc == null || SameClaim(hc, r.MotiveTarget, claim, target)) continue;

                // For example, with neither side nosy the other claim must be at least 8 game
                // hours old; with either side nosy, 4.
                float max = ClaimTravelHours * ((nosy || HasTrait(h, "Char-Nosy")) ? 0.5f : 1f);
                if (SessionData.Instance.gameTime - r.MotiveTime < max) continue;

                // Example: known 0.8, this NPC not nosy (0.3), the teller nosy (1.5), teller
                // extraversion 0.6 (factor 0.8) gives 0.8 × 0.3 × 1.5 × 0.8 = 0.288.
                float chance = Mathf.Clamp01(a.known)
                    * (nosy ? ClaimHearNosy : ClaimHearNormal)
                    * (HasTrait(h, "Char-Nosy") ? 1.5f : 1f)
                    * (0.5f + 0.5f * h.extraversion);
                // The chance is capped at 0.95, so word never passes for certain.
                if (UnityEngine.Random.value >= Mathf.Min(chance, 0.95f)) continue;

                told = r;
                return h;
            }
            told = null;
            return null;
        }

        /// <summary>
        /// Gives the localized wording of a claim; for a family claim it names the relative, or "?"
        /// when the ID is no longer in the citizen dictionary.
        /// </summary>
        private static string ClaimText(string claim, int target)
        {
            if (claim == "family")
            {
                string name = CityData.Instance.citizenDictionary.TryGetValue(target, out Human c)
                    ? c.GetCitizenName() : "?";
                return string.Format(Texts.Variant("claim_family"), name);
            }
            return Texts.Variant("claim_" + claim);
        }

        /// <summary>
        /// A null claim (curious or no excuse) is never checked. When it returns true the
        /// contradiction has already been voiced and scored, and the caller has to stop its own
        /// flow.
        /// </summary>
        private static bool ClaimContradicted(Citizen cit, string claim, int target)
        {
            if (claim == null) return false;
            Human other = HeardOtherClaim(cit, claim, target, out CitizenRecord told);
            if (other == null) return false;
            Contradiction(cit, other, told, claim, false);
            return true;
        }

        /// <summary>
        /// The SetDialogPatch postfix calls this only for openings with no other action. It checks
        /// the claim already stored for this NPC against what its acquaintances were told.
        /// </summary>
        private static bool ContradictionOnOpen(Citizen cit)
        {
            CitizenRecord rec;
            if (!RelationState.TryGet(cit, out rec)) return false;
            string mine = ClaimOf(rec);
            if (mine == null) return false;

            Human other = HeardOtherClaim(cit, mine, rec.MotiveTarget, out CitizenRecord told);
            if (other == null) return false;

            Contradiction(cit, other, told, mine, true);
            return true;
        }

        /// <summary>
        /// Records that the NPC caught the detective in a contradiction, scores it and voices it.
        /// Police get involved when either claim was "police", the player is wanted, or reports
        /// have been filed; in that case the NPC calls the police, and an impersonation fine is
        /// filed if she had given her real name.
        /// </summary>
        private static void Contradiction(Citizen cit, Human teller, CitizenRecord told, string mine, bool onOpen)
        {
            CitizenRecord rec = RelationState.Get(cit);
            string other = ClaimOf(told);
            bool police = mine == "police" || other == "police" || RelationState.Wanted || RelationState.FiledReports > 0;

            string otherText = ClaimText(other, told.MotiveTarget);

            // Setting Motive to "caught" makes ClaimOf return null for this NPC, so it can no
            // longer be caught again or serve as a source for others. It also stops NeedsMotive
            // from asking again.
            rec.Motive = "caught";
            // Any deferred gossip request and the open stage are dropped, because the conversation
            // has turned to the lie.
            _pending = null;
            _stage = Stage.None;
            RelationState.AddTrust(cit, police ? ContradictionTrustSerious : ContradictionTrust,
                teller.GetCitizenName() + " le contó que dijiste ser " + otherText);

            string line = (onOpen ? "contradiction_open_" : "contradiction_") + (police ? "police" : "liar");
            SayFormatted(cit, line, true, teller.GetCitizenName(), otherText);
            Notify(string.Format(Texts.Variant("msg_caught_lying"), cit.GetCitizenName()));
            Reports.SpreadRumour(cit);

            Plugin.Debug($"{cit.GetCitizenName()} te pilla: a {teller.GetCitizenName()} le dijiste ser {other} " +
                         $"y a esta persona {mine}{(police ? " → avisa a la policía" : "")}");

            // The liar-only case ends here with trust lost and a rumour spread.
            if (!police) return;
            Police.CallPolice(cit);

            // Si se ha hecho pasar por policía y llevaba su propio DNI, suplantación
            if ((mine == "police" || other == "police") && rec.Identity == IdentityGiven.RealName)
                Reports.FileNow(cit, "impersonation", ImpersonationFine, false);
        }

        // Se copian de un preset vanilla cualquiera, sin registrarlos en la caché
        // de Resources (ver EnsurePresets)
        private static DialogPreset _realName;
        private static DialogPreset _detective;
        private static DialogPreset _refuse;
        private static DialogPreset _showRealId;
        private static DialogPreset _showFakeId;
        private static DialogPreset _noId;
        private static DialogPreset _payFines;
        private static DialogPreset _buyFakeId;
        private static DialogPreset _gossip;
        private static DialogPreset _confront;
        private static DialogPreset _details;
        private static DialogPreset _verify;
        // Una pregunta personal va primero por averiguar la identidad
        // y la conversación real solo empieza cuando tienes un nombre
        private static Citizen _stageCitizen = null;
        /// <summary>
        /// A single static stage for the whole game: opening a new conversation overwrites it, so
        /// only the current NPC's stage exists.
        /// </summary>
        private static Stage _stage = Stage.None;
        // Alias dado en esta conversación: sin él no hay documento falso que examinar
        private static Alias _givenAlias = null;
        /// <summary>
        /// Set by ShowFakeId or FledFromDocuments while a dialog is still open; Tick starts the
        /// chase once it has closed.
        /// </summary>
        private static Human _pendingPursuer = null;
        /// <summary>
        /// One preset per alias slot, from 0 up to Aliases.MaxOffered - 1; the slot number is the
        /// suffix of its msgID.
        /// </summary>
        private static readonly List<DialogPreset> _aliases = new List<DialogPreset>();
        /// <summary>
        /// Each SayText call takes the next of eight keys in turn, so the ninth call writes over
        /// "dyn0".
        /// </summary>
        private static int _dynCounter = 0;
        // NPC con el que está la conversación de identidad abierta: el resto de opciones
        // queda tapado con él hasta que se resuelve
        private static int _stageCitizenId = -1;
        /// <summary>
        /// Set for Recognize and Hostile openings; AvailabilityPatch then hides every option for
        /// that NPC until the conversation changes.
        /// </summary>
        private static int _blockedCitizenId = -1;
        // Personas que ha mencionado cada testigo, la última al final
        private static readonly Dictionary<int, List<int>> _referred =
            new Dictionary<int, List<int>>();

        /// <summary>
        /// Each option ID this class creates begins with MsgPrefix, including the motive and alias
        /// ones, so this single prefix test routes them in all three patches.
        /// </summary>
        public static bool IsOurs(DialogPreset preset)
        {
            return preset != null && preset.msgID != null && preset.msgID.StartsWith(MsgPrefix);
        }

        /// <summary>
        /// Copies an existing preset to use as a template and does not add it to the
        /// cache: the game generates its built-in options lazily on first access to
        /// the cache, and a template of ours would trip those generators.
        /// </summary>
        private static DialogPreset MakePreset(DialogPreset template, string name, string msgID, int ranking)
        {
            // Instantiate clones the template; every behaviour flag below is then reset so that
            // nothing from the template's options carries over.
            DialogPreset p = UnityEngine.Object.Instantiate(template);
            p.name = name;
            p.msgID = msgID;
            p.ranking = ranking;
            // The photo key is the same key under which AddIfMissing and Remove look up options.
            p.tiedToKey = Evidence.DataKey.photo;
            p.specialCase = DialogPreset.SpecialCase.None;
            p.defaultOption = false;
            p.telephoneCallOption = false;
            p.hospitalDecisionOption = false;
            p.removeAfterSaying = false;
            p.dailyReplenish = false;
            p.isJobDetails = false;
            p.cost = 0;
            p.usePercentageCost = false;
            p.useAllWealthIfNotEnough = false;
            p.displayAsIllegal = false;
            p.inputBox = DialogPreset.InputSetting.NoInput;
            p.preceedingSyntax = string.Empty;
            p.followingSyntax = string.Empty;
            p.useSuccessTest = false;
            p.requiresPassword = false;
            // Lo responde el propio NPC con un diálogo nuestro: sin respuestas ni seguimientos
            p.responses.Clear();
            p.followUpDialogSuccess.Clear();
            p.followUpDialogFail.Clear();
            p.removeDialog.Clear();
            p.removeDialogOnSuccess.Clear();
            p.removeDialogOnFail.Clear();
            // The clones are held in static fields and EnsurePresets builds them only once, so
            // they must survive scene loads.
            UnityEngine.Object.DontDestroyOnLoad(p);
            return p;
        }

        /// <summary>
        /// An enforcer counts as police here only while on duty; off duty they behave like any
        /// other citizen.
        /// </summary>
        private static bool IsOnDutyPolice(Citizen cit)
        {
            return cit.isEnforcer && cit.isOnDuty;
        }

        /// <summary>
        /// Compares address IDs, so being anywhere inside the NPC's home address counts.
        /// </summary>
        private static bool AtHome(Citizen cit)
        {
            return cit.home != null
                && cit.currentGameLocation != null && cit.currentGameLocation.thisAsAddress != null
                && cit.currentGameLocation.thisAsAddress.id == cit.home.id;
        }

        /// <summary>NPC who asks at the door: working patrol or at home free.</summary>
        private static bool AsksOnOpen(Citizen cit)
        {
            // Patrolling officers ask at once, as do people at home who are not working.
            return IsOnDutyPolice(cit) || (!cit.isAtWork && AtHome(cit));
        }

        /// <summary>NPC who asks before accepting a personal question: just not at work.</summary>
        private static bool AsksBeforePersonal(Citizen cit)
        {
            // On-duty officers are at work, so they need their own check to still ask.
            return !cit.isAtWork || IsOnDutyPolice(cit);
        }

        /// <summary>
        /// Tells the game's personal questions apart from the others: they have a success test,
        /// cost nothing and are no special case.
        /// </summary>
        private static bool IsPersonal(DialogPreset preset)
        {
            // Con prueba, gratis y sin caso especial
            return preset != null && preset.useSuccessTest && preset.cost <= 0
                && preset.specialCase == DialogPreset.SpecialCase.None;
        }

        /// <summary>
        /// Remote conversations and other conversation types are left to the game; only normal
        /// face-to-face talk is staged.
        /// </summary>
        private static bool InNormalConversation()
        {
            InteractionController ic = InteractionController.Instance;
            return ic != null && !ic.isRemote && ic.dialogType == InteractionController.ConversationType.Normal;
        }

        /// <summary>Current NPC's state of the conversation; must have been opened to be in one.</summary>
        private static Stage StageOf(Citizen cit)
        {
            // Outside a normal conversation, or for the player or the dead, no stage applies.
            if (cit == null || cit.isPlayer || cit.isDead || !InNormalConversation())
                return Stage.None;
            if (_stageCitizenId != cit.humanID)
                return Stage.None;
            if (_stage == Stage.Identity && RelationState.Get(cit).Identity != IdentityGiven.Unknown)
                return Stage.None; // Ya la sabe: no se vuelve a preguntar
            return _stage;
        }

        /// <summary>
        /// Fines are paid only to someone working for an employer whose preset is named "CityHall",
        /// and only while some fines are pending.
        /// </summary>
        public static bool CanPayFinesHere(Citizen cit)
        {
            return cit != null && RelationState.PendingFines > 0
                && cit.isAtWork && cit.job != null && cit.job.employer != null
                && cit.job.employer.preset != null && cit.job.employer.preset.name == "CityHall";
        }

        /// <summary>
        /// Returns null for interactables that are not actors, or whose actor is not a Citizen.
        /// </summary>
        private static Citizen CitizenOf(Interactable inter)
        {
            if (inter == null || inter.isActor == null) return null;
            return inter.isActor.TryCast<Citizen>();
        }

        /// <summary>
        /// For example, trust 0.6 or more gives "warm", 0.5 gives "neutral", 0.39 gives "cold".
        /// </summary>
        private static string Tier(float trust)
        {
            if (trust >= 0.6f) return "warm";
            if (trust >= 0.4f) return "neutral";
            return "cold";
        }

        /// <summary>
        /// Presets are ensured first because an ending line passes _refuse to Speak. Texts.PickKey
        /// may swap the key for another before speaking; NPCs with no speech controller stay
        /// silent.
        /// </summary>
        private static void Say(Citizen cit, string key, bool endsDialog = false)
        {
            if (cit.speechController == null) return;
            EnsurePresets();
            key = Texts.PickKey(key);
            cit.speechController.Speak(
                Texts.Dictionary, key, false, false, false, 0f, false, default(Color),
                null, endsDialog, false, null,
                endsDialog ? _refuse : null, null, Player.Instance.interactable, null);
        }

        /// <summary>
        /// Fills a template with string.Format and says the result.
        /// </summary>
        private static void SayFormatted(Citizen cit, string key, bool endsDialog, params object[] args)
        {
            // Texts.Variant gives the template and args fill its placeholders; for example,
            // contradiction lines get the teller's name and the other claim.
            SayText(cit, string.Format(Texts.Variant(key), args), endsDialog);
        }

        /// <summary>
        /// Says text built at runtime, rotating among 8 string keys.
        /// </summary>
        private static void SayText(Citizen cit, string text, bool endsDialog = false)
        {
            // For example, with the counter at 10 the text goes under "dyn2". Injecting it into
            // the strings dictionary lets Say speak it like a prepared key.
            string key = "dyn" + ((_dynCounter++) % 8);
            StringsPatch.Inject(Texts.Dictionary, key, text);
            Say(cit, key, endsDialog);
        }

        /// <summary>
        /// Everyone except on-duty police can be asked for gossip, confronted, asked for details,
        /// asked to fetch someone or asked to verify.
        /// </summary>
        private static bool CanAskGossip(Citizen cit)
        {
            return cit != null && !IsOnDutyPolice(cit);
        }

        // ===================================================================
        // Opciones en la conversación
        // ===================================================================

        private static void AddIfMissing(EvidenceWitness witness, DialogPreset preset)
        {
            // Options are matched by msgID, so adding an option again on a later conversation does
            // not list it twice.
            Il2CppSystem.Collections.Generic.List<EvidenceWitness.DialogOption> options = witness.GetDialogOptions(Evidence.DataKey.photo);
            var enumerator = options.GetEnumerator();
            while (enumerator.MoveNext())
            {
                EvidenceWitness.DialogOption option = enumerator.Current;
                if (option.preset != null && option.preset.msgID == preset.msgID)
                    return;
            }
            witness.AddDialogOption(Evidence.DataKey.photo, preset, null, null, null, true, true);
        }

        /// <summary>
        /// Goes backwards so that RemoveAt does not skip the entry after one that was removed.
        /// </summary>
        private static void Remove(Citizen cit, DialogPreset preset)
        {
            if (cit.evidenceEntry == null || preset == null) return;
            Il2CppSystem.Collections.Generic.List<EvidenceWitness.DialogOption> options;
            if (!cit.evidenceEntry.dialogOptions.TryGetValue(Evidence.DataKey.photo, out options)) return;
            for (int i = options.Count - 1; i >= 0; i--)
                if (options[i] != null && options[i].preset != null && options[i].preset.msgID == preset.msgID)
                    options.RemoveAt(i);
        }

        /// <summary>
        /// Does nothing if no template was found for the presets, so the identity stage then offers
        /// none of its options.
        /// </summary>
        private static void AddIdentityOptions(Citizen cit)
        {
            EnsurePresets();
            if (_realName == null || cit.evidenceEntry == null) return;
            AddIfMissing(cit.evidenceEntry, _detective);
            AddIfMissing(cit.evidenceEntry, _realName);
            foreach (DialogPreset p in _aliases) AddIfMissing(cit.evidenceEntry, p);
            AddIfMissing(cit.evidenceEntry, _refuse);
        }

        /// <summary>
        /// Removes the options GiveName and Refuse are done with; the alias loop clears every slot,
        /// whether usable or not.
        /// </summary>
        private static void RemoveIdentityOptions(Citizen cit)
        {
            Remove(cit, _detective);
            Remove(cit, _realName);
            foreach (DialogPreset p in _aliases) Remove(cit, p);
            Remove(cit, _refuse);
        }

        /// <summary>
        /// All three are added, but AvailabilityPatch shows the fake-ID option only when the alias
        /// given is a bought fake ID.
        /// </summary>
        private static void AddDocumentOptions(Citizen cit)
        {
            if (cit.evidenceEntry == null) return;
            AddIfMissing(cit.evidenceEntry, _showRealId);
            AddIfMissing(cit.evidenceEntry, _showFakeId);
            AddIfMissing(cit.evidenceEntry, _noId);
        }

        /// <summary>
        /// The SetDialogPatch prefix also calls this on every opening, because options stay on the
        /// NPC's evidence entry from one conversation to the next.
        /// </summary>
        private static void RemoveDocumentOptions(Citizen cit)
        {
            Remove(cit, _showRealId);
            Remove(cit, _showFakeId);
            Remove(cit, _noId);
        }

        /// <summary>
        /// The SetDialogPatch prefix decides the action and the postfix carries it out, once the
        /// game's own SetDialog has run.
        /// </summary>
        private enum OpenAction { None, AskIdentity, Recognize, Hostile, ResumeDocuments }
        /// <summary>
        /// Motive is opened by StartMotive, Identity on opening or by a personal question, and
        /// Documents after a name is given or when a departed detective returns.
        /// </summary>
        private enum Stage { None, Identity, Documents, Motive }
        private const string MsgPrefix = "sodrel_";
        private const string MsgRealName = "sodrel_id_realname";
        private const string MsgDetective = "sodrel_id_detective";
        /// <summary>
        /// Alias option IDs end in their slot number, for example "sodrel_id_alias2" is slot 2.
        /// </summary>
        private const string MsgAliasPrefix = "sodrel_id_alias";
        private const string MsgRefuse = "sodrel_id_refuse";
        private const string MsgShowRealId = "sodrel_doc_real";
        private const string MsgShowFakeId = "sodrel_doc_fake";
        private const string MsgNoId = "sodrel_doc_none";
        private const string MsgPayFines = "sodrel_payfines";
        private const string MsgBuyFakeId = "sodrel_buyfakeid";
        private const string MsgGossip = "sodrel_gossip";
        private const string MsgConfront = "sodrel_confront";
        private const string MsgDetails = "sodrel_details";
        private const string MsgVerify = "sodrel_verify";
        /// <summary>
        /// How DetectiveReaction went: nothing said, a line said, or the conversation ended.
        /// </summary>
        private enum Reaction { None, Said, Ended }

        /// <summary>
        /// The checks run in order: recognition wins over hostility, and hostility wins over asking
        /// identity. For example, an NPC who saw crimes and has not been given the real name
        /// recognises her even when trust is high.
        /// </summary>
        private static OpenAction DecideOnOpen(Citizen cit)
        {
            if (cit == null || cit.isPlayer || cit.isDead) return OpenAction.None;
            CitizenRecord rec = RelationState.Get(cit);

            if (rec.SawCrimes.Count > 0 && !rec.RecognitionDone && rec.Identity != IdentityGiven.RealName)
                return OpenAction.Recognize;

            // Fuera del trabajo y sin confianza: no te deja hablar
            if (!cit.isAtWork && rec.Trust < HostileThreshold) return OpenAction.Hostile;

            // Pregunta su identidad al principio solo a quien puede exigírsela: un
            // policía de servicio, o quien está libre en casa. En todo lo demás va
            // por delante una pregunta personal y la identidad se ventila después
            if (AsksOnOpen(cit) && rec.Identity == IdentityGiven.Unknown)
                return OpenAction.AskIdentity;

            return OpenAction.None;
        }

        /// <summary>
        /// Reads the slot number after the prefix, for example 2 from "sodrel_id_alias2".
        /// </summary>
        private static int AliasSlot(string msgID)
        {
            return int.Parse(msgID.Substring(MsgAliasPrefix.Length));
        }

        // ===================================================================
        // Respuestas del detective
        // ===================================================================

        internal static void Notify(string msg)
        {
            // Shows a plain game message to the player; Contradiction, the documents handlers and
            // the purchases use it.
            InterfaceController.Instance.NewGameMessage(
                InterfaceController.GameMessageType.Normal, 0, msg,
                InterfaceControls.Icon.Task, null, false, default(Color), -1, 0f, null,
                GameMessageController.PingOnComplete.Nothing, null, null, null);
        }

        /// <summary>
        /// Returns true when it takes over the question, with result set to false. Otherwise the
        /// question goes on as normal. Gossip and confront options pass force because IsPersonal
        /// does not match them. The motive comes first, but NeedsMotive wants a name already given,
        /// so with an unknown identity the flow falls through to the identity question.
        /// </summary>
        private static bool InterruptPersonalQuestion(DialogPreset preset, Citizen cit, ref bool result,
            bool force = false)
        {
            if (cit == null || cit.isPlayer || cit.isDead || !InNormalConversation()) return false;
            if (!force && !IsPersonal(preset)) return false;
            if (!AsksBeforePersonal(cit)) return false;

            // Antes de decirle nada se le pide un motivo
            if (NeedsMotive(cit))
            {
                StartMotive(cit);
                result = false;
                return true; // ver la excusa primero
            }

            CitizenRecord rec = RelationState.Get(cit);
            if (rec.Identity != IdentityGiven.Unknown)
                return false; // ya se la sabe: conversación normal

            // Opens the identity stage for this NPC; AvailabilityPatch now shows only the name
            // options.
            _stageCitizenId = cit.humanID;
            _stageCitizen = cit;
            _stage = Stage.Identity;
            AddIdentityOptions(cit);

            // On-duty police always ask coldly; everyone else by trust tier.
            string tone = IsOnDutyPolice(cit) ? "cold" : Tier(rec.Trust);
            Say(cit, "ask_personal_" + tone);
            Plugin.Debug($"Pregunta personal '{preset.name}': {cit.GetCitizenName()} quiere saber antes quién eres");
            result = false;
            return true;
        }

        /// <summary>
        /// Resumes a gossip or confront request that was held back by the identity, motive or
        /// documents stage. It returns true when it has spoken, so callers skip their own closing
        /// line. If a motive is still needed it opens that stage instead and keeps the request
        /// pending.
        /// </summary>
        private static bool AnswerPending(Citizen cit)
        {
            if (_pending == null) return false;
            // Antes de seguir, si aún no le has dado un motivo, te lo pide
            if (NeedsMotive(cit))
            {
                StartMotive(cit);
                return true;
            }

            // The request is cleared before anything is said, so a later call cannot replay it.
            string mine = _pending;
            _pending = null;
            SayText(cit, Texts.Variant("gossip_resume"));

            if (mine == MsgConfront)
                SayConfront(cit);
            else
                foreach (string line in Gossip.Tell(cit))
                    SayText(cit, line);
            return true;
        }

        /// <summary>
        /// Confront.React decides both the line and whether the conversation ends there.
        /// </summary>
        private static void SayConfront(Citizen cit)
        {
            string text = Confront.React(cit, out bool endsDialog);
            SayText(cit, text, endsDialog);
        }

        /// <summary>
        /// Keeps the people each witness has mentioned, most recent last, without duplicates. For
        /// example, the list [4, 7] becomes [7, 4] after Refer(4). The player, the witness itself
        /// and nulls are ignored.
        /// </summary>
        internal static void Refer(Human witness, Human mentioned)
        {
            if (witness == null || mentioned == null || mentioned.isPlayer || mentioned.humanID == witness.humanID) return;
            List<int> list;
            if (!_referred.TryGetValue(witness.humanID, out list))
                _referred[witness.humanID] = list = new List<int>();
            list.Remove(mentioned.humanID);
            list.Add(mentioned.humanID);
        }

        /// <summary>
        /// Empties the whole map of who mentioned whom.
        /// </summary>
        internal static void ResetReferred()
        {
            _referred.Clear();
        }

        /// <summary>La última persona mencionada por el NPC que vive en su casa.</summary>
        private static Human FetchTarget(Citizen cit)
        {
            // Searches from the most recent mention back, and stops at the first living person who
            // shares the NPC's home address.
            List<int> mentioned;
            if (cit == null || cit.home == null || !_referred.TryGetValue(cit.humanID, out mentioned)) return null;
            for (int i = mentioned.Count - 1; i >= 0; i--)
            {
                Human h;
                if (CityData.Instance.citizenDictionary.TryGetValue(mentioned[i], out h) && !h.isDead
                    && h.home != null && h.home.id == cit.home.id)
                    return h;
            }
            return null;
        }

        /// <summary>
        /// The NPC has to be standing in its own home for the option to appear.
        /// </summary>
        private static bool CanFetch(Citizen cit)
        {
            return cit != null && cit.home != null && FetchTarget(cit) != null && IsAt(cit, cit.home);
        }

        /// <summary>
        /// Compares address IDs; someone with no current address is never at one.
        /// </summary>
        private static bool IsAt(Human h, NewAddress addr)
        {
            NewGameLocation loc = h.currentGameLocation;
            return loc != null && loc.thisAsAddress != null && loc.thisAsAddress.id == addr.id;
        }

        /// <summary>
        /// The option text names the first name of the latest mentioned housemate, or is empty when
        /// there is none.
        /// </summary>
        private static string FetchOptionText(Citizen cit)
        {
            Human h = FetchTarget(cit);
            return h == null ? string.Empty : string.Format(Texts.Get("opt_fetch"), h.GetFirstName());
        }

        /// <summary>
        /// Le pides que el NPC vaya a por la persona que tiene en casa. Obedece si
        /// se fía de ti lo bastante; si ella está dormida, que merezca la pena
        /// despertarla. Al obedecer, ella va a abrirte la puerta.
        /// </summary>
        private static void Fetch(Citizen cit)
        {
            // The checks run in order: target at home, player not already inside, enough trust,
            // then sleep and door. For example, trust 0.35 is below 0.4, so the NPC refuses and
            // trust drops by 0.03.
            Human h = FetchTarget(cit);
            if (h == null) return;
            NewAddress home = cit.home;
            string name = h.GetFirstName();

            // The target has to be inside the shared home right now.
            NewGameLocation here = h.currentGameLocation;
            if (here == null || here.thisAsAddress == null || here.thisAsAddress.id != home.id)
            {
                SayFormatted(cit, "fetch_away", false, name);
                return;
            }

            NewGameLocation there = Player.Instance.currentGameLocation;
            // If the player is already inside the address, there is no door to call the target to.
            if (there != null && there.thisAsAddress != null && there.thisAsAddress.id == home.id)
            {
                SayFormatted(cit, "fetch_here", false, name);
                return;
            }

            float trust = RelationState.Get(cit).Trust;
            if (trust < FetchMinTrust)
            {
                SayFormatted(cit, "fetch_refuse", false, name);
                RelationState.AddTrust(cit, -0.03f, "le pides que moleste a alguien de su casa");
                return;
            }

            // A sleeping target needs trust of at least 0.7; between 0.4 and 0.7 the NPC will
            // fetch only someone who is awake.
            if (h.isAsleep && trust < WakeTrust)
            {
                SayFormatted(cit, "fetch_asleep", false, name);
                return;
            }

            // With no door or no AI for the target, the NPC answers as if the target were out.
            NewDoor door = NearestDoor(home);
            if (door == null || h.ai == null)
            {
                SayFormatted(cit, "fetch_away", false, name);
                return;
            }

            // The target is woken, the line ends the conversation, and the target then goes to
            // answer the door nearest the player.
            if (h.isAsleep) h.WakeUp(false);
            SayFormatted(cit, "fetch_ok", true, name);
            h.ai.AnswerDoor(door, home, Player.Instance);
            Plugin.Debug(cit.GetCitizenName() + " llama a " + h.GetCitizenName() + " para que salga a la puerta");
        }

        /// <summary>
        /// Picks the entrance door closest to the player by squared distance, which keeps the same
        /// order without a square root. Returns null when no entrance has a door.
        /// </summary>
        private static NewDoor NearestDoor(NewAddress addr)
        {
            NewDoor best = null;
            float bestDist = float.MaxValue;
            Vector3 me = Player.Instance.transform.position;
            var entrances = addr.entrances.GetEnumerator();
            while (entrances.MoveNext())
            {
                NewNode.NodeAccess acc = entrances.Current;
                if (acc == null || acc.door == null) continue;
                float d = (acc.door.transform.position - me).sqrMagnitude;
                if (d < bestDist) { best = acc.door; bestDist = d; }
            }
            return best;
        }

        /// <summary>
        /// The subject is recorded as mentioned so that Fetch can ask for them later. The evidence
        /// windows are opened inside a try block, so that a failure is logged and the conversation
        /// goes on.
        /// </summary>
        private static void TellDetails(Citizen cit)
        {
            Human subject; NewAddress where;
            List<string> lines = Gossip.Details(cit, out subject, out where);
            Refer(cit, subject);

            foreach (string line in lines)
                SayText(cit, line);

            // Abre la ficha de evidencia de la persona y, si lo hay, la del sitio donde pasó
            try
            {
                if (subject != null && subject.evidenceEntry != null)
                {
                    // When the place is the subject's own home, a custom discovery is added to the
                    // subject's entry before it is shown.
                    if (where != null && subject.home != null && subject.home.id == where.id)
                        subject.evidenceEntry.AddDiscovery(Evidence.Discovery.Custom);
                    InterfaceController.Instance.SpawnWindow(subject.evidenceEntry, Evidence.DataKey.name,
                        null, "", true, true, default(Vector2), null, null, null, true);
                }
                if (where != null && where.evidenceEntry != null)
                    InterfaceController.Instance.SpawnWindow(where.evidenceEntry, Evidence.DataKey.name,
                        null, "", true, true, default(Vector2), null, null, null, true);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("No se pudo abrir la ficha del rumor: " + e);
            }
        }

        /// <summary>
        /// Records the name given (+0.15 trust for the real name, +0.1 for an alias) and stores the
        /// alias for the documents stage. Each following step can end the flow: the detective claim
        /// check and reaction, then GossipCheck, then a documents request. Only if none of them
        /// ends it is the stage closed and a greeting or a pending answer given.
        /// </summary>
        private static void GiveName(Citizen cit, Alias alias, bool detective = false)
        {
            CitizenRecord rec = RelationState.Get(cit);
            RemoveIdentityOptions(cit);
            _givenAlias = alias;

            if (alias == null)
            {
                rec.Identity = IdentityGiven.RealName;
                rec.AliasName = null;
                RelationState.AddTrust(cit, 0.15f, "se ha identificado con su nombre real");
            }
            else
            {
                rec.Identity = IdentityGiven.Alias;
                rec.AliasName = alias.Name;
                RelationState.AddTrust(cit, 0.1f, "se ha presentado como " + alias.Name);
            }

            // The detective path runs only with the real name; an alias never reveals the
            // detective.
            bool detectiveRevealed = false;
            if (detective && alias == null)
            {
                // A detective claim has no target, hence -1.
                if (ClaimContradicted(cit, "detective", -1))
                    return;
                Detective.Reveal(cit);
                // Cómo reacciona ante un detective
                Reaction reaction = DetectiveReaction(cit);
                if (reaction == Reaction.Ended) return;
                detectiveRevealed = reaction == Reaction.Said;
            }

            if (GossipCheck(cit, alias)) return;

            // Puede pedir también la documentación
            if (WantsDocuments(cit))
            {
                _stage = Stage.Documents;
                AddDocumentOptions(cit);
                Say(cit, IsOnDutyPolice(cit) ? "docs_ask_police" : "docs_ask");
                Plugin.Debug(cit.GetCitizenName() + " te pide la documentación");
                return;
            }

            _stage = Stage.None;
            // The plain greeting plays only if no pending answer was given and the detective
            // reaction said nothing. A woman's warm greeting has its own line.
            if (!AnswerPending(cit) && !detectiveRevealed)
                Say(cit, "real_" + Tier(rec.Trust) + (cit.gender == Human.Gender.Female && Tier(rec.Trust) == "warm" ? "_f" : ""));
            // Past crimes are reported only once the NPC knows her real name.
            if (alias == null) Reports.ReportPastCrimes(cit);
        }

        /// <summary>
        /// Maps the NPC's opinion of detectives to a reaction. On-duty police who feel cold or
        /// hostile say a police line. Neutral says nothing. Hostile with trust below 0.3 ends the
        /// conversation and reports past crimes. Every other tier speaks "detective_" plus the
        /// tier, for example "detective_hostile" when trust is 0.3 or more.
        /// </summary>
        private static Reaction DetectiveReaction(Citizen cit)
        {
            float opinion = Detective.Opinion(cit);
            string tier = Detective.Tier(opinion);
            Plugin.Debug($"{cit.GetCitizenName()} sabe que eres detective: opinión {opinion:+0.00;-0.00} ({tier})");

            if (IsOnDutyPolice(cit) && (tier == "cold" || tier == "hostile"))
            {
                Say(cit, "detective_police");
                return Reaction.Said;
            }

            if (tier == "neutral") return Reaction.None;

            if (tier == "hostile" && RelationState.Get(cit).Trust < EndConversationThreshold)
            {
                _pending = null;
                _stage = Stage.None;
                Say(cit, "detective_hostile_end", true);
                Reports.ReportPastCrimes(cit);
                return Reaction.Ended;
            }

            Say(cit, "detective_" + tier);
            return Reaction.Said;
        }

        /// <summary>Se niega a identificarse: con poca confianza, corta la conversación.</summary>
        private static void Refuse(Citizen cit)
        {
            // Identity becomes Refused, which is not Unknown, so the NPC will not ask on later
            // openings. Trust drops by 0.3 for on-duty police and by 0.2 for others, and the
            // conversation ends if trust then sits below 0.3.
            CitizenRecord rec = RelationState.Get(cit);
            RemoveIdentityOptions(cit);
            _stage = Stage.None;
            rec.Identity = IdentityGiven.Refused;
            _pending = null;
            RelationState.AddTrust(cit, IsOnDutyPolice(cit) ? -0.3f : -0.2f, "se ha negado a identificarse");

            if (rec.Trust < EndConversationThreshold)
                Say(cit, "refuse_end", true);
            else
                Say(cit, "refuse_ok");
        }

        /// <summary>Si pide también la documentación; en su casa, más a menudo.</summary>
        private static bool WantsDocuments(Citizen cit)
        {
            // On-duty police ask 60% of the time, whatever the trust.
            if (IsOnDutyPolice(cit)) return UnityEngine.Random.value < DocsChancePolice; // Pide carnet
            // Trust below 0.4 raises the base from 0.1 to 0.35, and being at home adds 0.25, so a
            // wary NPC at home asks 60% of the time.
            float baseChance = RelationState.Get(cit).Trust < 0.4f ? DocsChanceDistrust : DocsChanceBase; // Si no le gustas de primeras
            // The at-home bonus applies only when the current location is the home object itself.
            if (cit.home != null && cit.currentGameLocation == cit.home) baseChance += DocsChanceAtHome;
            return UnityEngine.Random.value < baseChance;
        }

        // ===================================================================
        // Cotilleo: ¿ya conocías este nombre de otro informante?
        // ===================================================================

        /// <summary>
        /// Busca entre las personas con las que ha hablado si alguna conoce al detective
        /// con una identidad distinta de la que le da. Si sí, se lo hace ver.
        /// </summary>
        private static bool GossipCheck(Citizen cit, Alias given)
        {
            // The name the detective just gave: the alias if there was one, otherwise the real
            // name.
            string name = given != null ? given.Name : Aliases.RealName;

            var acquaintances = cit.acquaintances.GetEnumerator();
            while (acquaintances.MoveNext())
            {
                Acquaintance a = acquaintances.Current;
                Human h = a.with;
                if (h == null || h.isPlayer) continue;

                // Intimates always count. Others must be known at least 0.3 and then win a roll:
                // for example, known 0.5 gives 0.6 × 0.5 = 0.3.
                bool intimate = IsIntimate(cit, h, a);
                if (!intimate && a.known < GossipMinKnown) continue;

                CitizenRecord other;
                if (!RelationState.TryGet(h, out other)) continue;
                // What this acquaintance knows her as, taken from its own record; an acquaintance
                // with no name for her is skipped.
                string said = other.Identity == IdentityGiven.RealName ? Aliases.RealName
                            : other.Identity == IdentityGiven.Alias ? other.AliasName : null;
                if (said == null || said == name) continue;

                // El asesino calla lo que sabe
                if (IsActiveMurderer(h))
                {
                    Plugin.Debug($"Cotilleo: {h.GetCitizenName()} te conoce como {said} pero calla (es el asesino)");
                    continue;
                }

                // Las parejas siempre hablan de la identidad; entre conocidos
                // puede no salir
                if (!intimate && UnityEngine.Random.value > GossipChance * a.known) continue;

                Plugin.Debug($"Cotilleo ({(intimate ? "relación íntima" : $"grado {a.known:0.00}")}): {h.GetCitizenName()} conoce al detective como {said}, " +
                             $"pero a {cit.GetCitizenName()} le ha dicho {name}");

                // She told this NPC the truth and lied to the acquaintance. The acquaintance's
                // record is corrected to the real name and marked as caught, and the improvised
                // alias she used with them is burned.
                if (given == null)
                {
                    // Dijo la verdad y otro le conoce con otro nombre
                    RelationState.AddTrust(cit, -0.2f, "sabe que le mentiste a " + h.GetCitizenName());

                    other.CaughtLying = true;
                    other.Identity = IdentityGiven.RealName;
                    other.AliasName = null;
                    BurnImprovised(said);

                    Reports.ReportPastCrimes(h);
                    Reports.ReportPastCrimes(cit);

                    _stage = Stage.None;
                    SayFormatted(cit, "gossip_lied_other", false, h.GetCitizenName(), said);
                    Notify(string.Format(Texts.Get("msg_gossip_other"), h.GetCitizenName()));
                }
                else
                {
                    // She gave this NPC an alias; the NPC learns the real name only if the
                    // acquaintance had been given it.
                    CaughtLying(cit, given, other.Identity == IdentityGiven.RealName,
                        "gossip_caught", h.GetCitizenName(), said);
                }
                // Only the first acquaintance whose account conflicts is acted on.
                return true;
            }
            return false;
        }

        /// <summary>
        /// True for a partner, paramour or secret relative, whether from the acquaintance record or
        /// from either person's partner or paramour field, in either direction.
        /// </summary>
        internal static bool IsIntimate(Human a, Human b, Acquaintance acq)
        {
            if (acq.secretConnection == Acquaintance.ConnectionType.SecretRelative) return true;
            var types = acq.connections.GetEnumerator();
            while (types.MoveNext())
            {
                Acquaintance.ConnectionType t = types.Current;
                if (t == Acquaintance.ConnectionType.Partner || t == Acquaintance.ConnectionType.Paramour
                    || t == Acquaintance.ConnectionType.SecretRelative) return true;
            }
            return Same(a.partner, b) || Same(a.paramour, b) || Same(b.partner, a) || Same(b.paramour, a);
        }

        /// <summary>
        /// Compares by humanID; a null on either side is never the same.
        /// </summary>
        internal static bool Same(Human a, Human b)
        {
            return a != null && b != null && a.humanID == b.humanID;
        }

        /// <summary>
        /// Si es el asesino actual o el de algún asesinato activo.
        /// </summary>
        internal static bool IsActiveMurderer(Human h)
        {
            // Checks the current murderer and then the murderer of every active murder; without a
            // controller nobody counts.
            MurderController mc = MurderController.Instance;
            if (mc == null) return false;
            if (Same(mc.currentMurderer, h)) return true;
            var enumerator = mc.activeMurders.GetEnumerator();
            while (enumerator.MoveNext())
                if (Same(enumerator.Current.murderer, h)) return true;
            return false;
        }

        // ===================================================================
        // Documentación
        // ===================================================================

        private static void ShowRealId(Citizen cit)
        {
            // The document options and the stage are cleared first, whatever happens next.
            RemoveDocumentOptions(cit);
            _stage = Stage.None;

            if (_givenAlias != null)
            {
                // Dio un alias pero el DNI es del detective -> mentira confirmada
                CaughtLying(cit, _givenAlias, true, "docs_real_mismatch", Aliases.RealName);
                return;
            }

            // The ID matches the name given, so trust rises by 0.1.
            RelationState.AddTrust(cit, 0.1f, "ha enseñado su DNI");
            if (!AnswerPending(cit)) Say(cit, "docs_ok");
            Reports.ReportPastCrimes(cit);
        }

        /// <summary>El NPC examina el DNI falso: si lo detecta, lo denuncia.</summary>
        private static void ShowFakeId(Citizen cit)
        {
            // The stage is closed even when there is no alias to check, so the options do not come
            // back.
            RemoveDocumentOptions(cit);
            _stage = Stage.None;

            Alias alias = _givenAlias;
            if (alias == null) return; // Sin nombre que verificar no hay documento que examinar

            // La policía y los funcionarios saben mirarlo
            bool expert = IsOnDutyPolice(cit) || (cit.isAtWork && cit.job?.employer?.preset != null
                && (cit.job.employer.preset.name == "CityHall" || cit.job.employer.preset.name == "EnforcerBranch"));
            // For example, an on-duty officer with conscientiousness 0.5 gets 0.1 + 0.3 + 0.075 =
            // 0.475.
            float detectChance = FakeDetectBase + (expert ? FakeDetectOfficial : 0f) + cit.conscientiousness * FakeDetectConscientious;

            // On a failed roll the forgery passes: trust +0.05, and any pending request is
            // answered.
            if (UnityEngine.Random.value >= detectChance)
            {
                RelationState.AddTrust(cit, 0.05f, "se ha creído el DNI falso de " + alias.Name);
                if (!AnswerPending(cit)) Say(cit, "docs_ok");
                return;
            }

            // Detectado: ya no puede reutilizarlo y lo denuncia por falsificación
            CitizenRecord rec = RelationState.Get(cit);
            // El alias queda quemado
            alias.Burned = true;
            rec.CaughtLying = true;
            rec.Identity = IdentityGiven.Refused;
            rec.AliasName = null;
            RelationState.AddTrust(cit, -0.5f, "ha detectado el DNI falso de " + alias.Name);
            Reports.FileNow(cit, "forgery", Reports.ForgeryFine, true);

            Say(cit, IsOnDutyPolice(cit) ? "docs_fake_police" : "docs_fake_detected", true);
            Notify(string.Format(Texts.Get("msg_forgery"), cit.GetCitizenName(), alias.Name));
            Reports.SpreadRumour(cit);

            // The chase is only queued here; Tick starts it once the dialog is closed.
            if (IsOnDutyPolice(cit)) _pendingPursuer = cit;
        }

        /// <summary>
        /// Se ha largado sin enseñar nada. Un agente no se lo deja pasar: te persigue
        /// y él y sus conocidos dejan de fiarse. A un particular le baja la confianza.
        /// </summary>
        private static void FledFromDocuments(Citizen cit)
        {
            // Runs from Tick after the grace period, with no conversation on this NPC, so the
            // leftover document options are removed from its entry.
            RemoveDocumentOptions(cit);
            if (cit.isDead) return;

            // A private citizen only loses 0.15 trust; the suspicion and the pursuit below apply
            // only to on-duty police.
            if (!IsOnDutyPolice(cit))
            {
                RelationState.AddTrust(cit, -0.15f, "te has ido sin enseñar la documentación");
                Notify(string.Format(Texts.Get("msg_left_docs"), cit.GetCitizenName()));
                return;
            }

            // El agente y sus conocidos dejan de fiarse de ti
            MarkSuspicious(cit);

            // Counts the acquaintances known at least 0.3 who are also marked suspicious, for the
            // debug log.
            int word = 0;
            var acquaintances = cit.acquaintances.GetEnumerator();
            while (acquaintances.MoveNext())
            {
                Acquaintance a = acquaintances.Current;
                Human h = a.with;
                if (h == null || h.isPlayer || h.isDead || a.known < 0.3f) continue;
                MarkSuspicious(h);
                word++;
            }

            Plugin.Debug($"Te has ido sin enseñar la documentación a {cit.GetCitizenName()}: " +
                         $"él y {word} conocidos ya no se fían de ti");
            Notify(string.Format(Texts.Get("msg_fled_docs"), cit.GetCitizenName()));
            // The officer is queued as pursuer; Tick starts the chase when no dialog is open.
            _pendingPursuer = cit;
        }

        /// <summary>
        /// Trust 0 is below HostileThreshold, so off work the person refuses to talk, and the
        /// Suspicious flag picks the suspicious lines or a police call in the SetDialogPatch
        /// postfix.
        /// </summary>
        private static void MarkSuspicious(Human human)
        {
            CitizenRecord r = RelationState.Get(human);
            r.Trust = 0f;
            r.Suspicious = true;
        }

        /// <summary>
        /// Trust drops by 0.25 for on-duty police and by 0.15 for others. If it then sits below 0.3
        /// the conversation ends; otherwise a pending request is answered or a plain reply is
        /// given.
        /// </summary>
        private static void NoId(Citizen cit)
        {
            RemoveDocumentOptions(cit);
            _stage = Stage.None;

            RelationState.AddTrust(cit, IsOnDutyPolice(cit) ? -0.25f : -0.15f, "no ha enseñado documentación");

            if (RelationState.Get(cit).Trust < EndConversationThreshold)
            {
                Say(cit, "docs_none_end", true);
                return;
            }

            if (!AnswerPending(cit)) Say(cit, "docs_none_ok");
        }

        /// <summary>
        /// Dijo llamarse X pero le han pillado.
        /// learnedRealName: ahora sabe su nombre real.
        /// </summary>
        private static void CaughtLying(Citizen cit, Alias alias, bool learnedRealName, string lineKey, params object[] args)
        {
            // Any deferred request is dropped, because the conversation has turned to the lie.
            CitizenRecord rec = RelationState.Get(cit);
            _pending = null;

            rec.CaughtLying = true;
            rec.AliasName = null;
            // The NPC keeps the real name only if it has just learned it; otherwise it is treated
            // as a refusal, and the NPC will not ask again on later openings.
            rec.Identity = learnedRealName ? IdentityGiven.RealName : IdentityGiven.Refused;
            RelationState.AddTrust(cit, -0.4f, "le ha pillado mintiendo (dijo llamarse " + alias.Name + ")");

            // El nombre que acababa de dar, si era improvisado, queda quemado
            BurnImprovised(alias.Name);

            _stage = Stage.None;
            // The line ends the conversation when trust is now below 0.3, and always with on-duty
            // police.
            bool hostile = rec.Trust < EndConversationThreshold || IsOnDutyPolice(cit);
            SayFormatted(cit, lineKey, hostile, args);
            Notify(string.Format(Texts.Get("msg_caught_lying"), cit.GetCitizenName()));
            Reports.SpreadRumour(cit);

            // Con el nombre real ya sabido: delitos pasados y, si era agente, obstrucción
            if (!learnedRealName) return;
            Reports.ReportPastCrimes(cit);

            if (IsOnDutyPolice(cit)) Reports.FileNow(cit, "obstruction", Reports.ObstructionFine, false);
        }

        /// <summary>
        /// Al pillarle mintiendo, se quema también la improvisación que acababa de dar.
        /// </summary>
        private static void BurnImprovised(string name)
        {
            // Only improvised names are burned; bought fake IDs with the same name stay usable.
            foreach (Alias a in RelationState.Aliases)
                if (!a.FakeId && a.Name == name) a.Burned = true;
        }

        // ===================================================================
        // Pagar multas y comprar DNI falso
        // ===================================================================

        private static void PayFines(Citizen clerk)
        {
            // If PayAll fails nothing is said and the option stays.
            if (!FinesForm.PayAll("empleado del ayuntamiento")) return;
            Say(clerk, "fines_paid");
            Remove(clerk, _payFines);
        }

        private static void BuyFakeId(Citizen trader)
        {
            int price = Plugin.FakeIdPrice.Value;
            // Without enough money nothing happens; AvailabilityPatch has already shown the price
            // as the option's cost.
            if (GameplayController.Instance.money < price) return;

            GameplayController.Instance.AddMoney(-price, true, "Fake ID");
            Alias a = Aliases.BuyFakeId();
            Say(trader, "fakeid_sold");
            Notify(string.Format(Texts.Get("msg_fakeid_bought"), a.Name));

            // La reserva se le ha acabado: deja de ofrecerlo
            if (!Aliases.CanBuyHere(trader)) Remove(trader, _buyFakeId);
        }

        // ===================================================================
        // Registro en la caché de Resources
        // ===================================================================

        private static void EnsurePresets()
        {
            // _realName is built first and serves as the marker. If no template is found it stays
            // null, and every caller tries again next time.
            if (_realName != null) return;

            // Takes the first DialogPreset found in the resources cache; the outer break stops
            // after that first matching type.
            DialogPreset template = null;
            var types = Toolbox.Instance.resourcesCache.GetEnumerator();
            while (types.MoveNext())
            {
                var entry = types.Current;
                if (entry.Key.Name != "DialogPreset") continue;
                var presets = entry.Value.GetEnumerator();
                while (presets.MoveNext())
                {
                    template = presets.Current.Value.TryCast<DialogPreset>();
                    if (template != null) break;
                }
                break;
            }

            if (template == null)
            {
                Plugin.Logger.LogError("No se encontró ningún DialogPreset para usar de plantilla");
                return;
            }

            // Each option gets its own ranking; alias slots count down from 1009, so slot 2 gets
            // 1007. The motive options take 1016 to 1020 in EnsureMotivePresets.
            _realName = MakePreset(template, "SodRel_IdRealName", MsgRealName, 1010);
            _detective = MakePreset(template, "SodRel_IdDetective", MsgDetective, 1011);
            for (int i = 0; i < Aliases.MaxOffered; i++)
                _aliases.Add(MakePreset(template, "SodRel_IdAlias" + i, MsgAliasPrefix + i, 1009 - i));
            _refuse = MakePreset(template, "SodRel_IdRefuse", MsgRefuse, 1005);
            _showRealId = MakePreset(template, "SodRel_DocReal", MsgShowRealId, 1004);
            _showFakeId = MakePreset(template, "SodRel_DocFake", MsgShowFakeId, 1003);
            _noId = MakePreset(template, "SodRel_DocNone", MsgNoId, 1002);
            _payFines = MakePreset(template, "SodRel_PayFines", MsgPayFines, 999);
            _buyFakeId = MakePreset(template, "SodRel_BuyFakeId", MsgBuyFakeId, 998);
            _buyFakeId.displayAsIllegal = true;
            _gossip = MakePreset(template, "SodRel_Gossip", MsgGossip, 997);
            _confront = MakePreset(template, "SodRel_Confront", MsgConfront, 996);
            _details = MakePreset(template, "SodRel_Details", MsgDetails, 995);
            _fetch = MakePreset(template, "SodRel_Fetch", MsgFetch, 994);
            _verify = MakePreset(template, "SodRel_Verify", MsgVerify, 993);
            EnsureMotivePresets(template);
            Plugin.Debug("Opciones de diálogo del mod creadas");
            LogDefaultOptions();
        }

        /// <summary>
        /// With debug logging on, lists the game's default options and how IsPersonal classifies
        /// each one, as a check on which questions will be diverted.
        /// </summary>
        private static void LogDefaultOptions()
        {
            if (!Plugin.DebugLog.Value) return;

            var sb = new System.Text.StringBuilder("Preguntas por defecto del juego:");
            var types = Toolbox.Instance.resourcesCache.GetEnumerator();
            while (types.MoveNext())
            {
                var entry = types.Current;
                if (entry.Key.Name != "DialogPreset") continue;
                var presets = entry.Value.GetEnumerator();
                while (presets.MoveNext())
                {
                    DialogPreset p = presets.Current.Value.TryCast<DialogPreset>();
                    if (p == null || !p.defaultOption) continue;
                    sb.Append($"\n  {p.name}: personal={IsPersonal(p)} tirada={p.useSuccessTest} coste={p.cost} " +
                              $"especial={p.specialCase} clave={p.tiedToKey}");
                }
            }
            Plugin.Debug(sb.ToString());
        }

        // Al abrir una conversación se preparan las opciones y se decide cómo recibe al detective
        [HarmonyPatch(typeof(InteractionController), "SetDialog")]
        private static class SetDialogPatch
        {
            /// <summary>
            /// Runs before the game's SetDialog on every open and close. It always clears the
            /// block, the stage and any pending request; if the Documents stage was open, it first
            /// notes who was left and when. Closing, remote or non-normal conversations stop after
            /// that reset.
            /// </summary>
            private static void Prefix(bool val, Interactable newTalkingTo, bool newIsRemote, InteractionController.ConversationType newConvoType,
                out (Citizen cit, OpenAction action) __state)
            {
                __state = (null, OpenAction.None);

                // Resetear el bloqueo siempre que cambia la conversación
                _blockedCitizenId = -1;
                if (_stage == Stage.Documents && _stageCitizen != null)
                {
                    _leftDocsCitizen = _stageCitizen;
                    _leftDocsAt = Time.realtimeSinceStartup;
                    _leftDocsAlias = _givenAlias;
                }
                _stage = Stage.None;
                _stageCitizen = null;
                _pending = null;

                if (!val || newIsRemote || newConvoType != InteractionController.ConversationType.Normal) return;
                Citizen cit = CitizenOf(newTalkingTo);
                if (cit == null) return;

                // Records the NPC at once, so the option texts and StageOf refer to this NPC even
                // when no stage opens.
                _stageCitizenId = cit.humanID;
                _stageCitizen = cit;
                // Each new conversation starts without an alias; only a resumed documents request
                // restores the earlier one.
                _givenAlias = null;

                EnsurePresets();
                if (_realName == null) return;

                // Las opciones de fase quedan de una conversación a otra: se quitan al abrir
                RemoveDocumentOptions(cit);

                // Leftover motive options are cleared the same way as the document options; a new
                // motive stage adds them again.
                RemoveMotiveOptions(cit);

                OpenAction action = DecideOnOpen(cit);

                // Vuelve quien se fue a medias de enseñar la documentación: se le vuelve a pedir,
                // con el alias que dio antes de irse
                if (_leftDocsCitizen != null && _leftDocsCitizen.humanID == cit.humanID
                    && Time.realtimeSinceStartup - _leftDocsAt <= DocsGraceSeconds)
                {
                    // Coming back within the grace period consumes the departure, so Tick will not
                    // punish it. Resuming takes priority over whatever DecideOnOpen chose, even
                    // Hostile or Recognize.
                    _leftDocsCitizen = null;
                    _givenAlias = _leftDocsAlias;
                    _stage = Stage.Documents;
                    AddDocumentOptions(cit);
                    action = OpenAction.ResumeDocuments;
                }

                // The identity options are added here; the Postfix speaks the question once the
                // game's dialog has opened.
                if (action == OpenAction.AskIdentity)
                {
                    _stage = Stage.Identity;
                    AddIdentityOptions(cit);
                }

                if (CanPayFinesHere(cit) && cit.evidenceEntry != null)
                    AddIfMissing(cit.evidenceEntry, _payFines);

                if (Aliases.IsTrader(cit) && cit.evidenceEntry != null)
                    AddIfMissing(cit.evidenceEntry, _buyFakeId);

                if (CanAskGossip(cit) && cit.evidenceEntry != null)
                {
                    AddIfMissing(cit.evidenceEntry, _gossip);
                    AddIfMissing(cit.evidenceEntry, _confront);
                    AddIfMissing(cit.evidenceEntry, _details);
                    AddIfMissing(cit.evidenceEntry, _fetch);
                    AddIfMissing(cit.evidenceEntry, _verify);
                }

                // For these two openings the NPC closes the conversation itself, and every option
                // stays hidden meanwhile.
                if (action == OpenAction.Recognize || action == OpenAction.Hostile)
                    _blockedCitizenId = cit.humanID;

                // Hands the citizen and the chosen action to the Postfix.
                __state = (cit, action);
            }

            /// <summary>
            /// Speaks the opening chosen by the Prefix. A contradiction is looked for only when
            /// there was no other action, and if one is found nothing else is said.
            /// </summary>
            private static void Postfix((Citizen cit, OpenAction action) __state)
            {
                (Citizen cit, OpenAction action) = __state;
                if (action == OpenAction.None && cit != null && ContradictionOnOpen(cit)) return;
                switch (action)
                {
                    case OpenAction.AskIdentity:
                    {
                        string tone = IsOnDutyPolice(cit) ? "police" : Tier(RelationState.Get(cit).Trust);
                        Say(cit, "ask_" + tone);
                        Plugin.Debug(cit.GetCitizenName() + " pregunta quién eres (tono " + tone + ")");
                        break;
                    }
                    case OpenAction.Hostile:
                        // Someone made suspicious after the detective ran from a document check
                        // ends the talk, and half the time calls the police.
                        if (RelationState.Get(cit).Suspicious)
                        {
                            if (UnityEngine.Random.value < SuspiciousCallChance)
                            {
                                Say(cit, "suspicious_call", true);
                                Police.CallPolice(cit);
                            }
                            else
                            {
                                Say(cit, "suspicious", true);
                            }
                            Plugin.Debug(cit.GetCitizenName() + " desconfía de ti desde que huiste de enseñar la documentación");
                            break;
                        }
                        Say(cit, "hostile", true);
                        Plugin.Debug($"{cit.GetCitizenName()} se niega a hablar (confianza {RelationState.Get(cit).Trust:0.00})");
                        break;
                    case OpenAction.ResumeDocuments:
                        Say(cit, "docs_ask_again");
                        break;
                    case OpenAction.Recognize:
                    {
                        CitizenRecord rec = RelationState.Get(cit);
                        // Marked as done before speaking, so each witness confronts her with
                        // recognition only once.
                        rec.RecognitionDone = true;
                        Say(cit, "recognize", true);
                        Notify(string.Format(Texts.Get("msg_recognized"), cit.GetCitizenName(), rec.SawCrimeAddress));
                        Plugin.Debug($"{cit.GetCitizenName()} te ha reconocido ({Reports.CrimeList(rec.SawCrimes)} en {rec.SawCrimeAddress})");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Decides, after the game's own check, whether each option is shown to this NPC.
        /// </summary>
        [HarmonyPatch(typeof(DialogController), "TestSpecialCaseAvailability")]
        private static class AvailabilityPatch
        {
            /// <summary>
            /// A blocked NPC shows nothing at all. Our options are shown by stage; the game's
            /// options pass through unchanged unless one of our stages is open.
            /// </summary>
            private static void Postfix(DialogPreset preset, Citizen saysTo, ref bool __result)
            {
                // NPC bloqueado en esta conversación: el resto de preguntas queda oculto
                if (saysTo != null && saysTo.humanID == _blockedCitizenId)
                {
                    __result = false;
                    return;
                }

                Stage stage = StageOf(saysTo);

                if (IsOurs(preset))
                {
                    switch (preset.msgID)
                    {
                        case MsgRealName:
                        case MsgDetective:
                        case MsgRefuse:
                            // The name options appear only during the identity stage, as StageOf
                            // reports it for this NPC.
                            __result = stage == Stage.Identity;
                            break;
                        case MsgShowRealId:
                        case MsgNoId:
                            __result = stage == Stage.Documents;
                            break;
                        case MsgShowFakeId:
                            // Sin alias al que pueda corresponder el documento, no se muestra
                            __result = stage == Stage.Documents && _givenAlias != null && _givenAlias.FakeId;
                            break;

                        case MsgPayFines:
                            __result = stage == Stage.None && CanPayFinesHere(saysTo);
                            break;
                        case MsgBuyFakeId:
                            __result = stage == Stage.None && Aliases.CanBuyHere(saysTo);
                            break;
                        case MsgGossip:
                            __result = stage == Stage.None && CanAskGossip(saysTo);
                            break;
                        case MsgConfront:
                            __result = stage == Stage.None && CanAskGossip(saysTo) && Confront.Available(saysTo);
                            break;
                        case MsgDetails:
                            __result = stage == Stage.None && CanAskGossip(saysTo) && Gossip.HasDetails(saysTo);
                            break;
                        case MsgFetch:
                            __result = stage == Stage.None && CanAskGossip(saysTo) && CanFetch(saysTo);
                            break;
                        case MsgVerify:
                            __result = stage == Stage.None && CanAskGossip(saysTo) && Gossip.CanVerify(saysTo);
                            break;
                        default:
                            if (IsMotiveOption(preset.msgID))
                                __result = stage == Stage.Motive && MotiveOptionAvailable(preset.msgID);
                            else if (preset.msgID.StartsWith(MsgAliasPrefix))
                                // Solo los alias que se pueden usar
                                __result = stage == Stage.Identity && AliasSlot(preset.msgID) < Aliases.Usable().Count;
                            else
                                __result = false;
                            break;
                    }

                    // Los costes se fijan aquí, al comprobar la disponibilidad del diálogo
                    if (preset.msgID == MsgPayFines)  preset.cost = RelationState.PendingFines;
                    if (preset.msgID == MsgBuyFakeId) preset.cost = Plugin.FakeIdPrice.Value;
                    return;
                }

                // With the setting on, the game's "SeenOrHeardUnusual" question is always hidden,
                // even when no stage is open.
                if (Plugin.HideVanillaUnusual.Value && preset != null
                    && preset.name == "SeenOrHeardUnusual")
                { __result = false; return; }

                // Mientras una de nuestras fases está abierta, las opciones del juego quedan ocultas
                if (__result && stage != Stage.None) __result = false;
            }
        }

        /// <summary>
        /// Runs in place of the game's ExecuteDialog for our options; returning false skips the
        /// original.
        /// </summary>
        [HarmonyPatch(typeof(DialogController), "ExecuteDialog")]
        private static class ExecutePatch
        {
            private static bool Prefix(EvidenceWitness.DialogOption dialog, Interactable saysTo, ref bool __result)
            {
                // The game's questions run as normal unless InterruptPersonalQuestion takes them
                // over, in which case the original is skipped.
                if (dialog == null) return true;
                if (!IsOurs(dialog.preset))
                {
                    return !InterruptPersonalQuestion(dialog.preset, CitizenOf(saysTo), ref __result);
                }

                // Defaults to true; the payment and purchase branches set it to false.
                __result = true;
                Citizen cit = CitizenOf(saysTo);
                if (cit == null) return false;

                switch (dialog.preset.msgID)
                {
                    case MsgPayFines:
                        PayFines(cit);
                        __result = false;
                        break;
                    case MsgBuyFakeId:
                        BuyFakeId(cit);
                        __result = false;
                        break;
                    case MsgGossip:
                        // With force set, the question goes through the motive or identity check.
                        // If it is held back, it is stored as pending, and AnswerPending tells it
                        // once the stage is resolved.
                        if (InterruptPersonalQuestion(dialog.preset, cit, ref __result, true))
                        { _pending = MsgGossip; break; }

                        foreach (string line in Gossip.Tell(cit))
                            SayText(cit, line);
                        break;
                    case MsgConfront:
                        if (InterruptPersonalQuestion(dialog.preset, cit, ref __result, true))
                        { _pending = MsgConfront; break; }

                        SayConfront(cit);
                        break;
                    case MsgDetails:
                        TellDetails(cit);
                        break;
                    case MsgFetch:
                        Fetch(cit);
                        break;
                    case MsgVerify:
                        foreach (string line in Gossip.Verify(cit))
                            SayText(cit, line);
                        break;
                    case MsgRealName:
                        GiveName(cit, null);
                        break;
                    case MsgDetective:
                        GiveName(cit, null, true);
                        break;
                    case MsgRefuse:
                        Refuse(cit);
                        break;
                    case MsgShowRealId:
                        ShowRealId(cit);
                        break;
                    case MsgShowFakeId:
                        ShowFakeId(cit);
                        break;
                    case MsgNoId:
                        NoId(cit);
                        break;
                    default:
                        // Alias choices are resolved against the usable list at the moment of
                        // clicking; a slot that no longer exists does nothing.
                        if (IsMotiveOption(dialog.preset.msgID)) ChooseMotive(cit, dialog.preset.msgID);
                        else if (dialog.preset.msgID.StartsWith(MsgAliasPrefix))
                        {
                            List<Alias> usable = Aliases.Usable();
                            int slot = AliasSlot(dialog.preset.msgID);
                            if (slot < usable.Count) GiveName(cit, usable[slot]);
                        }
                        break;
                }
                return false;
            }
        }

        // ===================================================================
        // Texto de la opción: si no está traducida, Unity mostraría la clave cruda
        // ===================================================================

        [HarmonyPatch(typeof(Strings), "GetTextForComponent")]
        private static class OptionTextPatch
        {
            /// <summary>
            /// Supplies labels for our IDs only; mail bodies are checked first, since they share
            /// the prefix. Unknown IDs show the raw msgID.
            /// </summary>
            private static bool Prefix(string msgID, ref string __result)
            {
                if (msgID == null || !msgID.StartsWith(MsgPrefix)) return true;
                if (Mails.TryBody(msgID, out string body)) { __result = body; return false; }
                switch (msgID)
                {
                    case MsgRealName:
                        __result = string.Format(Texts.Get("opt_realname"), Aliases.RealName);
                        break;
                    case MsgDetective:
                        __result = string.Format(Texts.Get("opt_detective"), Aliases.RealName);
                        break;
                    case MsgRefuse:
                        __result = Texts.Get("opt_refuse");
                        break;
                    case MsgShowRealId:
                        __result = Texts.Get("opt_doc_real");
                        break;
                    case MsgShowFakeId:
                        // With no alias given, the null fills the placeholder with empty text.
                        __result = string.Format(Texts.Get("opt_doc_fake"), _givenAlias?.Name);
                        break;
                    case MsgNoId:
                        __result = Texts.Get("opt_doc_none");
                        break;
                    case MsgPayFines:
                        __result = Texts.Get("opt_payfines");
                        break;
                    case MsgBuyFakeId:
                        __result = Texts.Get("opt_buyfakeid");
                        break;
                    case MsgGossip:
                        __result = Texts.Get("opt_gossip");
                        break;
                    case MsgConfront:
                        // The labels for confront, fetch and verify are built from the NPC stored
                        // when the conversation opened.
                        __result = Confront.OptionText(_stageCitizen);
                        break;
                    case MsgDetails:
                        __result = Texts.Get("opt_details");
                        break;
                    case MsgFetch:
                        __result = FetchOptionText(_stageCitizen);
                        break;
                    case MsgVerify:
                        __result = Gossip.VerifyOptionText(_stageCitizen);
                        break;
                    default:
                        if (IsMotiveOption(msgID)) __result = MotiveOptionText(msgID);
                        else if (msgID.StartsWith(MsgAliasPrefix)) __result = AliasOptionText(AliasSlot(msgID));
                        else __result = msgID;
                        break;
                }
                return false;
            }

            /// <summary>
            /// Slots beyond the usable aliases get empty text; bought fake IDs use their own label
            /// template.
            /// </summary>
            private static string AliasOptionText(int slot)
            {
                // Solo las que puede usar
                List<Alias> usable = Aliases.Usable();
                if (slot >= usable.Count) return string.Empty;
                Alias a = usable[slot];
                return string.Format(Texts.Get(a.FakeId ? "opt_alias_fakeid" : "opt_alias"), a.Name);
            }
        }

        // ===================================================================
        // Excusa del motivo
        // ===================================================================

        private static bool NeedsMotive(Citizen cit)
        {
            // Only NPCs who ask before personal questions, and only once she has given a name. The
            // NPC must not already know she is a detective or have heard an excuse. For example, a
            // Refused identity never leads to the motive question.
            if (cit == null || !AsksBeforePersonal(cit)) return false;
            CitizenRecord rec = RelationState.Get(cit);
            IdentityGiven i = rec.Identity;
            return (i == IdentityGiven.RealName || i == IdentityGiven.Alias)
                && !rec.KnowsDetective && rec.Motive == null;
        }

        /// <summary>
        /// Opens the motive stage, picks a relative for the family excuse, and adds the five motive
        /// options.
        /// </summary>
        private static void StartMotive(Citizen cit)
        {
            _stageCitizenId = cit.humanID;
            _stageCitizen = cit;
            _stage = Stage.Motive;

            // The relative is chosen again each time; for a given NPC the pick is steady while the
            // building's residents stay the same.
            _familyOf = PickRelative(cit);

            foreach (DialogPreset p in new[] { _motiveDetective, _motiveFamily,
                _motivePolice, _motiveReporter, _motiveCurious })
                AddIfMissing(cit.evidenceEntry, p);

            Say(cit, "motive_ask_" + (IsOnDutyPolice(cit) ? "cold" : Tier(RelationState.Get(cit).Trust)));
            Plugin.Debug(cit.GetCitizenName() + " quiere saber por qué preguntas");
        }

        /// <summary>
        /// Called only from EnsurePresets, with the same template.
        /// </summary>
        private static void EnsureMotivePresets(DialogPreset template)
        {
            _motiveDetective = MakePreset(template, "SodRel_MotiveDetective", MsgMotiveDetective, 1020);
            _motiveFamily    = MakePreset(template, "SodRel_MotiveFamily",    MsgMotiveFamily,    1019);
            _motivePolice    = MakePreset(template, "SodRel_MotivePolice",    MsgMotivePolice,    1018);
            _motivePolice.displayAsIllegal = true; // decirse policía es ilegal
            _motiveReporter  = MakePreset(template, "SodRel_MotiveReporter",  MsgMotiveReporter,  1017);
            _motiveCurious   = MakePreset(template, "SodRel_MotiveCurious",   MsgMotiveCurious,   1016);
        }

        private static bool IsMotiveOption(string msgID)
        {
            return msgID.StartsWith("sodrel_motive_");
        }

        /// <summary>
        /// The family excuse is shown only when PickRelative found someone.
        /// </summary>
        private static bool MotiveOptionAvailable(string msgID)
        {
            return msgID != MsgMotiveFamily || _familyOf != null;
        }

        /// <summary>
        /// Any ID not named in the cases gets the curious label.
        /// </summary>
        private static string MotiveOptionText(string msgID)
        {
            switch (msgID)
            {
                case MsgMotiveDetective:
                    return Texts.Variant("opt_motive_detective");
                case MsgMotiveFamily:
                    return string.Format(Texts.Variant("opt_motive_family"),
                        _familyOf != null ? _familyOf.GetCitizenName() : "?");
                case MsgMotivePolice:
                    return Texts.Variant("opt_motive_police");
                case MsgMotiveReporter:
                    return Texts.Variant("opt_motive_reporter");
                default:
                    return Texts.Variant("opt_motive_curious");
            }
        }

        // ---------------------------------------------------------------
        private static void RemoveMotiveOptions(Citizen cit)
        {
            // Before any preset exists there is nothing to remove.
            if (_motiveDetective == null) return;
            foreach (DialogPreset p in new[] { _motiveDetective, _motiveFamily,
                _motivePolice, _motiveReporter, _motiveCurious })
                Remove(cit, p);
        }

        /// <summary>
        /// Closes the motive stage and removes its options before the excuse is judged.
        /// </summary>
        private static void EndMotive(Citizen cit)
        {
            RemoveMotiveOptions(cit);
            _stage = Stage.None;
        }

        /// <summary>Alguien que vive en el mismo edificio; antes que nadie, un muerto cuya muerte consta.</summary>
        private static Human PickRelative(Citizen cit)
        {
            // Uses the building the NPC is in, or failing that, its home building.
            NewGameLocation loc = cit.currentGameLocation;
            NewBuilding building = loc != null && loc.building != null ? loc.building
                : (cit.home != null ? cit.home.building : null);
            if (building == null) return null;

            Human fallback = null;
            List<Human> adults = new List<Human>();
            var citizens = CityData.Instance.citizenDirectory.GetEnumerator();
            while (citizens.MoveNext())
            {
                Citizen h = citizens.Current;
                if (h == null || h.humanID == cit.humanID) continue;
                if (h.home == null || h.home.building == null) continue;
                if (h.home.building.buildingID != building.buildingID) continue;

                // A dead resident whose death has been reported takes priority; if there are
                // several, the last one found is used.
                if (h.isDead && h.death != null && h.death.reported) { fallback = h; continue; }
                if (!h.isDead) adults.Add(h);
            }

            if (fallback != null) return fallback;
            // The pick is seeded with the NPC's humanID, so it lands on the same index each time
            // while the list stays the same.
            if (adults.Count <= 0) return null;

            // Estable por NPC: no cambia de un día para otro
            return adults[new System.Random(cit.humanID).Next(adults.Count)];
        }

        private static bool HasTrait(Human h, string name)
        {
            return Gossip.Has(h, name);
        }

        /// <summary>
        /// Any trait whose name begins with "Secret-" counts as the NPC having a secret.
        /// </summary>
        private static bool HasSecret(Human h)
        {
            var traits = h.characterTraits.GetEnumerator();
            while (traits.MoveNext())
            {
                Human.Trait t = traits.Current;
                if (t != null && t.trait != null && t.trait.name.StartsWith("Secret-")) return true;
            }
            return false;
        }

        /// <summary>
        /// Handles a motive choice. A stale click outside the motive stage, or after a motive was
        /// already recorded, only clears the options. Otherwise the claim is checked for
        /// contradiction, its time is recorded, and the NPC's traits decide how it lands.
        /// </summary>
        private static void ChooseMotive(Citizen cit, string msgID)
        {
            CitizenRecord rec = RelationState.Get(cit);
            if (StageOf(cit) != Stage.Motive || rec.Motive != null) { RemoveMotiveOptions(cit); return; }

            // The relative's ID is the target of a family claim; the other claims ignore it.
            string other; int otherTarget = _familyOf != null ? _familyOf.humanID : -1;
            switch (msgID)
            {
                case MsgMotiveDetective: other = "detective"; break;
                case MsgMotivePolice:    other = "police"; break;
                case MsgMotiveReporter:  other = "reporter"; break;
                case MsgMotiveFamily:    other = _familyOf == null ? null : "family"; break;
                default:                 other = null; break;
            }

            EndMotive(cit);
            if (ClaimContradicted(cit, other, otherTarget)) return;

            // The travel window in HeardOtherClaim counts from this moment.
            rec.MotiveTime = SessionData.Instance.gameTime;

            // Si se lo cree depende de los rasgos del NPC
            switch (msgID)
            {
                case MsgMotiveDetective:
                    rec.Motive = "detective";
                    Detective.Reveal(cit);
                    // Saying "detective" reveals it, as in GiveName; the generic acceptance is
                    // spoken only if neither the reaction nor a pending answer said anything.
                    Reaction reaction = DetectiveReaction(cit);
                    if (reaction == Reaction.Ended) return;
                    if (!AnswerPending(cit) && reaction != Reaction.Said) Say(cit, "motive_ok");
                    break;

                case MsgMotiveFamily:
                    FamilyExcuse(cit, rec);
                    break;

                case MsgMotivePolice:
                    PoliceExcuse(cit, rec);
                    break;

                case MsgMotiveReporter:
                    rec.Motive = "reporter";
                    // For example, extraversion 0.6 and nosy gives 0.05 + 0.09 + 0.15 = 0.29, so
                    // trust rises by 0.29 × 0.5 = 0.145 and the tone is good.
                    float reporterScore = 0.05f + 0.15f * cit.extraversion
                        + (HasTrait(cit, "Char-Nosy") ? 0.15f : 0f)
                        + (HasTrait(cit, "Char-Enthusiastic") ? 0.1f : 0f)
                        - (HasTrait(cit, "Char-Paranoid") ? 0.25f : 0f)
                        - (HasTrait(cit, "Char-Guarded") ? 0.2f : 0f)
                        - (HasSecret(cit) ? 0.2f : 0f);
                    Believed(cit, "reporter", reporterScore, 0.5f);
                    break;

                default:
                    rec.Motive = "curious";
                    // A un entrometido le basta la curiosidad
                    if (HasTrait(cit, "Char-Nosy"))
                    {
                        Believed(cit, "curious", 0.15f, 0.5f, "motive_curious_nosy");
                        break;
                    }
                    // Without nosiness, curiosity always lands badly: -0.3 for paranoid or
                    // suspicious NPCs, -0.15 for the rest.
                    float curiousScore = (HasTrait(cit, "Char-Paranoid") || HasTrait(cit, "Char-Suspicious"))
                        ? -0.3f : -0.15f;
                    Believed(cit, "curious", curiousScore, 0.5f);
                    break;
            }
        }

        /// <summary>
        /// Trust changes by score × weight. The tone is good at 0.1 or more, neutral above -0.1,
        /// bad otherwise. For example, -0.15 gives bad, which also drops the pending request
        /// instead of answering it.
        /// </summary>
        private static void Believed(Citizen cit, string motive, float score, float weight, string lineKey = null, params object[] args)
        {
            RelationState.AddTrust(cit, score * weight, $"excusa: {motive} ({score:+0.00;-0.00})");

            string tone = score >= 0.1f ? "good" : score > -0.1f ? "neutral" : "bad";
            SayFormatted(cit, lineKey ?? ("motive_" + motive + "_" + tone), false, args);

            if (tone == "bad") { _pending = null; return; }
            AnswerPending(cit);
        }

        private static void FamilyExcuse(Citizen cit, CitizenRecord rec)
        {
            Human h = _familyOf;
            if (h == null)
            {
                // Sin nadie a quien atribuir la excusa: queda en curiosidad
                rec.Motive = "curious";
                Believed(cit, "curious", -0.15f, 0.5f);
                return;
            }

            // Si es de su entorno íntimo, te pilla seguro; si lo conoce bien, a menudo.
            Acquaintance link = AcquaintanceWith(cit, h);
            // An intimate always catches the lie. Otherwise the chance is 0.08, or 0.55 when known
            // at least 0.5 or as a parent, with +0.5 for nosy NPCs, capped at 0.95. For example,
            // known 0.6 and nosy gives 1.05, capped to 0.95.
            bool close = IsIntimateWith(cit, h, link);
            float caughtChance;
            string caughtKey;
            if (close)
            {
                caughtChance = 1f;
                caughtKey = "motive_family_caught_close";
            }
            else
            {
                // Por defecto, no saben quién es: picarán sin más preguntas
                caughtChance = 0.08f;
                caughtKey = "motive_family_caught";
                if (link != null && (link.known >= 0.5f || link.connections.Contains(Acquaintance.ConnectionType.Parent)))
                {
                    // Lo conoce de verdad: lo caza
                    caughtChance = 0.55f;
                    caughtKey = "motive_family_caught_close";
                }
                // Un entrometido sabe más de lo que parece
                if (HasTrait(cit, "Char-Nosy"))
                {
                    caughtChance += 0.5f;
                    caughtKey = "motive_family_caught_nosy";
                }
                caughtChance = Mathf.Min(caughtChance, 0.95f);
            }

            if (UnityEngine.Random.value < caughtChance)
            {
                MotiveCaught(cit, rec, "familia de " + h.GetCitizenName(), caughtKey, h.GetCitizenName());
                return;
            }

            // The relative is stored as the claim's target, so a different relative told to
            // someone else counts as a contradiction.
            rec.Motive = "family";
            rec.MotiveTarget = h.humanID;
            // Si el familiar ha muerto, la excusa conmueve más
            bool victim = h.isDead;
            // A dead relative scores 0.4, which after weight 0.5 gives +0.2 trust; a living one
            // gives +0.1.
            Believed(cit, "family", victim ? 0.4f : 0.2f, 0.5f,
                victim ? "motive_family_victim" : "motive_family_good", h.GetCitizenName());
        }

        private static void PoliceExcuse(Citizen cit, CitizenRecord rec)
        {
            // An enforcer always sees through a claim to be police.
            if (cit.isEnforcer)
            {
                MotiveCaught(cit, rec, "policía", "motive_police_enforcer");
                return;
            }

            // Puede pedirte la placa
            float badgeChance = 0.1f + 0.35f * cit.conscientiousness
                + ((HasTrait(cit, "Char-Paranoid") || HasTrait(cit, "Char-Suspicious")) ? 0.2f : 0f);
            if (UnityEngine.Random.value < badgeChance)
            {
                Say(cit, "motive_police_badge");
                MotiveCaught(cit, rec, "policía", "motive_police_nobadge");
                return;
            }

            rec.Motive = "police";
            // For example, a fake-ID trader gives 0.1 - 0.4 = -0.3, which after weight 0.6 is
            // -0.18 trust and a bad tone. Trust in authority alone gives 0.3, so +0.18.
            float score = 0.1f
                + (HasTrait(cit, "Principle-TrustOfAuthority") ? 0.2f : 0f)
                - (HasTrait(cit, "Principle-DistrustOfAuthority") ? 0.4f : 0f)
                - (HasSecret(cit) ? 0.3f : 0f)
                - (Aliases.IsTrader(cit) ? 0.4f : 0f)
                - (IsActiveMurderer(cit) ? 0.3f : 0f);
            Believed(cit, "police", score, 0.6f);
        }

        /// <summary>
        /// Motive "caught" keeps NeedsMotive from asking again and makes ClaimOf ignore this NPC.
        /// The line always ends the conversation, and claiming to be police under her real name
        /// also files an impersonation fine.
        /// </summary>
        private static void MotiveCaught(Citizen cit, CitizenRecord rec, string excuse, string lineKey, params object[] args)
        {
            rec.Motive = "caught";
            _pending = null;
            RelationState.AddTrust(cit, MotiveCaughtTrust, "le ha pillado mintiendo (dijo ser " + excuse + ")");
            SayFormatted(cit, lineKey, true, args);
            Notify(string.Format(Texts.Variant("msg_caught_lying"), cit.GetCitizenName()));
            Reports.SpreadRumour(cit);

            // Se ha hecho pasar por policía llevando su propio DNI: suplantación
            if (excuse == "policía" && rec.Identity == IdentityGiven.RealName)
                Reports.FileNow(cit, "impersonation", ImpersonationFine, false);
        }

        // ---------------------------------------------------------------
        private static Acquaintance AcquaintanceWith(Human a, Human b)
        {
            // Returns the first acquaintance entry with that person, or null when there is none.
            var list = a.acquaintances.GetEnumerator();
            while (list.MoveNext())
            {
                Acquaintance acq = list.Current;
                if (acq.with != null && acq.with.humanID == b.humanID) return acq;
            }
            return null;
        }

        /// <summary>Sin relación registrada, decide solo si es su pareja o su amante.</summary>
        private static bool IsIntimateWith(Human a, Human b, Acquaintance acq)
        {
            // With no acquaintance entry, only this NPC's own partner and paramour fields are
            // checked, in one direction.
            if (acq == null) return Same(a.partner, b) || Same(a.paramour, b);
            return IsIntimate(a, b, acq);
        }
    }
}
