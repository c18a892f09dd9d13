/*
 * Gives each non-player creature a persistent individual profile and a mind that reshapes the
 * vanilla monster AI through Harmony patches. At spawn, a seed is stored on the creature's ZDO and
 * builds an Individual, which scales speed, size, health, damage, stagger and senses. Whenever the
 * vanilla AI looks for or is hit by an enemy, Refresh weighs nearby allies and enemies, decays
 * rage, fear and confidence, and picks a posture and sometimes a maneuver. Patches on MoveTo,
 * DoAttack, StopMoving, Attack and the player's dodge, drink, swing and stagger carry those
 * choices out: they chain and learn attacks, feint, wait for a turn and punish openings.
 * Per-creature state lives in weak tables keyed by the game objects. Only the owner of a
 * creature's ZNetView makes decisions, and each decision draws from Roll on the seed and a
 * per-creature counter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Reflection.Emit;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using static HarmonyLib.AccessTools;
using Debug = UnityEngine.Debug;

namespace WiresAI
{
    /// <summary>
    /// Registers the plugin with BepInEx. Every nested class marked HarmonyPatch is applied in
    /// Awake through PatchAll, and all of them reach this class's state through the static
    /// Instance.
    /// </summary>
    [BepInPlugin(Guid, "Wire's AI", Version)]
    public sealed class WiresAIPlugin : BaseUnityPlugin
    {
        public const string Guid = "fenlaren.valheim.wiresai";
        public const string Version = "0.3.5";
        private const float LearnHit = 1.25f;      // weight gained when a move lands
        private const float LearnMiss = 0.8f;      // weight lost on a whiff/roll/block
        /// <summary>
        /// Attack weights stay within 0.3 to 3. ShareLesson reaches creatures within 20 m. A target
        /// more than 1.6 m above the creature's feet counts as out of melee reach in GivesUp and
        /// ChooseManeuver.
        /// </summary>
        private const float WeightMin = 0.3f, WeightMax = 3f, ShareRange = 20f, AboveReach = 1.6f;
        /// <summary>
        /// Written only by TagGroup, and only when the ZDO has no group yet, so the first spawn
        /// wave to claim a creature keeps it.
        /// </summary>
        private const string GroupKey = "wev_group_v1";           // ZDO property: spawn-wave id
        /// <summary>
        /// ChainStep checks this count first, so it skips the ChainState lookup when no creature is
        /// stepping. Every place that sets Stepping true increments it once. ChainStep, EndStep and
        /// AIGone each decrement it when they clear the flag.
        /// </summary>
        private static int _stepping;                             // creatures currently taking a scripted step
        /// <summary>
        /// Marks the creature that ChainStep is moving. A StopMoving call on that same creature
        /// during the move goes straight to vanilla instead of re-entering the step logic.
        /// </summary>
        [ThreadStatic] private static BaseAI s_stepMove;          // the creature whose step is being moved right now
        /// <summary>
        /// Counts of creatures now retreating, maneuvering and arcing. RegroupFlee reads
        /// _retreating and CircleGivesWay reads _arcing to skip work while none are in that state.
        /// </summary>
        private static int _retreating, _maneuvers, _arcing;
        /// <summary>
        /// Opening kinds travel as an int in the WAI_Opening_v1 RPC. OnOpening gives dodge, swing
        /// and stagger their own handling, and consume takes the default punish chance.
        /// </summary>
        private const int OpenDodge = 0, OpenConsume = 1, OpenSwing = 2, OpenStagger = 3;
        /// <summary>
        /// Zero until FrontHalfArc first computes the value, which is then kept for the rest of the
        /// session.
        /// </summary>
        private static float s_frontHalf;
        /// <summary>
        /// Keyed weakly by the AI component, so a creature's chain state goes away with the
        /// creature and needs no cleanup except the stepping counter.
        /// </summary>
        private static readonly ConditionalWeakTable<MonsterAI, ChainState> ChainStates = new ConditionalWeakTable<MonsterAI, ChainState>();
        /// <summary>
        /// Per-creature record of the current swing: the weapon, whether it hit an enemy, when it
        /// started and whether its hit moment was timed. It also holds the pending step and the
        /// learned weight of each attack, keyed by the weapon's shared name.
        /// </summary>
        private sealed class ChainState
        {
            internal ItemDrop.ItemData Swing; internal bool Landed, Swinging, Stepping, StepRun;
            internal float SwingStart, StepUntil; internal bool HitTimed; internal Vector3 StepDir;
            internal readonly Dictionary<string, float> Weight = new Dictionary<string, float>();
            internal int Left = -1;   // swings remaining in the chain; -1 = not chaining
        }
        /// <summary>
        /// Accessors for private fields and methods of the game's classes, resolved once when this
        /// class is initialized. Reads and writes through a FieldRef go straight to the instance
        /// field.
        /// </summary>
        private static readonly FieldRef<Humanoid, float> SinceLastAttack = AccessTools.FieldRefAccess<Humanoid, float>("m_timeSinceLastAttack");
        private static readonly FieldRef<MonsterAI, float> WeaponTimer = AccessTools.FieldRefAccess<MonsterAI, float>("m_updateWeaponTimer");
        private static readonly FieldRef<Attack, Humanoid> AttackBy = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly FieldRef<Attack, bool> AttackDone = AccessTools.FieldRefAccess<Attack, bool>("m_attackDone");
        /// <summary>
        /// Scratch list filled by PickAttack. Chain reads its Count right after PickAttack returns
        /// to tell whether there was any alternative to the last attack.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Options = new List<ItemDrop.ItemData>();
        private static readonly FieldRef<MonsterAI, Vector3> LastKnown = AccessTools.FieldRefAccess<MonsterAI, Vector3>("m_lastKnownTargetPos");
        private static readonly FieldRef<MonsterAI, bool> BeenAtLast = AccessTools.FieldRefAccess<MonsterAI, bool>("m_beenAtLastPos");
        /// <summary>
        /// The BaseAI layer mask of things that block sight. TryHide uses it for its line of sight
        /// test from the target's eye.
        /// </summary>
        private static readonly FieldRef<int> ViewBlockMask = AccessTools.StaticFieldRefAccess<int>(AccessTools.Field(typeof(BaseAI), "m_viewBlockMask"));
        private static int _sysFrame = -1;        // one group per spawn-system roll
        private static object _sysData; private static long _sysGroup;
        /// <summary>
        /// Set by the spawner prefixes and reset to 0 by their postfixes. A Character.Awake that
        /// runs inside a spawn call reads it through TagGroup and joins that group.
        /// </summary>
        private static long _pendingGroup;
        private static readonly FieldRef<MonsterAI, float> PauseTimer = AccessTools.FieldRefAccess<MonsterAI, float>("m_pauseTimer");
        private static readonly FieldRef<MonsterAI, float> InterceptTime = AccessTools.FieldRefAccess<MonsterAI, float>("m_interceptTime");
        private static readonly Func<BaseAI, Vector3, bool> HavePath = AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(AccessTools.Method(typeof(BaseAI), "HavePath"));
        private static readonly FieldRef<MonsterAI, float> SinceSensed = AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");
        private static readonly FieldRef<MonsterAI, float> SinceAttacking = AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceAttacking");
        private static readonly FieldRef<BaseAI, float> SinceHurt = AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");
        private static readonly FieldRef<MonsterAI, StaticTarget> TargetStatic = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
        private static readonly FieldRef<MonsterAI, float> UpdateTargetTimer = AccessTools.FieldRefAccess<MonsterAI, float>("m_updateTargetTimer");
        private static readonly Action<BaseAI, bool> SetAlerted = AccessTools.MethodDelegate<Action<BaseAI, bool>>(AccessTools.Method(typeof(BaseAI), "SetAlerted"));
        private delegate bool MoveToFn(BaseAI ai, float dt, Vector3 point, float dist, bool run);
        /// <summary>
        /// Direct delegate to the private BaseAI.MoveTo. FlyerArc uses it to steer toward its own
        /// weave point.
        /// </summary>
        private static readonly MoveToFn MoveToCall = AccessTools.MethodDelegate<MoveToFn>(AccessTools.Method(typeof(BaseAI), "MoveTo"));
        private delegate bool DoAttackFn(MonsterAI ai, Character target, bool isFriend);
        /// <summary>
        /// Direct delegate to the private MonsterAI.DoAttack. Anticipate uses it to swing before
        /// vanilla would.
        /// </summary>
        private static readonly DoAttackFn DoAttackCall = AccessTools.MethodDelegate<DoAttackFn>(AccessTools.Method(typeof(MonsterAI), "DoAttack"));
        /// <summary>
        /// Maneuvers that replace the point the creature circles toward. ManeuverPoint turns each
        /// one into a world position.
        /// </summary>
        private enum Move : byte { None, Flank, BackOff, Hold, Pincer, Sidestep }
        /// <summary>
        /// These values also index Behavior.Counts. The Vanilla slot is reused to count maneuvers.
        /// </summary>
        private enum Posture : byte { Vanilla, Commit, Probe, Hesitate, Retreat }
        /// <summary>
        /// Seconds from StartAttack to the first hit trigger, per weapon's shared data. HitMoment
        /// measures and smooths it, and HitTime prefers it over the animation estimate.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, float> HitDelay = new Dictionary<ItemDrop.ItemData.SharedData, float>();
        /// <summary>
        /// Smoothed horizontal velocity and speed of a player. Frame makes Moving update the track
        /// at most once per frame, however many creatures ask.
        /// </summary>
        private sealed class Track { internal Vector3 V; internal float Speed; internal float At = -1; internal int Frame = -1; }
        private static readonly ConditionalWeakTable<Character, Track> Tracks = new ConditionalWeakTable<Character, Track>();
        /// <summary>
        /// Median animation hit time per prefab name, cached by HitTime. A value of 0 means no hit
        /// event was found, and HitTime then reports no timing.
        /// </summary>
        private static readonly Dictionary<string, float> KindHit = new Dictionary<string, float>();
        private static readonly List<float> s_times = new List<float>(16);
        /// <summary>
        /// Resolved once and invoked by reflection in BlockPower. BlockPower treats a null result
        /// as no blocker.
        /// </summary>
        private static readonly MethodInfo CurrentBlocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
        /// <summary>
        /// The minimum required version equals the current version, so with ModRequired set a
        /// client must run exactly this build to join. Entries added through AddSynced take the
        /// server's values.
        /// </summary>
        private static readonly ConfigSync Sync = new ConfigSync(Guid) { DisplayName = "Wire's AI", CurrentVersion = Version, MinimumRequiredVersion = Version, ModRequired = true };
        /// <summary>
        /// Per-character physical record. It keeps the pre-scaling walk, run and turn speeds, scale
        /// and senses, so OnLevel can rescale from the originals instead of compounding on already
        /// scaled values.
        /// </summary>
        private sealed class Physical
        {
            internal Individual Individual; internal bool Boss; internal long Group;  // spawn-group id
            internal float OriginalWalk, OriginalRun, OriginalTurn; internal Vector3 OriginalScale;
            internal float OriginalView, OriginalAngle;
            /// <summary>
            /// Runs in OnSpawn before any scaling, so the originals are the prefab's own values.
            /// View range and angle are captured later and lazily by ApplySenses.
            /// </summary>
            internal Physical(Character c, Individual i, bool boss) { Individual = i; Boss = boss; OriginalWalk = c.m_walkSpeed; OriginalRun = c.m_runSpeed; OriginalTurn = c.m_turnSpeed; OriginalScale = c.transform.localScale; }
        }
        private static readonly ConditionalWeakTable<Character, Physical> Phys = new ConditionalWeakTable<Character, Physical>();
        /// <summary>
        /// Per-MonsterAI mind. It holds mood, the current posture and maneuver, pack figures
        /// refreshed on every Refresh, timing for feints and steps, and what the foe has been seen
        /// doing. Brain creates it on first use.
        /// </summary>
        private sealed class Behavior
        {
            internal readonly Character Character; internal readonly ZNetView View;
            /// <summary>
            /// Vanilla circling and attack timings captured once. Refresh starts each calculation
            /// from them, and Restore writes them back.
            /// </summary>
            internal readonly float CircleInterval, CircleDuration, AttackInterval;
            /// <summary>
            /// Rage, fear and confidence run from 0 to 1. Decay shrinks them by the time elapsed
            /// since StateTime.
            /// </summary>
            internal float Rage, Fear, Confidence, StateTime;
            internal Posture Action = Posture.Vanilla;
            /// <summary>
            /// ChoosePosture does nothing before NextDecisionAt, and setting it to 0 forces a fresh
            /// decision on the next Refresh. Decisions is the running index fed to Roll, so every
            /// roll a creature makes uses a new index.
            /// </summary>
            internal float NextDecisionAt; internal uint Decisions; internal string DecisionReason;
            /// <summary>
            /// A value of -1 marks no logged encounter. Refresh compares the new counts and phase
            /// with these to decide whether to write an encounter log line.
            /// </summary>
            internal int Allies = -1, Enemies = -1, Phase = -1; internal float LastLogTime = -10000;
            internal readonly int[] Counts = new int[5];
            /// <summary>
            /// LastRetreat suppresses a second retreat for 10 s. LastStop is the time of the last
            /// StopMoving call, and ChainStep treats a gap over 0.5 s as the creature having just
            /// come to a stop.
            /// </summary>
            internal float LastRetreat = -10000, LastStop = -10;
            internal float FleeThreshold, FleeTime;
            internal bool HasEncounter;
            internal Character Leader;
            internal Character RegroupAlly;    // fleeing; Flee() runs toward this ally
            /// <summary>
            /// How many same-group mates are committing to the same target, retreating, committing
            /// at all, or flanking. Refresh recounts all of these from the scene scan on every
            /// call.
            /// </summary>
            internal int Committers, PackRetreating, PackCommitting, PackFlanking;
            internal Move Maneuver = Move.None;
            internal Character ManeuverTarget;
            /// <summary>
            /// The vanilla circle interval and duration saved by StartManeuver on ManeuverAI, so
            /// StopManeuver can put them back.
            /// </summary>
            internal float ManeuverSide, ManeuverInterval, ManeuverDuration;
            internal MonsterAI ManeuverAI;
            /// <summary>
            /// HasTurn's cached answer and when it was last computed. It recomputes at most every
            /// 0.25 s.
            /// </summary>
            internal float TurnCheckedAt = -1; internal bool TurnOk = true;
            internal bool Arcing;                                 // flyer with Behaviour on; unset at death
            /// <summary>
            /// BreaksForAttack lets an attack that comes ready end a maneuver. PreTurn and
            /// CirclePreTurn make ReadyAttack count the time the creature needs to turn, during a
            /// maneuver and while circling.
            /// </summary>
            internal bool BreaksForAttack, PreTurn, CirclePreTurn;
            internal float StaggeredAt = -10000;
            internal float JudgeErr;                              // per-swing hit-moment judgement (Wits)
            /// <summary>
            /// The target's facing at the last sample, and its turn rate in degrees per second.
            /// WatchTurn measures them, and GoodOpening projects the target's facing forward with
            /// them.
            /// </summary>
            internal Vector3 LastFwd; internal float LastFwdAt, TurnRate;
            /// <summary>
            /// When true, a good opening may end the hold early. When false, the hold runs its full
            /// length.
            /// </summary>
            internal bool HoldIsFeint;
            /// <summary>
            /// Whether CloseInFirst has rolled for this attack, and whether that roll chose to time
            /// the hit. The DelayedAttack postfix clears them after each attack.
            /// </summary>
            internal bool TimingDecided, TimesHits;
            internal float BodyLength;                            // flyer front-to-tail, for the arc weave
            /// <summary>
            /// Search state: whether the creature is searching, the target's last sensed velocity,
            /// and how many extra search steps it has taken, up to three.
            /// </summary>
            internal bool Searching; internal Vector3 LastSeenVel; internal int SearchSteps;
            internal float NextTactics;
            /// <summary>
            /// Previous sample for StuckCheck: when it was taken, the gap to the target and the
            /// creature's position.
            /// </summary>
            internal float LastLookAt, LastLookGap; internal Vector3 LastLookPos;
            internal float LastPlayerHit = -10000;
            internal float Escalation;                            // the boss's pressure, 0..1
            /// <summary>
            /// A positive RetreatUntil marks an active scripted retreat. StopRetreat,
            /// CompleteRetreat and AIGone reset it to 0 while keeping _retreating in step.
            /// </summary>
            internal float ManeuverUntil, RetreatUntil; internal bool Retreating { get { return RetreatUntil > 0f; } }
            /// <summary>
            /// The vanilla intercept time that chases return to. ChooseManeuver raises it against
            /// fleeing targets and Restore writes it back.
            /// </summary>
            internal float Intercept;
            /// <summary>
            /// Direction from the target and distance for Hold and Pincer, so the spot moves along
            /// with the target.
            /// </summary>
            internal Vector3 HoldDir; internal float HoldDist;
            internal int MatesNearTarget;
            internal Vector3 MatesCentroid;
            internal bool PushNext;
            internal int NoPathScans; internal Vector3 FixedPoint;   // detour / hide anchor
            internal bool Spacing;                                   // holding out of reach for a chance
            internal float Overpower;             // -1..1 my advantage over the target
            internal bool BreaksBlock;            // my swing pierces the block I am facing
            /// <summary>
            /// DelayedAttack refuses to attack before HoldUntil. DelayDecided records that the
            /// feint roll was already made for the coming attack.
            /// </summary>
            internal float HoldUntil; internal bool DelayDecided;
            internal int SeenParries, SeenRolls, SeenBlocks;       // what the foe has been doing lately
            /// <summary>
            /// When the current fight began, and until when a boss that took a heavy hit keeps its
            /// escalation damped.
            /// </summary>
            internal float EncounterStart, BreatherUntil;
            internal float PackCourage, PackAggression;
            internal int Mates;
            internal readonly string Kind;
            /// <summary>
            /// Captures the vanilla timings and flee thresholds before Refresh or SetPosture change
            /// them. Kind is the prefab name that ShareLesson and HitTime match on.
            /// </summary>
            internal Behavior(MonsterAI ai)
            {
                Character = ai.GetComponent<Character>(); View = ai.GetComponent<ZNetView>(); Kind = Utils.GetPrefabName(ai.gameObject);
                CircleInterval = ai.m_circleTargetInterval; CircleDuration = ai.m_circleTargetDuration; AttackInterval = ai.m_minAttackInterval;
                FleeThreshold = ai.m_fleeIfLowHealth; FleeTime = ai.m_fleeTimeSinceHurt; StateTime = Time.time;
                // The midpoint of the vanilla intercept range. For example, a range of 0 to 2 s
                // gives 1 s.
                Intercept = Mathf.Lerp(ai.m_interceptTimeMin, ai.m_interceptTimeMax, .5f);
            }
            /// <summary>
            /// Exponential decay since the last call. Rage halves about every 6 s and fear every 5
            /// s. Confidence falls to about half after 12 s, since exp(-0.05776 × 12) ≈ 0.5. A
            /// clock that went backwards counts as no time passing.
            /// </summary>
            internal void Decay(float now)
            {
                float dt = Mathf.Max(0f, now - StateTime);
                Rage *= Mathf.Exp(-.693f / 6f * dt); Fear *= Mathf.Exp(-.693f / 5f * dt); Confidence *= Mathf.Exp(-.05776f * dt); StateTime = now;
            }
        }
        /// <summary>
        /// Keyed weakly by the AI. AIGone undoes the counters a Behavior holds before the AI goes
        /// away.
        /// </summary>
        private static readonly ConditionalWeakTable<MonsterAI, Behavior> Brains = new ConditionalWeakTable<MonsterAI, Behavior>();
        private static readonly FieldRef<MonsterAI, Character> Target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly FieldRef<CharacterAnimEvent, Character> AnimChar = AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
        private static readonly FieldRef<CharacterAnimEvent, Animator> AnimAnimator = AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");
        /// <summary>
        /// Every living character within 28 m of a target, shared by all creatures fighting it.
        /// Observe reuses the list for 1.25 s as long as the target has moved less than 3 m.
        /// </summary>
        private sealed class Scene { internal float Expires; internal Vector3 Position; internal readonly List<Character> Actors = new List<Character>(32); }
        private static readonly ConditionalWeakTable<Character, Scene> Scenes = new ConditionalWeakTable<Character, Scene>();
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. Static helpers and patches reach the config and
        /// instance methods through it.
        /// </summary>
        internal static WiresAIPlugin Instance;
        private Harmony _harmony;
        private ConfigEntry<bool> _enabled, _debug, _verbose, _individuals, _bosses, _groups;
        private ConfigEntry<float> _spread, _behaviour;
        private const string SeedKey = "wev_seed_v1";             // ZDO property: individual seed
        // internal tuning constants
        private const float ScanRadius = 28f, ScanRadiusSq = ScanRadius * ScanRadius;   // crowd for strength & personality
        /// <summary>
        /// Attacks never learned start at weight 1.
        /// </summary>
        private static float WeightOf(ChainState s, string attack) { float w; return s.Weight.TryGetValue(attack, out w) ? w : 1f; }
        /// <summary>
        /// Multiplies the stored weight. For example, starting from 1, an own hit gives 1.25, a
        /// parried swing gives 0.8^1.5 ≈ 0.72 and a miss heard from a mate gives 0.8^0.5 ≈ 0.89.
        /// Five own hits reach 1.25^5 ≈ 3.05, which the clamp holds at 3.
        /// </summary>
        private static void Learn(ChainState s, string attack, bool hit, float strength)
        {
            // strength 1 = own swing; 0.5 = heard from a mate; 1.5 = parried
            float mul = Mathf.Pow(hit ? LearnHit : LearnMiss, strength);
            s.Weight[attack] = Mathf.Clamp(WeightOf(s, attack) * mul, WeightMin, WeightMax);
        }
        /// <summary>
        /// Any attack that is not a projectile attack counts as melee, including items whose attack
        /// has no projectile.
        /// </summary>
        private static bool Melee(ItemDrop.ItemData item)
        { return item.m_shared.m_attack != null && item.m_shared.m_attack.m_attackType != Attack.AttackType.Projectile; }
        /// <summary>
        /// Both the Stop prefix and StopThenChain call this. The first to see Swinging true clears
        /// it and learns, so every later call for the same swing returns false and the swing is
        /// learned only once.
        /// </summary>
        private static bool FinishSwing(Attack attack, out Humanoid h, out MonsterAI ai, out ChainState s)
        {
            h = null; ai = null; s = null;
            if (AttackDone(attack)) return false;           // already reported by an earlier path
            h = AttackBy(attack);
            if (h == null || h.IsPlayer() || !(h.GetBaseAI() is MonsterAI a) || !ChainStates.TryGetValue(a, out s) || !s.Swinging) return false;
            ai = a; s.Swinging = false; Instance?.LearnSwing(ai, h, s);
            return true;
        }
        /// <summary>
        /// Only the owner of a creature with an Individual learns. Landed was set by
        /// ChainSwingLanded during the swing, and stays false when no enemy took unblocked damage.
        /// </summary>
        private void LearnSwing(MonsterAI ai, Humanoid h, ChainState s)
        {
            if (!Active || !Brains.TryGetValue(ai, out Behavior b) || b.View == null || !b.View.IsOwner() || !Phys.TryGetValue(h, out Physical p) || p.Individual == null) return;
            ItemDrop.ItemData it = s.Swing;
            if (it == null || !Melee(it)) return;
            string attack = it.m_shared.m_name;
            Learn(s, attack, s.Landed, 1f);
            ShareLesson(ai, b, attack, s.Landed);    // and the rest of my kind hears about it
        }
        /// <summary>
        /// Called after the attack ends on its own. It re-checks ownership and validity because the
        /// creature may have changed hands or been destroyed during the swing.
        /// </summary>
        private void ContinueChain(MonsterAI ai, Humanoid h, ChainState s)
        {
            if (!Active || ai == null || !Brains.TryGetValue(ai, out Behavior b) || b.View == null || !b.View.IsValid()
                || !b.View.IsOwner() || !Phys.TryGetValue(h, out Physical p) || p.Individual == null) return;
            Chain(ai, b, p.Individual, h, s, s.Swing);
        }
        // A swing's outcome is shared with nearby creatures of the same kind, no matter what faction;
        // each takes it in with the receptiveness of its own mind.
        private static void ShareLesson(MonsterAI from, Behavior mine, string attack, bool hit)
        {
            string kind = mine.Kind; Vector3 at = mine.Character.transform.position;
            foreach (BaseAI baseAI in BaseAI.BaseAIInstances)
            {
                if (baseAI == from || (baseAI.transform.position - at).sqrMagnitude > ShareRange * ShareRange) continue;
                if (!(baseAI is MonsterAI ally) || !Brains.TryGetValue(ally, out Behavior b) || b.Kind != kind
                    || b.View == null || !b.View.IsOwner() || b.Character == null || b.Character.IsDead()
                    || !Phys.TryGetValue(b.Character, out Physical p) || p.Individual == null) continue;
                if (Roll(p.Individual, ++b.Decisions) >= SmartChance(p.Individual)) continue;
                Learn(ChainStates.GetOrCreateValue(ally), attack, hit, .5f);
            }
        }
        /// <summary>
        /// Decides once, at the first finished swing, whether to chain and for how long. Left then
        /// counts down one swing at a time, and the chain ends when the target is gone, the
        /// creature staggers, it retreats, Left runs out or no attack is in reach.
        /// </summary>
        private void Chain(MonsterAI ai, Behavior b, Individual p, Humanoid h, ChainState s, ItemDrop.ItemData done)
        {
            Character target = Target(ai);
            if (target == null || target.IsDead() || h.IsStaggering() || b.Action == Posture.Retreat) { s.Left = -1; return; }
            if (s.Left < 0)
            {
                // For example, group aggression 0 and confidence 0.4 give 0.15 + 0.25 + 0.2 = 0.6.
                // The creature then chains on a roll below 0.6, and Left becomes 1 + floor(1.8 ×
                // roll), which is 1 or 2.
                float range = Mathf.Clamp01(.15f + .5f * (GroupAggression(p, b) + 1f) * .5f + .5f * Mathf.Clamp01(b.Confidence));
                if (Roll(p, ++b.Decisions) >= range) { NoChain(ai, b, p, target, done); return; }   // this one is not chaining
                s.Left = 1 + Mathf.FloorToInt(3 * range * Roll(p, ++b.Decisions));                  // up to three more, less likely when held back
            }
            // A spent chain falls back to NoChain, just as a creature that never chained does.
            if (s.Left == 0) { s.Left = -1; NoChain(ai, b, p, target, done); return; }              // chain spent
            s.Left--;
            ItemDrop.ItemData item = PickAttack(ai, h, s, done, target, p, b);
            if (item == null) { s.Left = -1; return; }                                              // nothing usable within reach; end the chain
            // Moves the weapon's last use back past its interval, so ReadyAttack and Usable see it
            // as available now.
            item.m_lastAttackTime = Time.time - item.m_shared.m_aiAttackInterval - .05f;            // due at once, not after the normal interval
            // Raises the time since the last attack to at least the minimum interval, so that
            // check passes too without lowering a longer value.
            SinceLastAttack(h) = Mathf.Max(SinceLastAttack(h), ai.m_minAttackInterval);
            if (h.GetCurrentWeapon() != item) h.EquipItem(item, false);
            // Sets the same weapon-update wait that Ready sets after an equip.
            WeaponTimer(ai) = 1f;                                                                   // vanilla waits this out between swings
            // A repeat of the same attack is usually preceded by a short step; a change of attack rarely is.
            bool changed = item != done && Options.Count > 1;
            // Without a step, the hold is cleared and the feint roll is marked as already made, so
            // DelayedAttack lets the next attack straight through.
            if (Roll(p, ++b.Decisions) >= (changed ? .25f : .75f)) { b.HoldUntil = 0f; b.DelayDecided = true; return; }
            // The step goes left, right or back; HoldUntil keeps the next attack back until it is done.
            Vector3 toward = target.transform.position - h.transform.position; toward.y = 0f;
            float r = Roll(p, ++b.Decisions);
            // Cross(up, toward) is horizontal and perpendicular to the line to the target. The
            // step goes to one side 40% of the time, to the other side 40%, and straight back 20%.
            Vector3 dir = r < .4f ? Vector3.Cross(Vector3.up, toward) : r < .8f ? -Vector3.Cross(Vector3.up, toward) : -toward;
            // The step lasts 0.12 to 0.3 s.
            float stepTime = Mathf.Lerp(.12f, .3f, Roll(p, ++b.Decisions));
            // If the creature stands on the target's spot, the direction is zero, no step starts,
            // and only the hold remains.
            s.StepDir = dir.sqrMagnitude > .0001f ? dir.normalized : Vector3.zero;
            s.StepUntil = Time.time + stepTime; s.StepRun = false;
            // Increments the counter only on the false-to-true change, so a repeated step does not
            // count twice.
            if (!s.Stepping && s.StepDir != Vector3.zero) { s.Stepping = true; _stepping++; }
            // The hold lasts exactly as long as the step and is a feint, so GoodOpening can cut
            // both short in DelayedAttack.
            b.HoldUntil = Time.time + stepTime; b.HoldIsFeint = true; b.DelayDecided = true;
        }
        // No chain: bring the next attack forward, or set up a run-up.
        private void NoChain(MonsterAI ai, Behavior b, Individual p, Character target, ItemDrop.ItemData done)
        { Hurry(ai, b, p, done); TryRunUp(ai, b, p, target, Time.time); }
        /// <summary>
        /// Called from StaggerReaction when the creature is staggered while its target blocks. The
        /// strength of 1.5 makes a parry cost more weight than a plain miss.
        /// </summary>
        internal static void Parried(MonsterAI ai)
        {
            // the swing struck what was guarded
            if (ChainStates.TryGetValue(ai, out ChainState s) && s.Swing != null && Melee(s.Swing))
                Learn(s, s.Swing.m_shared.m_name, false, 1.5f);
        }
        /// <summary>
        /// Keeps only weapons aimed at enemies that the AI can use and whose range window contains
        /// the gap to the target's edge. It then picks one by weighted lottery. A repeat of the
        /// last attack counts 0.35 of its weight when there is another choice.
        /// </summary>
        private static ItemDrop.ItemData PickAttack(MonsterAI ai, Humanoid h, ChainState s, ItemDrop.ItemData last, Character target, Individual p, Behavior b)
        {
            float dist = Vector3.Distance(target.transform.position, h.transform.position) - target.GetRadius();
            Options.Clear();
            foreach (ItemDrop.ItemData item in h.GetInventory().GetAllItems())
            {
                ItemDrop.ItemData.SharedData d = item.m_shared;
                if (!item.IsWeapon() || d.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy || !ai.CanUseAttack(item)) continue;
                if (dist < d.m_aiAttackRangeMin || dist > d.m_aiAttackRange) continue;
                Options.Add(item);
            }
            if (Options.Count == 0) return null;
            float total = 0f;
            // For example, if the last attack A has weight 2 and B has weight 1, A counts 0.7 and
            // the total is 1.7, so A is chosen with probability 0.7 / 1.7 ≈ 41%.
            foreach (ItemDrop.ItemData item in Options) total += WeightOf(s, item.m_shared.m_name) * (item == last && Options.Count > 1 ? .35f : 1f);
            float roll = Roll(p, ++b.Decisions) * total;   // they reach for what has worked
            foreach (ItemDrop.ItemData item in Options)
            {
                roll -= WeightOf(s, item.m_shared.m_name) * (item == last && Options.Count > 1 ? .35f : 1f);   // a repeat counts for less
                if (roll <= 0f) return item;
            }
            // Reached only if float rounding keeps the running roll just above zero, and it
            // returns the last candidate.
            return Options[Options.Count - 1];
        }
        /// <summary>
        /// Runs on every Refresh. While the target is sensed, it only records the target's
        /// velocity. On first losing it, the creature moves the last known point ahead along that
        /// velocity, and with mates it fans out by a seed-based bearing. After each later arrival
        /// it pushes the point a further 2 × randomMoveRange along the same heading, at most three
        /// times.
        /// </summary>
        private static void Search(MonsterAI ai, Behavior b, Individual p, Character target)
        {
            if (SinceSensed(ai) < 1f) { b.Searching = false; b.SearchSteps = 0; b.LastSeenVel = Moving(target); return; }   // it knows where you went
            if (b.Searching)   // one more search, a little further on from the last
            {
                if (!BeenAtLast(ai) || b.SearchSteps >= 3) return;   // not there yet, or searched enough
                Vector3 step = b.LastSeenVel; step.y = 0f;
                // When the target was nearly still (under 0.5 m/s), it continues along its own
                // line to the last known point instead.
                if (step.sqrMagnitude < .25f) { step = LastKnown(ai) - b.Character.transform.position; step.y = 0f; }
                if (step.sqrMagnitude < .0001f) return;   // nothing to go on; vanilla wanders
                LastKnown(ai) += step.normalized * 2f * ai.m_randomMoveRange;
                BeenAtLast(ai) = false; b.SearchSteps++;
                return;
            }
            b.Searching = true;
            Vector3 point = LastKnown(ai);
            if (Roll(p, ++b.Decisions) < SmartChance(p)) point += b.LastSeenVel * InterceptTime(ai);   // go where the target was heading, not where it vanished
            // Fanning out applies only when the target is now more than 2 × randomMoveRange from
            // where it was last known and the creature has mates.
            if ((target.transform.position - LastKnown(ai)).sqrMagnitude > 4f * ai.m_randomMoveRange * ai.m_randomMoveRange && b.Mates > 0)
                point += Quaternion.Euler(0f, p.Seed % 360, 0f) * Vector3.forward * (.5f * ai.m_randomMoveRange);   // fan out
            LastKnown(ai) = point;
            BeenAtLast(ai) = false;
        }
        // Look for a reachable point to one side of the line to the target.
        private bool TryDetour(MonsterAI ai, Behavior b, Individual p, Character target)
        {
            if (b.Maneuver != Move.None || b.Character.InAttack()) return false;
            Vector3 pos = b.Character.transform.position;
            Vector3 to = target.transform.position - pos; to.y = 0f;
            if (to.sqrMagnitude < .0001f) return false;
            Vector3 side = Vector3.Cross(Vector3.up, to.normalized);
            float step = 2f * ai.m_randomMoveRange;
            float s = Roll(p, ++b.Decisions) < .5f ? 1f : -1f;
            for (int i = 0; i < 2; i++)
            {
                Vector3 pt = pos + side * (i == 0 ? s : -s) * step + to.normalized * (.5f * step);
                if (!HavePath(ai, pt)) continue;
                b.FixedPoint = pt;
                StartManeuver(ai, b, p, Move.Sidestep, target, to, step / Mathf.Max(.5f, b.Character.m_runSpeed), "detour");
                return true;
            }
            return false;
        }
        // Look for a reachable spot that the target cannot see into.
        private bool TryHide(MonsterAI ai, Behavior b, Individual p, Character target)
        {
            // Tests eight bearings 45° apart, starting from a random one, at 2 × randomMoveRange
            // away. Ranged creatures, busy ones and those that neither are really clever nor pass
            // a roll at half their SmartChance do not try.
            if (p.Ranged || b.Maneuver != Move.None || b.Character.InAttack() || !ReallyCleverOrRoll(p, b)) return false;   // a ranged attack already solves unreachable, and most do not think of hiding
            Vector3 pos = b.Character.transform.position, eye = target.m_eye != null ? target.m_eye.position : target.transform.position + Vector3.up * 1.6f;   // where the target looks from
            float range = 2f * ai.m_randomMoveRange, bearing = 360f * Roll(p, ++b.Decisions);
            int mask = ViewBlockMask();
            for (int i = 0; i < 8; i++)   // the first bearing where sight is blocked and a path exists
            {
                Vector3 pt = pos + Quaternion.Euler(0f, bearing + 45f * i, 0f) * Vector3.forward * range;
                // Uses GetHeight, which HeightPatch scales by the individual's size, so larger
                // creatures test a higher point.
                Vector3 test = pt + Vector3.up * b.Character.GetHeight() * .8f;   // chest-high in the standing position
                bool blocked = Physics.Linecast(eye, test, mask);
                if (blocked && HavePath(ai, pt))
                {
                    b.FixedPoint = pt;
                    Vector3 to = target.transform.position - pos; to.y = 0f;
                    // Hide always runs 4 s. StartManeuver sets BreaksForAttack false for "hide",
                    // so a ready attack does not pull the creature out early.
                    StartManeuver(ai, b, p, Move.Sidestep, target, to, 4f, "hide");
                    b.NoPathScans = 0; return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Tactics above 0.5 always qualifies. Anyone else qualifies on a roll below half its
        /// SmartChance, for example 0.185 at Tactics 0.
        /// </summary>
        private static bool ReallyCleverOrRoll(Individual p, Behavior b)
        { return ReallyClever(p) || Roll(p, ++b.Decisions) < .5f * SmartChance(p); }
        private static bool ReallyClever(Individual p) { return p.Tactics > .5f; }
        /// <summary>
        /// Called from the FindEnemy postfix, and a true result makes FindEnemy return no enemy.
        /// Bosses, tamed, event and player-hunting creatures never give up, and neither do those in
        /// combat within the last 5 s or with appetite above 0.5.
        /// </summary>
        private bool GivesUp(MonsterAI ai, Behavior b)
        {
            Character c = b.Character, target = Target(ai);
            if (target == null || c == null || c.IsBoss() || c.IsTamed() || ai.IsEventCreature() || ai.HuntPlayer() || b.View == null || !b.View.IsOwner()
                || !Phys.TryGetValue(c, out Physical ph) || ph.Individual == null) { b.NoPathScans = 0; return false; }
            Individual p = ph.Individual;
            float since = Mathf.Min(SinceAttacking(ai), SinceHurt(ai));
            if (since < 5f) { b.NoPathScans = 0; return false; }          // still in the fight; there is nothing to give up on
            float appetite = GroupAggression(p, b) + .5f * b.Rage;
            if (appetite > .5f) return false;                             // this one goes after it
            // The less eager give up sooner on a target that has gone quiet.
            float patience = Mathf.Lerp(1f / 3f, 1f, Mathf.Clamp01((appetite + 1f) / 1.5f)) / Mathf.Max(.01f, Instance._behaviour.Value);
            bool gave = SinceSensed(ai) > 30f * patience || since > 60f * patience;
            if (!gave)
            {
                Vector3 t = target.transform.position;
                // A target above reach resets the count too, since the missing path is expected
                // there. Only a target on level ground without a path counts as unreachable.
                if (t.y - c.transform.position.y > AboveReach || HavePath(ai, t)) b.NoPathScans = 0;   // reachable, or simply above reach: nothing to count
                else if (++b.NoPathScans >= 3) gave = true;   // three scans without a path, so a single mis-test cannot turn a creature away
                else TryDetour(ai, b, p, target);             // try a way around first
            }
            if (!gave) return false;
            // Clears the alert, the creature target and the static target, then waits 5 s before
            // looking for a new enemy.
            SetAlerted(ai, false); Target(ai) = null; TargetStatic(ai) = null;   // drop the target
            SinceAttacking(ai) = 0f; UpdateTargetTimer(ai) = 5f;
            b.NoPathScans = 0;
            // Restore also writes the fight summary when debug logging is on and puts back every
            // vanilla value this code changed.
            Restore(ai, b);
            if (_verbose.Value) Logger.LogInfo("[WAI chase] " + b.View.GetZDO().m_uid + " gave up");
            return true;
        }
        // A creature that stops closing with a target it has sensed is stuck; it looks for a way around.
        private void StuckCheck(MonsterAI ai, Behavior b, Individual p, Character target, float now)
        {
            Character c = b.Character; Vector3 pos = c.transform.position;
            float gap = Vector3.Distance(target.transform.position, pos) - target.GetRadius();
            float dt = now - b.LastLookAt;
            // Applies only to a creature that sensed the target within the last second, is not
            // maneuvering or attacking and is committed or vanilla. The gap must exceed 4 m, and
            // the samples must be 0.2 to 10 s apart. The first sample only seeds the record.
            if (b.Maneuver == Move.None && !c.InAttack() && SinceSensed(ai) < 1f && (b.Action == Posture.Commit || b.Action == Posture.Vanilla)
                && gap > 4f && b.LastLookAt > 0f && dt > .2f && dt < 10f)
            {
                // Progress below roughly a quarter of a running pace over the interval is standing still.
                float walk = .25f * c.m_runSpeed * dt;
                if ((pos - b.LastLookPos).magnitude < walk && b.LastLookGap - gap < walk) TryDetour(ai, b, p, target);
            }
            b.LastLookAt = now; b.LastLookPos = pos; b.LastLookGap = gap;
        }
        // Pure function of (seed, decision counter): the same encounter always replays the same rolls.
        private static float Roll(Individual p, uint index)
        {
            // The index is multiplied before the xor, so neighbouring indices differ in many bits.
            // Two xor-shift and multiply rounds spread them further, and dividing by 2^32 gives a
            // fraction.
            uint h = p.Seed ^ (index * 0x9E3779B9u) ^ 0xA5A5C33Du;
            h = (h ^ (h >> 16)) * 0x7FEB352Du; h = (h ^ (h >> 15)) * 0x846CA68Bu;
            return (((h ^ (h >> 16)) + .5f) / 4294967296f);
        }
        /// <summary>
        /// Runs only at or after NextDecisionAt, and never during an active retreat. It computes a
        /// flee chance from traits, wounds, fear, confidence, rage and advantage, then splits one
        /// roll into retreat, commit, probe or hesitate.
        /// </summary>
        private void ChoosePosture(MonsterAI ai, Behavior b, Character target, Individual p, float drive, float groupEffect, float now)
        {
            if (p == null || b == null || b.Character == null) return;
            if (b.Action == Posture.Retreat && b.Retreating) return;   // committed to fleeing; no replan
            if (now < b.NextDecisionAt) return;
            float hp = Mathf.Clamp01(b.Character.GetHealthPercentage());
            float targetLoss = Mathf.Clamp01(1f - target.GetHealthPercentage());
            float confidence = Mathf.Clamp01(b.Confidence), fear = Mathf.Clamp01(b.Fear * p.FearSensitivity);
            float aggression = p.Aggression, courage = p.Courage;
            float good = Mathf.Clamp01(-groupEffect), hurt = 1f - hp;
            // For example, aggression -0.5, courage -0.5, 40% health, fear 0.5 and nothing else
            // gives -0.03 + 0.06 + 0.07 + 0.05 + 0.06 ≈ 0.21, a 21% chance to retreat.
            float flee = Mathf.Clamp01(-.03f - .12f * aggression - .14f * courage + .1f * good + .14f * hurt * hurt + .12f * fear - .19f * confidence - .2f * b.Rage - .1f * b.Overpower);
            // Only species with SpeciesGroupFactor above 0.5 let the pack's state sway them, and
            // cohesion strengthens that.
            float commitBias = Mathf.Clamp01(p.SpeciesGroupFactor - .5f) * (.6f + .4f * p.Cohesion); float groupEvidence = 0f;
            if (commitBias > 0f)
            {
                if (b.PackRetreating > 0)
                {
                    // Two retreating mates already count fully. A brave member is pushed toward
                    // committing, and a timid one toward fleeing.
                    float dissent = Mathf.Min(1f, b.PackRetreating / 2f);
                    if (courage > .3f) groupEvidence += commitBias * .2f * courage * dissent;
                    else flee = Mathf.Clamp01(flee + commitBias * .15f * Mathf.Clamp01(.5f - courage) * dissent);
                }
                // Committing mates raise the commit threshold. The push is stronger for members of
                // low courage and for those less brave than the pack average.
                if (b.PackCommitting > 0) groupEvidence += commitBias * .25f * Mathf.Min(1f, b.PackCommitting / 2f) * (1f + Mathf.Clamp01(-courage) + Mathf.Clamp01(b.PackCourage - courage));
            }
            float roll = Roll(p, ++b.Decisions);
            // Opening assessment: on a fresh encounter a bold personality commits
            // at once and a timid one hesitates, unless the roll says retreat.
            bool freshStart = b.Counts[(int)Posture.Commit] + b.Counts[(int)Posture.Probe] + b.Counts[(int)Posture.Hesitate] + b.Counts[(int)Posture.Retreat] == 0;
            float memberDisposition = aggression + courage;
            // Applied after the pack adjustments, so nothing can turn a fresh decision into a
            // second retreat within 10 s of the last one.
            if (now - b.LastRetreat < 10f) flee = 0f;   // no second retreat straight after one
            if (freshStart && memberDisposition < -.7f && roll >= flee)
            { SetPosture(ai, b, p, Posture.Hesitate, now, "opening-timid", drive, flee, confidence, hp, targetLoss); b.DecisionReason = null; b.NextDecisionAt = now + 3f; return; }
            if (freshStart && memberDisposition > .5f && roll >= flee)
            { SetPosture(ai, b, p, Posture.Commit, now, "opening-bold", drive, flee, confidence, hp, targetLoss); b.DecisionReason = null; b.NextDecisionAt = now + 3f; return; }
            Posture pick;
            // A creature mid-attack cannot retreat, and its roll falls through to the commit and
            // probe split below.
            if (roll < flee && !b.Character.InAttack()) pick = Posture.Retreat;
            else
            {
                if (b.PushNext) { groupEvidence += .3f; b.PushNext = false; }
                // A creature staggered within 3 s leans away from committing, by up to 0.3 ×
                // SmartChance.
                if (now - b.StaggeredAt < 3f) groupEvidence -= .3f * SmartChance(p);   // thinking about it, not charging instantly
                // With every input at 0, the threshold is 0.46 and the timidity below is 0.33. A
                // rescaled roll under 0.46 commits, under 0.46 + 0.33 × 0.54 ≈ 0.64 probes, and
                // anything above hesitates.
                float commitThreshold = Mathf.Clamp01(groupEvidence
                    + .46f              + .26f * aggression        + .14f * courage          + .2f * confidence
                    + .13f * targetLoss + .14f * groupEffect      + .2f * b.Rage
                    - .08f * fear       + .18f * b.Overpower);
                float timidity = Mathf.Clamp01(.33f + .22f * p.Tactics - .1f * aggression + .08f * good);
                // Stretches the part of the roll above the flee chance back to 0 to 1, so the flee
                // chance does not shrink the other three.
                float rescaled = (roll - flee) / Mathf.Max(.001f, 1f - flee);
                pick = rescaled < commitThreshold ? Posture.Commit : rescaled < commitThreshold + timidity * (1f - commitThreshold) ? Posture.Probe : Posture.Hesitate;
            }
            SetPosture(ai, b, p, pick, now, b.DecisionReason ?? "target-refresh", drive, flee, confidence, hp, targetLoss);
            b.DecisionReason = null;
            // A retreat is not reconsidered for 5 s. Other postures hold for 2 to 4.8 s.
            b.NextDecisionAt = now + (b.Action == Posture.Retreat ? 5f : Mathf.Lerp(2f, 4.8f, Roll(p, ++b.Decisions)));
        }
        /// <summary>
        /// Records the posture and leaves a retreat cleanly. On entering a retreat, a creature
        /// below half health regroups toward its living leader and alerts its group, and the
        /// vanilla flee thresholds are forced for 1.2 to 3.6 s.
        /// </summary>
        private void SetPosture(MonsterAI ai, Behavior b, Individual p, Posture newAction, float now, string reason, float drive, float retreatChance, float confidence, float hp, float targetHPLoss)
        {
            Posture oldAction = b.Action; b.Counts[(int)newAction]++;
            if (oldAction == Posture.Retreat && newAction != Posture.Retreat) StopRetreat(ai, b);
            b.Action = newAction;
            if (newAction == Posture.Retreat)
            {
                b.LastRetreat = now;
                if (hp < 0.5f && b.Leader != null && b.Leader != b.Character && !b.Leader.IsDead())
                {
                    SetRegroup(b, b.Leader);
                    AlertPack(b);
                }
                // Vanilla flee takes over until RetreatUntil.
                ai.m_fleeIfLowHealth = 1.01f; ai.m_fleeTimeSinceHurt = 1e7f;
                // Counts the creature once even if a retreat is entered again while one is already
                // running.
                if (!b.Retreating) _retreating++;
                b.RetreatUntil = now + Mathf.Lerp(1.2f, 3.6f, Roll(p, ++b.Decisions));
            }
            if (_verbose.Value && (oldAction != newAction || reason != "target-refresh")) Logger.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "[WAI behavior] id={0} {1}->{2} reason={3} aggression={4:+0.00;-0.00;0} courage={5:+0.00;-0.00;0} drive={6:+0.00;-0.00;0} fleeChance={7:P1} selfHP={8:P0} targetHP={9:P0} rage={10:F2} fear={11:F2} confidence={12:F2}",
                b.View.GetZDO().m_uid, oldAction, newAction, reason, p.Aggression, p.Courage, drive, retreatChance, hp, 1f - targetHPLoss, b.Rage, b.Fear, confidence));
        }
        /// <summary>
        /// Safe to call when not retreating. It still restores the vanilla flee values and clears
        /// the regroup ally.
        /// </summary>
        private static void StopRetreat(MonsterAI ai, Behavior b)
        {
            SetRegroup(b, null);
            if (b.Retreating) { b.RetreatUntil = 0f; _retreating--; }
            // Restore vanilla flee thresholds.
            ai.m_fleeIfLowHealth = b.FleeThreshold; ai.m_fleeTimeSinceHurt = b.FleeTime;
        }
        // End the scripted flight.
        internal void CompleteRetreat(MonsterAI ai)
        {
            if (ai == null || !Brains.TryGetValue(ai, out Behavior b)) return;
            SetRegroup(b, null);
            ai.m_fleeIfLowHealth = b.FleeThreshold; ai.m_fleeTimeSinceHurt = b.FleeTime;
            if (b.View != null && b.View.IsValid() && b.View.IsOwner() && _verbose.Value) Logger.LogInfo("[WAI behavior] " + b.View.GetZDO().m_uid + " Retreat->Vanilla reason=retreat-expired");
            if (b.Retreating) { b.RetreatUntil = 0f; _retreating--; }
            b.Action = Posture.Vanilla; b.NextDecisionAt = 0f;
        }

        /// <summary>
        /// Scales the circle timings that Refresh has just rebuilt from the vanilla values, so the
        /// factors do not pile up across calls. With a 2 s interval and 3 s duration: Commit gives
        /// 4.4 / 0.36, Probe 0.92 / 1.98, and Hesitate 1.6 / 2.25.
        /// </summary>
        private void ApplyPosture(MonsterAI ai, Behavior b)
        {
            if (b.Action == Posture.Retreat) return;
            if (b.Action == Posture.Commit)
            {
                ai.m_circleTargetDuration *= .12f;
                ai.m_circleTargetInterval *= 2.2f;
                return;
            }
            if (b.Action == Posture.Probe)
            {
                ai.m_circleTargetInterval = Mathf.Max(.35f, ai.m_circleTargetInterval * .46f);
                ai.m_circleTargetDuration = Mathf.Max(.6f, ai.m_circleTargetDuration * .66f);
                return;
            }
            if (b.Action == Posture.Hesitate)
            {
                ai.m_circleTargetInterval = Mathf.Max(.45f, ai.m_circleTargetInterval * .8f);
                ai.m_circleTargetDuration = Mathf.Max(.45f, ai.m_circleTargetDuration * .75f);
                // A hesitating creature waits at least 0.35 s between attacks, and up to 0.85 s
                // when its confidence is 0.
                ai.m_minAttackInterval = Mathf.Max(ai.m_minAttackInterval, .35f + .5f * (1f - Mathf.Clamp01(b.Confidence)));
            }
        }
        /// <summary>
        /// Runs on the creature's owner through the WAI_PlayerHit_v1 RPC. For example, 50 damage
        /// gives strength 0.5, so confidence rises by 0.14 + 0.16 = 0.30 and fear falls by 18%.
        /// Then it forces an immediate replan through Refresh.
        /// </summary>
        private void RegisterPlayerHit(MonsterAI ai, float damage)
        {
            if (!Active || ai == null || damage <= 0f) return;
            Behavior b = Brain(ai);
            if (b.View == null || !b.View.IsValid() || !b.View.IsOwner()) return;
            float now = Time.time; b.Decay(now);
            float strength = Mathf.Clamp01(damage / 100f), oldConf = b.Confidence;
            b.Confidence = Mathf.Clamp01(b.Confidence + .14f + .32f * strength); b.Fear *= .82f; b.Rage = Mathf.Clamp01(b.Rage + .08f); b.NextDecisionAt = 0f; b.DecisionReason = "successful-player-hit"; b.LastPlayerHit = now;
            if (_verbose.Value) Logger.LogInfo(string.Format(CultureInfo.InvariantCulture, "[WAI reaction] id={0} causedPlayerDamage={1:F1} confidence={2:F2}->{3:F2} rage={4:F2} fear={5:F2}", b.View.GetZDO().m_uid, damage, oldConf, b.Confidence, b.Rage, b.Fear));
            Refresh(ai, Target(ai), 0f);
        }
        /// <summary>
        /// Called once per creature from OnSpawn. Incoming damage is clamped to 0 to 10000 before
        /// it reaches RegisterPlayerHit.
        /// </summary>
        private void RegisterHitRpc(MonsterAI ai, ZNetView view)
        {
            if (ai == null || view == null || !view.IsValid()) return;
            view.Register<float>("WAI_PlayerHit_v1", (_, damage) => RegisterPlayerHit(ai, Mathf.Clamp(damage, 0f, 10000f)));
            // Openings are sent to every nearby creature's owner; only one targeting that player acts on it.
            view.Register<long, int>("WAI_Opening_v1", (_, pid, kind) => OnOpening(ai, pid, kind));
        }
        /// <summary>
        /// Mixes a salt with the rounded x and z of a position. A result of 0 becomes 1, because 0
        /// means "no group" everywhere else.
        /// </summary>
        private static long GroupHash(Vector3 p, long salt)
        { long h = salt * unchecked((long)0x9E3779B97F4A7C15); h ^= Mathf.RoundToInt(p.x) * 73856093L ^ Mathf.RoundToInt(p.z) * 19349663L; return h == 0L ? 1L : h; }
        /// <summary>
        /// Prefers the group cached at spawn, then the ZDO value. Without either, it falls back to
        /// a value built from the species name that is always negative and never zero, so
        /// same-species creatures without a spawn group share one.
        /// </summary>
        private static long GroupOf(Character c)
        {
            if (Phys.TryGetValue(c, out Physical p) && p.Group != 0L) return p.Group;
            ZNetView v = c.GetComponent<ZNetView>(); ZDO zdo = v != null && v.IsValid() ? v.GetZDO() : null;
            long g = zdo != null ? zdo.GetLong(GroupKey, 0L) : 0L;
            // no spawn group: one group per species
            return g != 0L ? g : -(long)(uint)SpeciesOf(c).GetHashCode() - 1L;
        }
        /// <summary>
        /// Runs from OnSpawn inside Character.Awake. When a spawner call instantiates the creature,
        /// the spawner prefix has already set _pendingGroup, and the owner stamps it once.
        /// </summary>
        private static void TagGroup(ZNetView v)
        {
            if (_pendingGroup == 0L || v == null || !v.IsOwner()) return;
            ZDO zdo = v.GetZDO();
            if (zdo == null || zdo.GetLong(GroupKey, 0L) != 0L) return;
            zdo.Set(GroupKey, _pendingGroup);
        }
        /// <summary>
        /// For example, courage 0.5, aggression 0.2 and two stars give 0.5 + 0.1 + 0.6 = 1.2. A
        /// creature without an Individual scores -9, so any individual outranks it.
        /// </summary>
        private static float LeaderScore(Individual p)
        { return p == null ? -9f : p.Courage + .5f * p.Aggression + .3f * p.Stars; }   // experience counts
        // Leader score of a creature, or NaN when it is not known.
        public static float PackLeaderScore(Character c)
        { return Instance == null || !Instance.Active || !Instance._groups.Value || c == null || !Phys.TryGetValue(c, out Physical p) || p.Individual == null ? float.NaN : LeaderScore(p.Individual); }
        /// <summary>
        /// Alerts every living, untamed MonsterAI of the same group within 28 m. SetPosture calls
        /// it when a wounded creature falls back to its leader.
        /// </summary>
        private static void AlertPack(Behavior b)
        {
            Character c = b.Character; if (c == null) return;
            long g = GroupOf(c); Vector3 at = c.transform.position;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character near = all[i];
                if (near == null || near == c || near.IsDead() || near.IsTamed() || (near.transform.position - at).sqrMagnitude > ScanRadiusSq) continue;
                if (!(near.GetBaseAI() is MonsterAI nearAI) || GroupOf(near) != g) continue;
                nearAI.Alert();
            }
        }
        // A regrouping creature flees from the point mirrored across itself from its ally, so it runs toward the ally.
        private static void SetRegroup(Behavior b, Character ally) { b.RegroupAlly = ally; }

        // Ranged: every weapon it may carry is a bow or reaches 8 m or more.
        private static bool IsRanged(Character c)
        {
            if (!(c is Humanoid h)) return false;
            bool any = false;
            bool Check(GameObject[] items)
            {
                if (items == null) return true;
                foreach (GameObject go in items)
                {
                    ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (d == null) continue;
                    ItemDrop.ItemData.SharedData sh = d.m_itemData.m_shared;
                    ItemDrop.ItemData.ItemType t = sh.m_itemType;
                    if (t != ItemDrop.ItemData.ItemType.OneHandedWeapon && t != ItemDrop.ItemData.ItemType.TwoHandedWeapon && t != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft && t != ItemDrop.ItemData.ItemType.Bow) continue;
                    any = true;
                    if (t != ItemDrop.ItemData.ItemType.Bow && sh.m_aiAttackRange < 8f) return false;
                }
                return true;
            }
            if (!Check(h.m_defaultItems) || !Check(h.m_randomWeapon)) return false;
            if (h.m_randomSets != null) foreach (Humanoid.ItemSet s in h.m_randomSets) if (!Check(s.m_items)) return false;
            return any;
        }
        // Shamans, mages and witches.
        private static bool IsCaster(Character c)
        { string n = c.gameObject.name; return n.IndexOf("Shaman", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Mage", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("JotunWitch", StringComparison.OrdinalIgnoreCase) >= 0; }
        /// <summary>
        /// Tactics -1, 0 and 1 give chances of 0.12, 0.37 and 0.62.
        /// </summary>
        private static float SmartChance(Individual p) { return .12f + .5f * Wits(p); }
        /// <summary>
        /// Allies is -1 before the first Refresh, which counts as a small fight. With more than two
        /// allies, the chance drops to 60% for Tactics above 0.3 and to 30% otherwise.
        /// </summary>
        private static float TacticsChance(Individual p, int allies) { float c = SmartChance(p); return allies <= 2 ? c : c * (p.Tactics > .3f ? .6f : .3f); }   // in a crowd, fewer tricks
        /// <summary>
        /// Tries ranged and caster spacing, line of sight and unreachable targets first, at any
        /// distance up to 30 m. Within 8 m it then tries, in order: backing off from a target
        /// behind, flanking after a stagger or around a block, pincer, following a flank, pillar
        /// and spacing. The first passing roll wins, and rolls are only spent on checks that are
        /// reached.
        /// </summary>
        private void ChooseManeuver(MonsterAI ai, Behavior b, Character target, Individual p, float now)
        {
            if (b.Maneuver != Move.None || b.Action == Posture.Retreat || b.Character.InAttack()) return;
            Character c = b.Character;
            Vector3 to = target.transform.position - c.transform.position; to.y = 0f;
            float dist = to.magnitude;
            // For example, Tactics 0 gives 0.37. With at most two allies and group aggression 0.4,
            // that is multiplied by 0.8 to give 0.296.
            float chance = TacticsChance(p, b.Allies) * (1f - .5f * Mathf.Clamp01(GroupAggression(p, b)));
            // Overpower 0.5 gives odds 0.575 and overpower -0.5 gives 1.25, so a weaker creature
            // tries tricks more often.
            float odds = b.Overpower > 0f ? 1f - .85f * b.Overpower : 1f - .5f * b.Overpower;   // the stronger side needs fewer tricks
            Vector3 vel = Moving(target); vel.y = 0f;
            // Leads only a target faster than 4 m/s whose velocity points away from the creature.
            // The lead time moves from the vanilla value toward 2 s as Tactics rises.
            InterceptTime(ai) = vel.magnitude > 4f && Vector3.Dot(vel, to) > 0f ? Mathf.Lerp(b.Intercept, 2f, Mathf.Clamp01(p.Tactics + .3f)) : b.Intercept;   // lead a target running away
            Move pick = Move.None; string why = null; float holdDist = 0f, duration = 0f, smart = SmartChance(p);
            if (p.Ranged && dist < 6f && ReadyAttack(ai, b, true) == null && Roll(p, ++b.Decisions) < smart + .3f)
            { pick = Move.Hold; why = "keep-distance"; holdDist = 12f; duration = 2.5f; }
            else if (p.Caster && dist < 7f && b.MatesNearTarget > 0 && Roll(p, ++b.Decisions) < smart + .2f)
            { pick = Move.Hold; why = "caster-back"; holdDist = 11f; duration = 2.5f; }
            else if (p.Ranged && dist < 30f && c.GetTimeSinceLastAttack() > 4f && !ai.CanSeeTarget(target) && Roll(p, ++b.Decisions) < chance + .2f)
            {
                Vector3 side = Quaternion.Euler(0f, Roll(p, ++b.Decisions) < .5f ? 90f : -90f, 0f) * to.normalized;
                b.FixedPoint = c.transform.position + side * 5f;
                StartManeuver(ai, b, p, Move.Sidestep, target, to, 2f, "line-of-sight");
                return;
            }
            else if (dist < 25f && (target.transform.position.y - c.transform.position.y > AboveReach || c.GetTimeSinceLastAttack() > 5f)
                && !HavePath(ai, target.transform.position) && Roll(p, ++b.Decisions) < chance + .25f)
            {
                if (TryHide(ai, b, p, target)) return;
                pick = Move.Hold; why = "unreachable"; holdDist = 13f; duration = 4f;
            }
            if (pick != Move.None)
            {
                // The spot lies behind the creature as seen from the target, turned up to 50°
                // either way.
                b.HoldDir = Quaternion.Euler(0f, Mathf.Lerp(-50f, 50f, Roll(p, ++b.Decisions)), 0f) * -to.normalized;
                b.HoldDist = holdDist;
                StartManeuver(ai, b, p, pick, target, to, duration, why);
                return;
            }
            if (dist > 8f) return;
            // Triggers when the target is more than 110° off the creature's facing and the
            // creature turns slower than 200.
            if (Vector3.Angle(c.transform.forward, to) > 110f && c.m_turnSpeed < 200f && Roll(p, ++b.Decisions) < chance * 1.2f * odds)
            { pick = Move.BackOff; why = "target-behind"; }
            else if (now - b.StaggeredAt < 3f && Roll(p, ++b.Decisions) < chance * odds)
            { pick = Move.Flank; why = "after-stagger"; }
            else if (target.IsBlocking() && !b.BreaksBlock && Roll(p, ++b.Decisions) < (chance + .1f * Mathf.Min(1f, b.SeenBlocks / 4f) + .15f * Mathf.Min(1f, b.SeenParries / 2f)) * odds)
            { pick = Move.Flank; why = "target-blocking"; }
            else if (b.MatesNearTarget > 0 && Roll(p, ++b.Decisions) < chance * odds)
            {
                pick = Move.Pincer; why = "pincer";
                Vector3 mates = b.MatesCentroid - target.transform.position; mates.y = 0f;
                // Takes the side of the target opposite the mates' centroid. When the mates sit on
                // the target, it uses the side the creature is already on.
                b.HoldDir = mates.sqrMagnitude > .01f ? -mates.normalized : -to.normalized;   // the side opposite the mates
                b.HoldDist = 2.8f;
            }
            else if (b.PackFlanking > 0 && Roll(p, ++b.Decisions) < .5f * Mathf.Clamp01(p.SpeciesGroupFactor - .5f) * odds)
            { pick = Move.Flank; why = "following-flank"; }
            else if (now - b.EncounterStart > 6f && c.GetTimeSinceLastAttack() > 6f && dist < 8f && Roll(p, ++b.Decisions) < chance * odds)
            { pick = Move.Flank; why = "pillar"; }
            else if (!p.Ranged && p.Tactics > 0f && target is Player && dist < 5f && Roll(p, ++b.Decisions) < .5f * smart * odds)
            {
                b.HoldDir = -to.normalized; b.HoldDist = 3.6f; b.Spacing = true;
                StartManeuver(ai, b, p, Move.Hold, target, to, 2.5f, "spacing");
                return;
            }
            if (pick == Move.None) return;
            // Backing off lasts 1.4 s, and other maneuvers 1.6 to 2.6 s.
            StartManeuver(ai, b, p, pick, target, to, pick == Move.BackOff ? 1.4f : Mathf.Lerp(1.6f, 2.6f, Roll(p, ++b.Decisions)), why);
        }
        /// <summary>
        /// Saves the vanilla circle timings and then uses them to run the maneuver. ManeuverMove
        /// feeds the target point while vanilla circles. ManeuverSide is 1 when the creature is on
        /// the target's right; a pillar maneuver swaps it. StopManeuver undoes all of this.
        /// </summary>
        private void StartManeuver(MonsterAI ai, Behavior b, Individual p, Move pick, Character target, Vector3 toTarget, float duration, string why)
        {
            b.Maneuver = pick; b.ManeuverTarget = target;
            b.ManeuverSide = Vector3.Dot(target.transform.right, -toTarget) >= 0f ? 1f : -1f;
            if (why == "pillar") b.ManeuverSide = -b.ManeuverSide;
            _maneuvers++;
            b.ManeuverAI = ai; b.ManeuverInterval = ai.m_circleTargetInterval; b.ManeuverDuration = ai.m_circleTargetDuration;
            // Replaces an interval of zero or less with 0.05 s, so the pause timer set below still
            // lets circling start.
            if (ai.m_circleTargetInterval <= 0f) ai.m_circleTargetInterval = .05f;
            ai.m_circleTargetDuration = duration;
            PauseTimer(ai) = ai.m_circleTargetInterval + .01f;   // vanilla's circling starts at once and carries the maneuver
            b.ManeuverUntil = Time.time + duration;
            // Only hide, run-up and caster-back keep going when an attack comes ready.
            b.BreaksForAttack = why != "hide" && why != "run-up" && why != "caster-back";
            b.PreTurn = Roll(p, ++b.Decisions) < SmartChance(p);
            b.Counts[(int)Posture.Vanilla]++;   // slot 0 counts maneuvers
            if (_verbose.Value) Logger.LogInfo("[WAI maneuver] " + b.View.GetZDO().m_uid + " " + pick + " reason=" + why);
        }
        /// <summary>
        /// Safe to call when no maneuver is running. It restores the saved timings on the AI it was
        /// started on and forces a replan.
        /// </summary>
        private static void StopManeuver(Behavior b)
        {
            if (b.Maneuver == Move.None) return;
            b.Maneuver = Move.None; b.ManeuverTarget = null; b.Spacing = false; _maneuvers--;
            if (b.ManeuverAI != null)
            {
                b.ManeuverAI.m_circleTargetInterval = b.ManeuverInterval; b.ManeuverAI.m_circleTargetDuration = b.ManeuverDuration;
                PauseTimer(b.ManeuverAI) = 0f;
            }
            b.ManeuverAI = null; b.NextDecisionAt = 0f;
        }
        /// <summary>
        /// Sidestep goes to its fixed point, and Hold and Pincer follow the target. Flank aims 2.5
        /// m from the target at 140° from its facing on the chosen side. Back-off aims 4 m from the
        /// creature, away from the target and turned 50°. A dead or missing target returns
        /// vanilla's point.
        /// </summary>
        private static Vector3 ManeuverPoint(Behavior b, Vector3 fallback)
        {
            Character target = b.ManeuverTarget;
            if (target == null || target.IsDead()) return fallback;
            Vector3 at = target.transform.position, pos = b.Character.transform.position;
            if (b.Maneuver == Move.Sidestep) return b.FixedPoint;
            if (b.Maneuver == Move.Hold || b.Maneuver == Move.Pincer) return at + b.HoldDir * b.HoldDist;
            if (b.Maneuver == Move.Flank) return at + Quaternion.Euler(0f, 140f * b.ManeuverSide, 0f) * target.transform.forward * 2.5f;
            Vector3 away = pos - at; away.y = 0f;   // back off at an angle
            return pos + Quaternion.Euler(0f, 50f * b.ManeuverSide, 0f) * away.normalized * 4f;
        }
        /// <summary>
        /// Runs only on the local player's client, so each opening is sent once. Every creature
        /// within 10 m hears it: its owner handles it directly, or it goes by RPC to the remote
        /// owner.
        /// </summary>
        private static void BroadcastOpening(Player pl, int kind)
        {
            if (Instance == null || !Instance.Active || pl == null || pl != Player.m_localPlayer) return;
            Vector3 at = pl.transform.position;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || (c.transform.position - at).sqrMagnitude > 100f || c.IsDead() || c.IsTamed()) continue;
                if (!(c.GetBaseAI() is MonsterAI ai) || !Brains.TryGetValue(ai, out Behavior b) || b.View == null || !b.View.IsValid()) continue;
                if (b.View.IsOwner()) Instance.OnOpening(ai, pl.GetPlayerID(), kind);
                else b.View.InvokeRPC("WAI_Opening_v1", pl.GetPlayerID(), kind);
            }
        }
        // The player dodged, drank, swung or was staggered: a chance to punish it.
        private void OnOpening(MonsterAI ai, long pid, int kind)
        {
            if (!Active || ai == null) return;
            Behavior b = Brain(ai);
            if (b.View == null || !b.View.IsValid() || !b.View.IsOwner() || !(Target(ai) is Player pl) || pl.GetPlayerID() != pid
                || !Phys.TryGetValue(b.Character, out Physical ph) || ph.Individual == null) return;
            Individual p = ph.Individual;
            float now = Time.time, hold = 0f, chance = SmartChance(p) + .15f; string why = "punish-opening";
            // A whiff is punished only by a creature that is spacing, that is holding just out of
            // reach for it.
            if (kind == OpenSwing) { if (!b.Spacing) return; chance = SmartChance(p) + .2f; hold = .45f; why = "whiff-punish"; }
            else if (kind == OpenDodge) { b.SeenRolls++; if (b.SeenRolls >= 2) hold = .5f; why = "roll-punish"; }
            else if (kind == OpenStagger) { chance = .5f + .3f * Wits(p); why = "player-staggered"; }
            if (Roll(p, ++b.Decisions) >= chance) return;
            StopManeuver(b);
            if (b.Action == Posture.Retreat) return;
            SetPosture(ai, b, p, Posture.Commit, now, why, 0f, 0f, b.Confidence, 1f, 0f);
            PauseTimer(ai) = 0f; ai.m_minAttackInterval = 0f;
            b.HoldUntil = now + hold; b.HoldIsFeint = false; b.DelayDecided = true; b.NextDecisionAt = now + 1.5f;
        }
        /// <summary>
        /// Without mates this is the creature's own aggression. Otherwise it moves toward the pack
        /// average by up to half: for example, cohesion 1 gives an even mix and cohesion -1 none.
        /// </summary>
        private static float GroupAggression(Individual p, Behavior b)
        { return b.Mates <= 0 ? p.Aggression : Mathf.Lerp(p.Aggression, b.PackAggression, .5f * Mathf.Clamp01((p.Cohesion + 1f) * .5f)); }
        /// <summary>
        /// For example, group aggression 0, confidence 0.5 and rage 0 give 0.3 + 0.125 = 0.425.
        /// </summary>
        private static float Pressure(Individual p, Behavior b)
        { return Mathf.Clamp01(.5f * (GroupAggression(p, b) + 1f) * .6f + .25f * Mathf.Clamp01(b.Confidence) + .15f * b.Rage); }
        /// <summary>
        /// Maps Tactics -1 to 1 onto 0 to 1.
        /// </summary>
        private static float Wits(Individual p) { return Mathf.Clamp01((p.Tactics + 1f) * .5f); }
        /// <summary>
        /// Courage is blended with the pack's the same way GroupAggression blends aggression. For
        /// example, courage 0, confidence 0.4 and fear 0.2 give 0.5 + 0.1 - 0.05 = 0.55.
        /// </summary>
        private static float Nerve(Individual p, Behavior b)
        {
            float courage = b.Mates > 0 ? Mathf.Lerp(p.Courage, b.PackCourage, .5f * Mathf.Clamp01((p.Cohesion + 1f) * .5f)) : p.Courage;
            return Mathf.Clamp01(.5f * (courage + 1f) + .25f * Mathf.Clamp01(b.Confidence) - .25f * Mathf.Clamp01(b.Fear));
        }
        // Low-tactics creatures sometimes just keep circling.
        private static bool KeepsCircling(Individual p) { return p.Tactics < 0f && Roll(p, 20929u) < -p.Tactics; }
        /// <summary>
        /// Returns a weapon that can strike now, or, when leading, by the time the creature has
        /// turned to face the target. For example, 90° at a turn speed of 180 gives 0.5 s. It
        /// checks the current weapon first, and returns null while the creature is attacking or it
        /// is not its group turn.
        /// </summary>
        private static ItemDrop.ItemData ReadyAttack(MonsterAI ai, Behavior b, bool lead)
        {
            Humanoid h = b.Character as Humanoid; if (h == null || h.InAttack()) return null;
            Character c = Target(ai); if (c == null || !HasTurn(ai, b)) return null;
            Vector3 to = c.transform.position - h.transform.position;
            float dist = to.magnitude - c.GetRadius(), swing = 0f;
            if (lead) { to.y = 0; swing = Vector3.Angle(h.transform.forward, to) / Mathf.Max(30f, h.m_turnSpeed); }  // ready by the time it has turned
            if (h.GetTimeSinceLastAttack() + swing < ai.m_minAttackInterval) return null;
            float at = Time.time; ItemDrop.ItemData current = h.GetCurrentWeapon();
            if (Usable(ai, current, dist, at + swing)) return current;
            foreach (ItemDrop.ItemData item in h.GetInventory().GetAllItems())
                if (item != current && Usable(ai, item, dist, at + swing)) return item;
            return null;
        }
        /// <summary>
        /// The weapon's own interval must have passed by time 'at'. Arrived passes float.MaxValue
        /// to skip that check and test only range and usability.
        /// </summary>
        private static bool Usable(MonsterAI ai, ItemDrop.ItemData item, float dist, float at)
        {
            if (item == null || !item.IsWeapon()) return false;
            ItemDrop.ItemData.SharedData d = item.m_shared;
            return d.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy
                && dist < d.m_aiAttackRange && dist >= d.m_aiAttackRangeMin
                && at - item.m_lastAttackTime > d.m_aiAttackInterval && ai.CanUseAttack(item);
        }
        /// <summary>
        /// Fires when StopMoving follows a gap of more than 0.5 s, that is, when the creature has
        /// just arrived. It makes an in-range weapon due at once and equips it. It clears the hold,
        /// so vanilla alone decides whether to attack.
        /// </summary>
        private static void Arrived(MonsterAI ai, Behavior b)
        {
            if (Instance == null || !Instance.Active || Instance._behaviour.Value <= 0f || b.View == null || !b.View.IsOwner()) return;
            if (!(b.Character is Humanoid h) || h.InAttack() || b.Action == Posture.Retreat) return;
            Character target = Target(ai); if (target == null) return;
            float dist = Vector3.Distance(target.transform.position, h.transform.position) - target.GetRadius(), now = Time.time;
            ItemDrop.ItemData item = h.GetCurrentWeapon();
            if (!Usable(ai, item, dist, float.MaxValue)) { item = null; foreach (ItemDrop.ItemData x in h.GetInventory().GetAllItems()) if (Usable(ai, x, dist, float.MaxValue)) { item = x; break; } }
            if (item == null) return;
            item.m_lastAttackTime = now - item.m_shared.m_aiAttackInterval - .05f;   // the attack is due: start the wind-up now
            SinceLastAttack(h) = Mathf.Max(SinceLastAttack(h), ai.m_minAttackInterval);
            Ready(ai, b, item);
            b.HoldUntil = 0f; b.DelayDecided = true;   // vanilla's interest roll decides the attack
        }
        /// <summary>
        /// Equips only when the weapon differs, and then sets the same weapon-update wait as Chain.
        /// </summary>
        private static void Ready(MonsterAI ai, Behavior b, ItemDrop.ItemData item)
        { if (b.Character is Humanoid h && h.GetCurrentWeapon() != item) { h.EquipItem(item, false); WeaponTimer(ai) = 1f; } }
        // A creature that has made up its mind presses the next attack; one that was
        // circling for an opening is in no hurry to let it go.
        private static void Hurry(MonsterAI ai, Behavior b, Individual p, ItemDrop.ItemData done)
        {
            if (done == null || KeepsCircling(p)) return;
            float pressure = Pressure(p, b) * Instance._behaviour.Value, time = done.m_shared.m_aiAttackInterval;
            done.m_lastAttackTime -= time * (.3f + .6f * Mathf.Clamp01(pressure));   // pressure brings the next attack forward
        }
        // Swing early when the target will walk into reach during the wind-up.
        private static void Anticipate(MonsterAI ai, Behavior b)
        {
            if (Instance == null || !Instance.Active || Instance._behaviour.Value <= 0f || b.View == null) return;
            if (!(b.Character is Humanoid h) || h.InAttack() || b.Action == Posture.Retreat) return;
            Character target = Target(ai); ItemDrop.ItemData weapon = h.GetCurrentWeapon();
            if (target == null || weapon == null) return;
            ItemDrop.ItemData.SharedData d = weapon.m_shared;
            if (Time.time - weapon.m_lastAttackTime <= d.m_aiAttackInterval || h.GetTimeSinceLastAttack() < ai.m_minAttackInterval) return;
            Vector3 pos = h.transform.position, at = target.transform.position, to = at - pos; to.y = 0f;
            float gap = to.magnitude - target.GetRadius() - d.m_aiAttackRange;
            if (gap <= 0f || !HitTime(b, d, out float hit)) return;
            // For example, run speed 6, speed factor 0.2 and a 0.5 s hit time give a 0.6 m lunge.
            // An item without an attack lunges nothing.
            float lunge = h.m_runSpeed * (d.m_attack != null ? d.m_attack.m_speedFactor : 0f) * hit;   // ground covered during the wind-up
            // A cheap first cut: the gap must be within the lunge, plus what the target closes
            // toward the creature during the wind-up, plus 0.5 m.
            if (gap > lunge + Mathf.Max(0f, Vector3.Dot(Moving(target), -to.normalized)) * hit + .5f) return;
            if (!b.View.IsOwner() || !Phys.TryGetValue(h, out Physical ph) || ph.Individual == null) return;
            Vector3 vel = Moving(target); vel.y = 0f;
            Vector3 landing = pos + to.normalized * lunge;
            if (Vector3.Distance(at + vel * hit, landing) - target.GetRadius() - d.m_aiAttackRange + b.JudgeErr * d.m_aiAttackRange > 0f) return;
            if (!ai.IsLookingAt(at, d.m_aiAttackMaxAngle, d.m_aiInvertAngleCheck)) return;
            NewJudgement(b, ph.Individual);
            DoAttackCall(ai, target, false);
        }
        /// <summary>
        /// Ends a pending step and keeps _stepping in step. It does nothing when no step is
        /// running.
        /// </summary>
        private static void EndStep(MonsterAI ai)
        {
            if (ChainStates.TryGetValue(ai, out ChainState s) && s.Stepping) { s.Stepping = false; _stepping--; }
        }
        // Against a moving target, a creature that times its hit first closes to where the target will be.
        private static bool CloseInFirst(MonsterAI ai, Behavior b, Individual p, Character target, float now)
        {
            if (target == null || !(b.Character is Humanoid h)) return false;
            if (!b.TimingDecided) { b.TimingDecided = true; b.TimesHits = Roll(p, ++b.Decisions) < SmartChance(p); }
            if (!b.TimesHits) return false;
            ItemDrop.ItemData weapon = h.GetCurrentWeapon();
            if (weapon == null || !HitTime(b, weapon.m_shared, out float hit)) return false;
            Vector3 vel = Moving(target); vel.y = 0f;
            if (vel.sqrMagnitude < .25f) return false;
            Vector3 pos = h.transform.position, ahead = target.transform.position + vel * hit;
            float range = weapon.m_shared.m_aiAttackRange;
            float gap = Vector3.Distance(ahead, pos) - target.GetRadius() - range + b.JudgeErr * range;
            if (gap <= 0f) return false;
            ChainState s = ChainStates.GetOrCreateValue(ai);
            Vector3 dir = ahead - pos; dir.y = 0f;
            s.StepDir = dir.normalized; s.StepRun = true;
            s.StepUntil = now + Mathf.Min(hit, gap / Mathf.Max(.5f, h.m_runSpeed));
            if (!s.Stepping) { s.Stepping = true; _stepping++; }
            // Clearing TimesHits means one close-in per attack decision, and the DelayedAttack
            // postfix allows a new roll after the attack.
            b.HoldUntil = s.StepUntil; b.HoldIsFeint = false; b.TimesHits = false;
            return true;
        }
        // Close in straight: vanilla's intercept point is only used when the target runs away and is not yet within reach.
        private static void Straight(MonsterAI ai, Behavior b, ref Vector3 point)
        {
            Character target = Target(ai);
            if (target == null || SinceSensed(ai) > .5f || b.Action == Posture.Retreat || !(b.Character is Humanoid h)) return;
            Vector3 at = target.transform.position, pos = h.transform.position;
            Vector3 raw = target.GetVelocity(); raw.y = 0f;
            float lead = raw.magnitude * InterceptTime(ai) + 1f;
            if ((point - at).sqrMagnitude > lead * lead) return;   // vanilla is not heading for the target
            Vector3 vel = Moving(target); vel.y = 0f;
            Vector3 back = pos - at; back.y = 0f;
            ItemDrop.ItemData weapon = h.GetCurrentWeapon();
            float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
            float gap = back.magnitude - target.GetRadius() - range;
            bool leaving = Vector3.Dot(vel, back) < 0f;
            point = !leaving || gap < h.m_runSpeed * .5f ? at : at + vel * InterceptTime(ai);
        }
        // An attack with a minimum range that the target is too close for.
        private static ItemDrop.ItemData RunUpAttack(Humanoid h, float dist)
        {
            foreach (ItemDrop.ItemData item in h.GetInventory().GetAllItems())
            {
                ItemDrop.ItemData.SharedData d = item.m_shared;
                if (item.IsWeapon() && d.m_aiAttackRangeMin > 0f && dist < d.m_aiAttackRangeMin && d.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy) return item;
            }
            return null;
        }
        // Too close for a run-up attack: back off to its range first.
        private bool TryRunUp(MonsterAI ai, Behavior b, Individual p, Character target, float now)
        {
            if (!(b.Character is Humanoid h) || b.Maneuver != Move.None || b.Action == Posture.Retreat || h.InAttack() || Instance._behaviour.Value <= 0f) return false;
            Vector3 to = target.transform.position - h.transform.position; to.y = 0f;
            float dist = to.magnitude - target.GetRadius();
            ItemDrop.ItemData item = RunUpAttack(h, dist);
            if (item == null || Roll(p, ++b.Decisions) >= .35f + .6f * Wits(p)) return false;
            ItemDrop.ItemData.SharedData d = item.m_shared;
            b.HoldDir = to.sqrMagnitude > .0001f ? -to.normalized : -h.transform.forward;
            b.HoldDist = .5f * (d.m_aiAttackRangeMin + d.m_aiAttackRange) + target.GetRadius();
            float time = (b.HoldDist - dist) / Mathf.Max(.5f, h.m_runSpeed) + 180f / Mathf.Max(30f, h.m_turnSpeed);
            StartManeuver(ai, b, p, Move.Hold, target, to, time, "run-up");
            return true;
        }
        // Out of the target's view: come round to where it can see the attack coming.
        private bool TryFront(MonsterAI ai, Behavior b, Individual p, Character target)
        {
            if (b.Maneuver != Move.None || b.Action == Posture.Retreat || b.Character.InAttack() || KeepsCircling(p) || Instance._behaviour.Value <= 0f) return false;
            Vector3 from = b.Character.transform.position - target.transform.position; from.y = 0f;
            Vector3 facing = target.transform.forward; facing.y = 0f;
            if (from.sqrMagnitude < .0001f || facing.sqrMagnitude < .0001f) return false;
            float angle = Vector3.SignedAngle(facing, from, Vector3.up);
            if (Mathf.Abs(angle) < FrontHalfArc()) return false;
            if (Roll(p, ++b.Decisions) >= SmartChance(p) + .3f) return false;
            b.HoldDir = Quaternion.Euler(0f, Mathf.Sign(angle) * .5f * FrontHalfArc(), 0f) * facing.normalized;
            b.HoldDist = Mathf.Max(1.5f, from.magnitude);
            float time = Mathf.Abs(angle) * Mathf.Deg2Rad * b.HoldDist / Mathf.Max(.5f, b.Character.m_runSpeed);
            StartManeuver(ai, b, p, Move.Hold, target, -from, time, "to-front");
            return true;
        }
        // Half the horizontal field of view of the game camera.
        private static float FrontHalfArc()
        {
            if (s_frontHalf > 0f) return s_frontHalf;
            float fov = GameCamera.instance != null ? GameCamera.instance.m_fov : 65f;
            float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f;
            s_frontHalf = Mathf.Atan(Mathf.Tan(fov * .5f * Mathf.Deg2Rad) * aspect) * Mathf.Rad2Deg;
            return s_frontHalf;
        }
        private static bool HasTurn(MonsterAI ai, Behavior b)   // only so many of one group swing at the same target at once
        {
            float now = Time.time; if (now < b.TurnCheckedAt + .25f) return b.TurnOk;   // not every frame
            b.TurnCheckedAt = now; b.TurnOk = true;
            Character c = b.Character, target = Target(ai);
            Physical me;
            // Bosses, creatures without mates, raging ones and those that keep circling always
            // have their turn.
            if (target == null || c == null || c.IsBoss() || b.Mates <= 0 || b.Rage > .6f || !Phys.TryGetValue(c, out me) || me.Individual == null || KeepsCircling(me.Individual)) return true;
            Individual p = me.Individual; long g = GroupOf(c);
            int pressing = 0;
            Scene sc = Observe(target);
            // Counts only same-group mates that are attacking this target right now, from the
            // target's shared scene.
            for (int i = 0; i < sc.Actors.Count; i++) { Character x = sc.Actors[i]; if (x == null || x == c || !x.InAttack() || x.IsDead() || !(x.GetBaseAI() is MonsterAI o) || Target(o) != target || GroupOf(x) != g) continue; pressing++; }
            // Two attackers at once by default. Group aggression above 0.3 adds one, and high wits
            // or low nerve each take one away, with never fewer than one.
            int allowed = Mathf.Max(1, 2 + (GroupAggression(p, b) > .3f ? 1 : 0) - (Wits(p) > .65f ? 1 : 0) - (Nerve(p, b) < .3f ? 1 : 0));
            b.TurnOk = pressing < allowed; return b.TurnOk;
        }
        // A creature whose turn it is not waits just out of reach.
        private void WaitTurn(MonsterAI ai, Behavior b, Individual p)
        {
            if (b.Maneuver != Move.None || !(b.Character is Humanoid h)) return;   // one answer to the same place is enough
            Character target = Target(ai);
            if (target == null) return;
            Vector3 away = h.transform.position - target.transform.position; away.y = 0f;
            ItemDrop.ItemData weapon = h.GetCurrentWeapon();
            float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
            b.HoldDir = away.sqrMagnitude > .0001f ? away.normalized : -target.transform.forward;
            b.HoldDist = target.GetRadius() + range + .5f;
            StartManeuver(ai, b, p, Move.Hold, target, -away, 2f, "waiting-turn");
        }

        /// <summary>
        /// Binds the config and registers the synced entries with ServerSync, behind a lock entry.
        /// It keeps Individual.SpreadScale in step with the spread setting. If PatchAll throws,
        /// every patch under this Harmony id is removed, so no partial set stays active.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _enabled = Config.Bind("General", "Enabled", true, "Enable Wire's AI.");
            _individuals = Config.Bind("General", "Individual physiology and psychology", true, "Persistent individual physical attributes and tendencies for ordinary creatures. Bosses and named characters keep vanilla stats.");
            _groups = Config.Bind("General", "Faction-aware encounters", true, "Only the exact same faction supports an enemy. Players and other hostile factions are adversaries.");
            _bosses = Config.Bind("General", "Boss escalating aggression", true, "Bosses gain offensive pressure as their health falls, without random stats, speed, personality, or fear.");
            _debug = Config.Bind("Debug", "Log spawn and encounter", true, "Log every locally owned spawn, first main encounter, group changes, and boss health phases. No log polling.");
            _verbose = Config.Bind("Debug", "Verbose behaviour log", false, "Log every decision and reaction. Off: one summary line per fight.");
            _spread = Config.Bind("Tuning", "Stat spread", 1f, new ConfigDescription("How far individual stats stray from vanilla. 0 = vanilla stats.", new AcceptableValueRange<float>(0, 2)));
            _behaviour = Config.Bind("Tuning", "Behaviour strength", 1f, new ConfigDescription("How strongly personality and mood change pacing and decisions. 0 = vanilla pacing.", new AcceptableValueRange<float>(0, 2)));
            var locked = Config.Bind("General", "Lock configuration", true, "Server only: clients can't change synced settings."); Sync.AddLockingConfigEntry(locked);
            foreach (ConfigEntryBase e in new ConfigEntryBase[] { _enabled, _individuals, _groups, _bosses, _spread, _behaviour }) AddSynced(e);
            Individual.SpreadScale = _spread.Value;
            _spread.SettingChanged += (_, __) => Individual.SpreadScale = _spread.Value;
            _harmony = new Harmony(Guid);
            try { _harmony.PatchAll(typeof(WiresAIPlugin).Assembly); Logger.LogInfo("Wire's AI " + Version + " active."); }
            catch (Exception ex) { Logger.LogError("Wire's AI patches FAILED: " + ex); _harmony.UnpatchAll(_harmony.Id); }
        }
        /// <summary>
        /// Only bool and float entries are synced, and an entry of any other type is ignored.
        /// </summary>
        private static void AddSynced(ConfigEntryBase e)
        {
            if (e is ConfigEntry<bool> be) Sync.AddConfigEntry(be).SynchronizedConfig = true;
            else if (e is ConfigEntry<float> fe) Sync.AddConfigEntry(fe).SynchronizedConfig = true;
        }
        /// <summary>
        /// Removes every patch under this Harmony id and clears Instance, which makes the static
        /// helpers and patches that check Instance stop acting.
        /// </summary>
        private void OnDestroy() { if (_harmony != null) _harmony.UnpatchAll(_harmony.Id); Instance = null; }
        private bool Active { get { return _enabled.Value; } }
        internal static bool On { get { return Instance != null && Instance.Active; } }
        /// <summary>
        /// Mixes both halves of the ZDO's user id with its object id into a 32-bit seed. A result
        /// of 0 becomes 1, because 0 on the ZDO means no seed stored yet.
        /// </summary>
        private static uint SeedFromZdo(ZDO zdo)
        {
            ZDOID uid = zdo.m_uid; ulong u = (ulong)uid.UserID;
            uint h = (uint)u ^ (uint)(u >> 32) ^ uid.ID ^ 0xB5E6F703u; h ^= h >> 16; h *= 0x7FEB352Du; h ^= h >> 15; h *= 0x846CA68Bu; h ^= h >> 16;
            return h == 0u ? 1u : h;
        }
        /// <summary>
        /// Strips "(Clone)" and folds variants into one line name. "trollfrost" is tested before
        /// "troll", since every frost troll name also contains "troll". Other names are returned
        /// stripped.
        /// </summary>
        private static string SpeciesOf(Character c)
        {
            string n = c.gameObject.name;
            int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0) n = n.Substring(0, clone);
            // One stat block per creature line: every variant bears the line's name.
            if (n.IndexOf("greydwarf", StringComparison.OrdinalIgnoreCase) >= 0) return "Greydwarf";
            if (n.IndexOf("trollfrost", StringComparison.OrdinalIgnoreCase) >= 0) return "TrollFrost";
            if (n.IndexOf("troll", StringComparison.OrdinalIgnoreCase) >= 0) return "Troll";
            if (n.IndexOf("wolf", StringComparison.OrdinalIgnoreCase) >= 0) return "Wolf";
            if (n.IndexOf("skeleton", StringComparison.OrdinalIgnoreCase) >= 0) return "Skeleton";
            if (n.IndexOf("seeker", StringComparison.OrdinalIgnoreCase) >= 0) return "Seeker";
            if (n.IndexOf("fuling", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("goblin", StringComparison.OrdinalIgnoreCase) >= 0) return "Fuling";
            return n;
        }
        /// <summary>
        /// Called from Character.Awake for every creature on every client. It tags the spawn group,
        /// reads or stamps the seed, builds the Individual, caches it with the original stats,
        /// registers the RPCs, and scales body, health and senses unless the Individual is fixed.
        /// </summary>
        internal void OnSpawn(Character c)
        {
            long t0 = _debug.Value ? Stopwatch.GetTimestamp() : 0L;
            // Players and characters without an AI are skipped. Names containing "mistile" are
            // skipped below.
            if (!Active || c == null || c is Player || c.GetBaseAI() == null) return;
            bool named = c.gameObject.name.IndexOf("Kvastur", StringComparison.OrdinalIgnoreCase) >= 0 || c.gameObject.name.IndexOf("_Hildir", StringComparison.OrdinalIgnoreCase) >= 0;
            if (c.gameObject.name.IndexOf("mistile", StringComparison.OrdinalIgnoreCase) >= 0) return;
            ZNetView v = c.GetComponent<ZNetView>(); if (v == null || !v.IsValid() || v.GetZDO() == null) return;
            TagGroup(v);
            // The group is tagged before this check, so a second Awake on one object can still tag
            // a ZDO that was untagged the first time.
            if (Phys.TryGetValue(c, out _)) return;   // a second Awake on one object
            bool boss = c.IsBoss(); ZDO zdo = v.GetZDO();
            int stored = zdo.GetInt(SeedKey, 0);          // 0 = not yet stamped on this ZDO
            uint seed = stored != 0 ? unchecked((uint)stored) : SeedFromZdo(zdo);
            // The owner writes the seed as an int. Every client reads the same stored value, or,
            // before that, derives the same value from the ZDO id.
            if (stored == 0 && v.IsOwner()) zdo.Set(SeedKey, unchecked((int)seed));   // owner stamps it; every client reads the same value
            // Bosses depend on the boss setting and named characters on the individuals setting,
            // and both need a MonsterAI; they use the seedless constructor. Every other creature,
            // with individuals on, gets a seeded Individual for its star count.
            Individual p = (boss || named)
                ? (boss ? _bosses.Value : _individuals.Value) && c.GetBaseAI() is MonsterAI ? new Individual(SpeciesOf(c), IsRanged(c), IsCaster(c), boss) : null
                : _individuals.Value ? new Individual(seed, SpeciesOf(c), Mathf.Max(0, c.GetLevel() - 1), IsRanged(c), IsCaster(c)) : null;   // bosses and named characters keep their vanilla body
            var ph = new Physical(c, p, boss);
            ph.Group = zdo.GetLong(GroupKey, 0L);
            Phys.Add(c, ph);
            RegisterHitRpc(c.GetBaseAI() as MonsterAI, v);
            if (p != null && !p.Fixed)
            {
                // Axis 3 scales walk and run speed together, and axis 4 scales turn speed.
                c.m_walkSpeed *= p.Axis[3]; c.m_runSpeed *= p.Axis[3]; c.m_turnSpeed *= p.Axis[4];
                // Scale comes from the saved original, so applying it again never compounds.
                c.transform.localScale = ph.OriginalScale * p.Size;    // collider reach follows the body
                ApplyHealth(c, ph, v); ApplySenses(c, ph);
            }
            if (_debug.Value && v.IsOwner()) Logger.LogInfo("[WAI spawn] initCpuMs=" + ((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency).ToString("F3", CultureInfo.InvariantCulture) + " id=" + zdo.m_uid + " prefab=" + SpeciesOf(c) + " stars=" + Mathf.Max(0, c.GetLevel() - 1) + (boss ? " BOSS: randomized physiology/personality=OFF; offensive phase=ON" : p == null ? " individual traits=OFF" : p.Fixed ? " fixed mind (named), vanilla body: " + p.Summary() : " seed=" + seed + " " + p.Summary() + " physicalColliderReach=scaled"));
        }
        /// <summary>
        /// Sets max health to base × level × axis 0 and keeps the current health fraction. For
        /// example, 100 base at level 2 with axis 1.2 gives 240, so 100 of 200 becomes 120 of 240.
        /// It skips non-owners, zero max health and changes under 0.01.
        /// </summary>
        private void ApplyHealth(Character c, Physical phys, ZNetView v, float previousFraction = -1f)
        {
            if (phys.Individual == null || phys.Individual.Fixed || !v.IsValid() || !v.IsOwner()) return;
            ZDO zdo = v.GetZDO(); if (zdo == null) return; float target = c.GetMaxHealthBase() * c.GetLevel() * phys.Individual.Axis[0], oldMax = c.GetMaxHealth(); if (oldMax <= 0f || Mathf.Abs(oldMax - target) < .01f) return;
            float h = c.GetHealth(), f = previousFraction >= 0f ? Mathf.Clamp01(previousFraction) : Mathf.Clamp01(h / oldMax); c.SetMaxHealth(target); c.SetHealth(target * f);
        }
        /// <summary>
        /// Rebuilds the Individual from the same seed for the new star count and rescales speed,
        /// turn, size and senses from the saved originals. ApplyHealth then keeps the health
        /// fraction that LevelPatch captured before the level changed.
        /// </summary>
        internal void OnLevel(Character c, float previousFraction)
        {
            if (c == null || !Phys.TryGetValue(c, out Physical phys)) return;
            int stars = Mathf.Max(0, c.GetLevel() - 1);
            if (phys.Individual != null && !phys.Individual.Fixed && phys.Individual.Stars != stars)
            {
                Individual next = new Individual(phys.Individual.Seed, phys.Individual.Species, stars, phys.Individual.Ranged, phys.Individual.Caster);
                phys.Individual = next;
                c.m_walkSpeed = phys.OriginalWalk * next.Axis[3]; c.m_runSpeed = phys.OriginalRun * next.Axis[3]; c.m_turnSpeed = phys.OriginalTurn * next.Axis[4];
                c.transform.localScale = phys.OriginalScale * next.Size; ApplySenses(c, phys);
                ZNetView v = c.GetComponent<ZNetView>();
                if (_debug.Value && v != null && v.IsValid() && v.IsOwner()) Logger.LogInfo("[WAI level] id=" + v.GetZDO().m_uid + " stars=" + stars + " seed=" + next.Seed + " " + next.Summary());
            }
            ApplyHealth(c, phys, c.GetComponent<ZNetView>(), previousFraction);
        }
        /// <summary>
        /// Creates the Behavior on first use, capturing the vanilla timings at that moment.
        /// </summary>
        private static Behavior Brain(MonsterAI ai)
        {
            if (!Brains.TryGetValue(ai, out Behavior b)) Brains.Add(ai, b = new Behavior(ai));
            return b;
        }
        /// <summary>
        /// Rescans only when the cache is older than 1.25 s or the target has moved 3 m or more, so
        /// a pack refreshing against one target shares a single scan.
        /// </summary>
        private static Scene Observe(Character target)
        {
            if (!Scenes.TryGetValue(target, out Scene s)) Scenes.Add(target, s = new Scene());
            Vector3 at = target.transform.position; float now = Time.time;
            if (s.Expires > now && (s.Position - at).sqrMagnitude < 9f) return s;
            s.Expires = now + 1.25f; s.Position = at; s.Actors.Clear();
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsDead()) continue;
                if ((c.transform.position - at).sqrMagnitude >= ScanRadiusSq) continue;
                s.Actors.Add(c);
            }
            return s;
        }
        /// <summary>
        /// For example, a level 3 ally for a level 1 creature gives sqrt 3 ≈ 1.73; at half health,
        /// 0.65; at 18 m the divisor is 2. That totals about 0.56.
        /// </summary>
        private static float Power(Character c, Character self, float distanceSq)
        {
            float difference = Mathf.Clamp(Mathf.Sqrt((float)Mathf.Max(1, c.GetLevel()) / Mathf.Max(1, self.GetLevel())), .5f, 2.2f);
            float health = .3f + .7f * Mathf.Clamp01(c.GetHealthPercentage());
            // Nearer ones weigh more.
            return difference * health / (1f + distanceSq / 324f);
        }
        /// <summary>
        /// Ends any maneuver or retreat and puts back the vanilla circle, attack and intercept
        /// values. After logging the fight summary, it clears counts, holds and timing flags so the
        /// next encounter starts fresh.
        /// </summary>
        private static void Restore(MonsterAI ai, Behavior b)
        {
            if (ai == null) return;
            StopManeuver(b); ai.m_circleTargetInterval = b.CircleInterval; ai.m_circleTargetDuration = b.CircleDuration;
            ai.m_minAttackInterval = b.AttackInterval; StopRetreat(ai, b);
            InterceptTime(ai) = b.Intercept;
            if (b.HasEncounter && Instance != null && Instance._debug.Value && b.View != null && b.View.IsValid()) Instance.Logger.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "[WAI fight] {0} id={1} {2:0}s commit={3} probe={4} hesitate={5} retreat={6} maneuver={9} leader={7} hp={8:0%}", b.Character != null ? b.Character.name : "?",
                b.View.GetZDO().m_uid, Time.time - b.EncounterStart, b.Counts[(int)Posture.Commit], b.Counts[(int)Posture.Probe], b.Counts[(int)Posture.Hesitate],
                b.Counts[(int)Posture.Retreat], b.Leader == null ? "-" : b.Leader == b.Character ? "self" : b.Leader.name, b.Character != null ? b.Character.GetHealthPercentage() : 0f, b.Counts[(int)Posture.Vanilla]));
            Array.Clear(b.Counts, 0, b.Counts.Length); b.SeenParries = b.SeenRolls = b.SeenBlocks = 0; b.HoldUntil = 0f; b.DelayDecided = b.TimingDecided = false;
            b.Action = Posture.Vanilla; b.NextDecisionAt = 0f; b.HasEncounter = false; b.Allies = b.Enemies = -1;
        }
        /// <summary>
        /// Entry point from FindEnemy (a found enemy, no damage), OnDamaged (the attacker and
        /// damage) and RegisterPlayerHit. On the owner it ends expired states, picks the target,
        /// measures the balance of power and pack mood, and rebuilds the vanilla timings. Then it
        /// runs the boss or individual decision logic.
        /// </summary>
        internal void Refresh(MonsterAI ai, Character candidate, float incomingDamage)
        {
            if (ai == null || !Active) return;
            Behavior b = Brain(ai); Character c = b.Character; ZNetView v = b.View;
            // Arcing is decided before the flyer check below, because flyers are restored here and
            // never reach the later logic.
            if (c != null && v != null && v.IsValid() && v.IsOwner()) DecideArc(ai, b);   // flyer, Behaviour on: arc the flight path
            if (c == null || v == null || !v.IsValid() || !v.IsOwner() || c.IsDead() || c.GetHealth() <= 0f
                || (!c.IsBoss() && (c.IsFlying() || ai.m_randomFly || ai.m_serpentMovement)))
            { Restore(ai, b); return; }
            float now = Time.time;
            if (b.Maneuver != Move.None && now >= b.ManeuverUntil) StopManeuver(b);
            if (b.Retreating && now >= b.RetreatUntil) CompleteRetreat(ai);
            // Reapplies health scaling each time, which also catches a max health reset elsewhere.
            if (!c.IsBoss() && Phys.TryGetValue(c, out Physical ph)) ApplyHealth(c, ph, v);
            Individual p = Phys.TryGetValue(c, out Physical mine) ? mine.Individual : null;
            // A hit may switch the target to the attacker.
            if (incomingDamage > 0f && p != null && candidate != null && candidate != Target(ai) && BaseAI.IsEnemy(c, candidate))
                if (Roll(p, ++b.Decisions) < p.Retaliation) Target(ai) = candidate;
            // A hit is planned against the attacker only when it is now the target, or there is none.
            Character target = candidate != null && BaseAI.IsEnemy(c, candidate) && (incomingDamage <= 0f || Target(ai) == null) ? candidate : Target(ai);
            // No living enemy to plan against means the fight is over, and everything goes back to
            // vanilla.
            if (target == null || target.IsDead() || !BaseAI.IsEnemy(c, target)) { Restore(ai, b); return; }
            UpdateOverpower(b, c, target);
            b.Decay(now);
            if (!b.HasEncounter) b.EncounterStart = now;
            if (target.IsBlocking()) b.SeenBlocks++;
            if (incomingDamage > 0f && !c.IsBoss())
            {
                // For example, 20 damage to a creature with 100 max health adds 0.52 rage and 0.12
                // fear.
                float damaged = incomingDamage / Mathf.Max(1f, c.GetMaxHealth());
                b.Rage = Mathf.Clamp01(b.Rage + damaged * 2.6f); b.Fear = Mathf.Clamp01(b.Fear + damaged * .6f);
                b.Confidence *= .94f; b.NextDecisionAt = 0f;
                b.DecisionReason = "hurt-by-enemy";
                if (_verbose.Value) Logger.LogInfo(string.Format(CultureInfo.InvariantCulture, "[WAI reaction] id={0} incomingDamage={1:F1} rage={2:F2} fear={3:F2} confidence={4:F2}", v.GetZDO().m_uid, incomingDamage, b.Rage, b.Fear, b.Confidence));
            }
            // Positive when my side, counting me, outweighs theirs.
            int allies = 1, enemies = 0; float advantage = 1f, enemyPower = 0f;
            long myGroup = GroupOf(c); Character leaderCandidate = c; float leaderScore = LeaderScore(p); float groupCourage = 0f, groupAggression = 0f; int memberCount = 0;
            b.PackRetreating = b.PackCommitting = b.PackFlanking = b.MatesNearTarget = 0;
            Vector3 matesAt = Vector3.zero;
            b.Committers = 0;   // refreshed in the scene scan below
            if (_groups.Value)
            {
                Scene sc = Observe(target);
                Vector3 me = c.transform.position, at = target.transform.position; Character.Faction faction = c.GetFaction(); bool tamed = c.IsTamed();
                for (int i = 0; i < sc.Actors.Count; i++)
                {
                    Character x = sc.Actors[i]; if (x == null || x == c) continue;
                    // The scene is centred on the target, so distance is checked again from this
                    // creature before it counts anyone.
                    float d2 = (x.transform.position - me).sqrMagnitude; if (d2 > ScanRadiusSq || x.IsDead()) continue;
                    // Same faction and same tamed state, and not hostile: an ally.
                    if (x.GetFaction() == faction && x.IsTamed() == tamed && !BaseAI.IsEnemy(c, x))
                    { allies++; advantage += Power(x, c, d2);
                        // Only my own group's members shape the pack's mood and leader.
                        if (GroupOf(x) == myGroup)
                        {
                            Individual xi = Phys.TryGetValue(x, out Physical xp) ? xp.Individual : null; float candidateScore = LeaderScore(xi);
                          if (xi != null) { groupCourage += xi.Courage; groupAggression += xi.Aggression; memberCount++; }
                          // The boldest and most seasoned leads.
                          if (candidateScore > leaderScore) { leaderScore = candidateScore; leaderCandidate = x; }
                            if (x.GetBaseAI() is MonsterAI ally && Brains.TryGetValue(ally, out Behavior m))
                            {
                                if (m.Action == Posture.Commit && Target(ally) == target) b.Committers++;
                                if (m.Maneuver == Move.Flank || m.Maneuver == Move.Pincer) b.PackFlanking++;
                                if ((x.transform.position - at).sqrMagnitude < 36f) { b.MatesNearTarget++; matesAt += x.transform.position; }
                                if (m.Action == Posture.Retreat) b.PackRetreating++;
                                else if (m.Action == Posture.Commit) b.PackCommitting++;
                            }
                        }
                    }
                    else if (BaseAI.IsEnemy(c, x)) { enemies++; enemyPower += Power(x, c, d2); }
                }
                // If no enemy turned up in the scan, one enemy of power 1 is assumed, as without
                // group awareness.
                if (enemies == 0) { enemies = 1; enemyPower = 1f; }
            }
            else { enemies = 1; enemyPower = 1f; }   // no group awareness: vanilla judgement, nothing else changes
            // For example, allied power 2.5 against 1 gives tanh(1.5 / 3.5) ≈ 0.40. One against
            // one is exactly 0.
            float evidence = allies == 1 && enemies == 1 ? 0f : (float)Math.Tanh((advantage - enemyPower) / Mathf.Max(1f, advantage + enemyPower));
            // Start every decision from the configured vanilla timings, so a quick vanilla creature stays quick.
            float drive = 0f, interval = b.CircleInterval, dur = b.CircleDuration, attack = b.AttackInterval;
            int bossPhase = -1;
            b.Leader = leaderCandidate; b.PackCourage = memberCount > 0 ? groupCourage / memberCount : 0f; b.PackAggression = memberCount > 0 ? groupAggression / memberCount : 0f; b.Mates = memberCount;
            if (b.MatesNearTarget > 0) b.MatesCentroid = matesAt / b.MatesNearTarget;
            if (c.IsBoss())
            {
                if (!_bosses.Value) { Restore(ai, b); return; }
                // Phase by how wounded the boss is.
                float wounded = Mathf.Clamp01(1f - c.GetHealthPercentage());
                // Phase 1 starts at 25% of health lost, then 2 at 50%, 3 at 75% and 4 at 90%.
                bossPhase = wounded >= .9f ? 4 : wounded >= .75f ? 3 : wounded >= .5f ? 2 : wounded >= .25f ? 1 : 0;
                // Pressure builds when it has not hit anyone for a while.
                float breather = Mathf.Clamp01((now - Mathf.Max(b.LastPlayerHit, b.EncounterStart) - 15f) / 30f);
                // More foes push it harder.
                float escalation = Mathf.Pow(wounded, 1.35f) + .11f * b.Confidence + .3f * Mathf.Clamp01((enemies - 1f) / 3f) + .35f * breather;
                // A hit of 8% or more of max health damps escalation to 35% for 2.5 s.
                if (incomingDamage >= .08f * c.GetMaxHealth()) b.BreatherUntil = now + 2.5f;   // took a real hit: a breather of its own
                if (now < b.BreatherUntil) escalation *= .35f;
                escalation = Mathf.Max(0f, escalation - .15f * b.Fear) * _behaviour.Value;
                b.Escalation = Mathf.Clamp01(escalation);
                // Worked example: escalation 0.5 makes the circling interval ×1.475, its duration ×0.66
                // and the attack interval ×0.8.
                interval *= 1f + .95f * escalation; dur *= Mathf.Max(.2f, 1f - .68f * escalation); attack *= Mathf.Max(.55f, 1f - .4f * escalation);
                // Eases in from 85% to 90% of health lost.
                float lastStretch = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.85f, .9f, wounded));   // the last stretch: circling comes less often and shorter
                interval *= 1f + .5f * lastStretch; dur *= 1f - .75f * lastStretch;
            }
            else
            {
                float agg = p?.Aggression ?? 0f, courage = p?.Courage ?? 0f, tactics = p?.Tactics ?? 0f, retaliation = p?.Retaliation ?? 0f, cohesion = p?.Cohesion ?? 0f, species = p != null ? p.SpeciesGroupFactor : 1f, fearSense = p != null ? p.FearSensitivity : 1f;
                float effectiveEvidence = Mathf.Clamp(evidence * (.75f + .22f * cohesion) * species, -1f, 1f);
                float provoked = b.Rage * (.55f + .45f * Mathf.Max(0f, retaliation + .5f)), frightened = b.Fear * fearSense * (1f - .25f * courage);
                drive = .52f * agg + .24f * tactics + 0.5f * effectiveEvidence + .35f * provoked - .15f * frightened;
                if (leaderCandidate != c && leaderCandidate != null) drive += .12f * Mathf.Min(1f, species);   // following a leader
                Vector3 targetVelocity = Moving(target); targetVelocity.y = 0; Vector3 toTarget = target.transform.position - c.transform.position; toTarget.y = 0;
                // The target moving away faster than 2 m/s raises drive and eases fear. A hit
                // taken during such a chase also raises drive and sets PushNext, which
                // ChoosePosture then turns into commit evidence.
                if (Vector3.Dot(targetVelocity, toTarget.normalized) > 2f) { drive += .15f + .15f * Mathf.Clamp01(agg + .5f); b.Fear *= .85f; if (incomingDamage > 0f) { drive += .25f; b.PushNext = true; } }   // the target is getting away: press harder
                drive *= _behaviour.Value;
                float tempo = p == null ? 1f : p.Axis[2];   // the individual's attack tempo
                // For example, tempo 1, drive 0.5, confidence 0.5 and a target at half health
                // divide the attack interval by 1.195, so 2 s becomes about 1.67 s.
                attack /= Mathf.Clamp(tempo + .16f * drive + .14f * b.Confidence + .09f * (1f - target.GetHealthPercentage()), .55f, 1.45f);
                interval *= Mathf.Clamp(1f + .42f * drive + .18f * effectiveEvidence, .55f, 1.6f);
                dur *= Mathf.Clamp(1f - .33f * drive + .12f * tactics, .58f, 1.55f);
            }
            ai.m_minAttackInterval = Mathf.Max(0f, attack);
            // While a maneuver runs, StartManeuver owns the circle timings, so they are left
            // alone.
            if (b.Maneuver == Move.None) { ai.m_circleTargetInterval = Mathf.Max(0f, interval); ai.m_circleTargetDuration = Mathf.Max(0f, dur); }
            if (p != null) b.CirclePreTurn = Roll(p, ++b.Decisions) < SmartChance(p);
            if (c.IsBoss() && p != null)
            {
                if (!c.IsFlying() && !ai.m_randomFly && !ai.m_serpentMovement)
                { if (b.Escalation > .5f && b.Maneuver == Move.None) ai.m_circleTargetInterval = 0f; ChooseManeuver(ai, b, target, p, now); if (b.Escalation > .5f) TryFront(ai, b, p, target); }
            }
            else if (!c.IsBoss() && p != null)
            {
                if (p.Fixed || _individuals.Value)
                {
                    ChoosePosture(ai, b, target, p, drive, Mathf.Clamp(evidence, -1f, 1f), now);
                    Search(ai, b, p, target); StuckCheck(ai, b, p, target, now);
                    if (b.Maneuver == Move.None)
                    {
                        ApplyPosture(ai, b);
                        // A committed or vanilla creature that does not keep circling gets a
                        // circle interval of 0. A probing one may have a pause that has run long
                        // cut short, on a chance that rises with aggression.
                        if (!KeepsCircling(p) && b.Action != Posture.Probe && b.Action != Posture.Hesitate && _behaviour.Value > .0f) ai.m_circleTargetInterval = 0f;
                        // A pause that has run long may be cut short.
                        else if (b.Action != Posture.Hesitate && PauseTimer(ai) > ai.m_circleTargetInterval + .5f * ai.m_circleTargetDuration
                                 && Roll(p, ++b.Decisions) < .3f + .4f * Mathf.Clamp01(p.Aggression + .5f)) PauseTimer(ai) = 0f;
                    }
                    ItemDrop.ItemData ready = b.Action != Posture.Retreat ? ReadyAttack(ai, b, false) : null;
                    bool hadAttack = ready != null;
                    if (ready != null) Ready(ai, b, ready);
                    // When no attack is ready, it tries a run-up first. Failing that, it plans a
                    // maneuver or a move to the front at most once every two seconds.
                    if (!hadAttack && now >= b.NextTactics && !TryRunUp(ai, b, p, target, now)) { b.NextTactics = now + 2f; ChooseManeuver(ai, b, target, p, now); TryFront(ai, b, p, target); }   // a fresh plan at most every two seconds
                }
            }
            if (Instance._verbose.Value) { if (!b.HasEncounter || bossPhase != b.Phase || (allies != b.Allies || enemies != b.Enemies) && now - b.LastLogTime > 8f) { Logger.LogInfo(string.Format(CultureInfo.InvariantCulture, "[WAI encounter] {0} id={1} target={2} allies={3} adversaries={4} powerBalance={5:+0.00;-0.00;0} hp={6:0%} bossPhase={7} attackDelay={8:0.000}s (vanilla={9:0.000}) circle={10:0.000}/{11:0.000} rage={12:0.00} fear={13:0.00}",
                b.Character.name, v.GetZDO().m_uid, target.name, allies, enemies, evidence, b.Character.GetHealthPercentage(), bossPhase, ai.m_minAttackInterval, b.AttackInterval, ai.m_circleTargetInterval, ai.m_circleTargetDuration, b.Rage, b.Fear)); b.LastLogTime = now; } }
            // Stored after the log check, so the next Refresh compares against this call's values.
            b.HasEncounter = true; b.Allies = allies; b.Enemies = enemies; b.Phase = bossPhase;
        }
        // Nearby creatures of the dead one's faction react to the loss; losing the leader hits harder.
        internal void OnAllyDeath(Character dead)
        {
            if (!Active || dead == null || dead is Player) return;
            List<Character> all = Character.GetAllCharacters();
            Vector3 at = dead.transform.position;
            Character.Faction faction = dead.GetFaction();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i]; if (c == null || c == dead) continue;
                if ((c.transform.position - at).sqrMagnitude > ScanRadiusSq || c.GetFaction() != faction || c.IsDead() || c.IsBoss() || c.IsTamed()) continue;   // same faction only
                if (!(c.GetBaseAI() is MonsterAI ai) || !Brains.TryGetValue(ai, out Behavior b) || !Phys.TryGetValue(c, out Physical ph) || ph.Individual == null) continue;
                if (b.View == null || !b.View.IsOwner()) continue;
                b.Decay(Time.time);
                Individual p = ph.Individual;
                b.Rage = Mathf.Clamp01(b.Rage + .32f * p.LossRageBias * Mathf.Max(.1f, .75f + .45f * p.Retaliation));
                b.Fear = Mathf.Clamp01(b.Fear + .08f * p.FearSensitivity * Mathf.Max(.1f, .85f - .45f * p.Courage));
                b.NextDecisionAt = 0f; b.DecisionReason = "ally-killed";
                if (b.Leader == dead && GroupOf(c) == GroupOf(dead))
                {
                    b.Fear = Mathf.Clamp01(b.Fear + .15f * Mathf.Clamp01(p.SpeciesGroupFactor - .4f));
                    b.Confidence *= .75f; b.DecisionReason = "leader-killed";
                }
                if (_verbose.Value) Logger.LogInfo(string.Format(CultureInfo.InvariantCulture, "[WAI reaction] id={0} allyKilled={1} rage={2:F2} fear={3:F2} confidence={4:F2}", b.View.GetZDO().m_uid, dead.name, b.Rage, b.Fear, b.Confidence));
            }
        }
        /// <summary>
        /// Runs on the victim's owner in the RPC_Damage prefix. It replaces the hit with a clone
        /// scaled by the attacker's damage axis, so bosses and fixed individuals deal vanilla
        /// damage.
        /// </summary>
        internal void ScaleIncomingHit(Character victim, ref HitData hit)
        {
            if (!Active || !_individuals.Value || hit == null || victim == null) return;
            ZNetView v = victim.GetComponent<ZNetView>(); if (v == null || !v.IsValid() || !v.IsOwner()) return;   // the victim's owner scales the hit
            Character attacker = hit.GetAttacker(); if (attacker == null || attacker.IsBoss()) return;
            Physical ph; if (!Phys.TryGetValue(attacker, out ph) || ph.Individual == null || ph.Individual.Fixed) return;
            hit = hit.Clone(); hit.ApplyModifier(ph.Individual.Axis[1]); hit.m_damage.m_damage *= ph.Individual.Axis[1];
        }
        /// <summary>
        /// Multiplies by axis 5 and divides by axis 0, the same factor ApplyHealth puts on max
        /// health.
        /// </summary>
        internal void StaggerThreshold(Character c, ref float value)
        {
            Physical p;
            if (!Active || !_individuals.Value || c == null || !Phys.TryGetValue(c, out p) || p.Individual == null) return;
            value *= p.Individual.Axis[5] / p.Individual.Axis[0];
        }
        // My effective advantage over the target in this encounter: time to win, body size, and breaking its block.
        private static void UpdateOverpower(Behavior b, Character self, Character target)
        {
            float o = 0f; b.BreaksBlock = false;
            bool armed = HitDamage(self, out HitData.DamageTypes dmg);
            if (armed && HitDamage(target, out HitData.DamageTypes theirs))   // time to win: my damage against their health, theirs against mine
            {
                // HitDamage returns true only for a positive total, so neither division can be by
                // zero.
                float hitsToWin = Mathf.Max(1, target.GetHealth()) / dmg.GetTotalDamage();
                float hitsToLose = Mathf.Max(1, self.GetHealth()) / theirs.GetTotalDamage();
                o += Mathf.Max(0f, .55f * (float)Math.Tanh(Mathf.Log(hitsToLose / hitsToWin) / 1.5f));
            }
            o += .25f * Mathf.Clamp(Mathf.Log(Mathf.Max(.05f, BodyRadius(self)) / Mathf.Max(.05f, BodyRadius(target)), 2f) / 2f, -1f, 1f);   // body size
            float power = BlockPower(target);
            if (armed && power > 0f && target.m_staggerDamageFactor > 0f)   // does a hit on the block stagger it
            {
                HitData.DamageTypes d = dmg; d.ApplyArmor(power);
                // Reduces the damage by the block power, as armour, and compares the stagger it
                // deals with the target's stagger limit.
                b.BreaksBlock = d.GetTotalStaggerDamage() >= target.GetMaxHealth() * target.m_staggerDamageFactor;
            }
            if (b.BreaksBlock) o += .2f;
            b.Overpower = Mathf.Clamp(o, -1f, 1f);
        }
        /// <summary>
        /// Zero for non-humanoids, when the blocker method was not found, or when nothing is held
        /// to block.
        /// </summary>
        private static float BlockPower(Character c)
        {
            Humanoid h = c as Humanoid; if (h == null || CurrentBlocker == null) return 0f;
            ItemDrop.ItemData item = CurrentBlocker.Invoke(h, null) as ItemDrop.ItemData;
            return item == null ? 0f : item.GetBlockPower(c.GetSkillFactor(Skills.SkillType.Blocking));
        }
        /// <summary>
        /// Players and characters using the alternative status-effect scaling use their radius.
        /// Others use their radius divided by a fixed factor.
        /// </summary>
        private static float BodyRadius(Character c)
        {
            return c is Player || c.m_useAltStatusEffectScaling ? c.GetRadius():
                c.GetRadius() / 1.7320508f;
        }
        /// <summary>
        /// Takes the current weapon's damage times the attack's multiplier, floored at 0.1, and 50%
        /// more per star. It then applies the individual's damage axis. It is false for
        /// non-humanoids, when unarmed, or when the total is not positive.
        /// </summary>
        private static bool HitDamage(Character c, out HitData.DamageTypes dmg)
        {
            dmg = default(HitData.DamageTypes);
            if (!(c is Humanoid h)) return false;
            ItemDrop.ItemData item = h.GetCurrentWeapon(); if (item == null) return false;
            dmg = item.GetDamage();
            float factor = Mathf.Max(.1f, item.m_shared.m_attack.m_damageMultiplier) * (1f + .5f * Mathf.Max(0, c.GetLevel() - 1));
            if (Phys.TryGetValue(c, out Physical p) && p.Individual != null) factor *= p.Individual.Axis[1];
            dmg.Modify(factor);
            return dmg.GetTotalDamage() > 0f;
        }
        /// <summary>
        /// Flyers with an Individual whose Dimness is below 2 arc when Behaviour is on. The counter
        /// moves only when the answer changes, which keeps _arcing equal to the number of arcing
        /// creatures.
        /// </summary>
        private static void DecideArc(MonsterAI ai, Behavior b)
        {
            bool want = b.Character != null && b.Character.IsFlying() && Instance._behaviour.Value > .0f
                && Phys.TryGetValue(b.Character, out Physical fp) && fp.Individual != null && fp.Individual.Dimness < 2f;
            if (want == b.Arcing) return;
            b.Arcing = want; _arcing += want ? 1 : -1;
        }
        /// <summary>
        /// The largest bounds axis over all mesh renderers, at least 0.1 m. It is measured once per
        /// creature and cached in Behavior.BodyLength.
        /// </summary>
        private static float BodyLength(Character c)
        {
            float length = .1f; foreach (Renderer r in c.GetComponentsInChildren<Renderer>()) { if (r is SkinnedMeshRenderer || r is MeshRenderer) { Vector3 sz = r.bounds.size; length = Mathf.Max(length, Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z))); } }
            return length;   // vanilla weaving knows radius only — a long thin flyer must come around on its own arc too
        }
        /// <summary>
        /// For example, a player 30 m away means a look every 3 s. No player within 60 m counts as
        /// 999 m, so 8 s.
        /// </summary>
        private static float LookEvery(float dist)
        { return dist < 10f ? 0.5f : dist < 25f ? 1f : dist < 50f ? 3f : 8f; }
        private static void SetLookTimer(MonsterAI ai)
        {
            // Creatures far from any player look for targets less often.
            Player pl = Player.GetClosestPlayer(ai.transform.position, 60f);
            float dist = pl != null ? Vector3.Distance(pl.transform.position, ai.transform.position) : 999f;
            UpdateTargetTimer(ai) = LookEvery(dist);
        }
        // A player's horizontal velocity is smoothed, and scaled down when its direction keeps changing.
        // Vertical is preserved.
        private static Vector3 Moving(Character c)
        { if (c == null) return Vector3.zero;
            Vector3 v = c.GetVelocity();
            if (!(c is Player)) return v;
            Track tr = Tracks.GetOrCreateValue(c); int now = Time.frameCount;
            if (tr.Frame != now)
            { float t = Time.time, sampled = t - tr.At; if (tr.At < 0f || sampled > .5f) { tr.V = Vector3.zero; tr.Speed = 0f; sampled = Time.deltaTime; } float a = 1f - Mathf.Exp(-Mathf.Max(0f, sampled) / .4f); Vector3 hv = new Vector3(v.x, 0f, v.z); tr.V = Vector3.Lerp(tr.V, hv, a); tr.Speed = Mathf.Lerp(tr.Speed, hv.magnitude, a); tr.At = t; tr.Frame = now; }
            float steady = tr.Speed > .01f ? Mathf.Clamp01(tr.V.magnitude / tr.Speed) : 0f;   // 1 when moving one way, less when weaving
            Vector3 est = tr.V * (steady * steady); est.y = v.y;
            return est;
        }
        // Hit moment of an attack: measured per weapon, else the median hit event of the creature's animations.
        private static bool HitTime(Behavior b, ItemDrop.ItemData.SharedData sh, out float t)
        { if (HitDelay.TryGetValue(sh, out t)) return true;
            string key = b.Kind ?? ""; if (!KindHit.TryGetValue(key, out t)) KindHit[key] = t = FromClips(b.Character); return t > 0f; }
        /// <summary>
        /// Takes the first Hit or OnAttackTrigger event of each clip and returns the median, which
        /// is the middle entry of the sorted list (index Count / 2; the third of five, for
        /// example).
        /// </summary>
        private static float FromClips(Character c)
        { Animator a = c != null ? c.GetComponentInChildren<Animator>() : null; RuntimeAnimatorController set = a != null ? a.runtimeAnimatorController : null;
            if (set == null) return 0f; s_times.Clear();
            foreach (AnimationClip clip in set.animationClips) { if (clip == null) continue; foreach (AnimationEvent e in clip.events) if (e.functionName == "Hit" || e.functionName == "OnAttackTrigger") { s_times.Add(e.time); break; } }
            if (s_times.Count == 0) return 0f; s_times.Sort(); return s_times[s_times.Count / 2]; }
        /// <summary>
        /// Captures the original view range and angle the first time, then scales both by Sight.
        /// The angle is capped at 180°.
        /// </summary>
        private static void ApplySenses(Character c, Physical ph)
        {
            if (ph.Individual == null || ph.Individual.Fixed || !(c.GetBaseAI() is BaseAI ai)) return;
            if (ph.OriginalView <= 0f) { ph.OriginalView = ai.m_viewRange; ph.OriginalAngle = ai.m_viewAngle; }
            ai.m_viewRange = ph.OriginalView * ph.Individual.Sight;
            ai.m_viewAngle = Mathf.Min(180f, ph.OriginalAngle * ph.Individual.Sight);
        }
        // Hit by its target while unable to see it: go and look where the shot came from.
        // A clever one goes straight there; the others head roughly that way, half the distance.
        private static void ShotFromHiding(MonsterAI ai, Character attacker, bool hadTarget)
        {
            // Already busy with a target: only a clever one turns to the shot.
            if (hadTarget && (!Phys.TryGetValue(ai.GetComponent<Character>(), out Physical wp) || wp.Individual == null || !ReallyClever(wp.Individual))) return;
            if (attacker == null || Instance == null || !Instance.Active || !Brains.TryGetValue(ai, out Behavior b) || b.View == null || !b.View.IsOwner()
                || !Phys.TryGetValue(b.Character, out Physical ph) || ph.Individual == null || Target(ai) != attacker || ai.CanSeeTarget(attacker)) return;
            Individual p = ph.Individual; Vector3 from = b.Character.transform.position, at = attacker.transform.position;
            if (!ReallyClever(p))
            {
                Vector3 to = at - from; float d = to.magnitude; to.y = 0f; if (d < .1f) return;
                float bearing = 30f * (1f - Wits(p)) * (2f * Roll(p, ++b.Decisions) - 1f); at = from + Quaternion.Euler(0, bearing, 0) * to.normalized * (.5f * d);   // the duller, the wider the error
            }
            LastKnown(ai) = at; BeenAtLast(ai) = false;
            b.Searching = true;
        }
        /// <summary>
        /// An attacking target is always an opening. Otherwise it turns the target's facing by this
        /// swing's judgement error and by how far the target will turn before the hit lands, and
        /// checks whether the creature then falls outside the front half-arc.
        /// </summary>
        private static bool GoodOpening(Behavior b, Character target)
        {
            if (target == null || b.Character == null) return false;
            if (target.InAttack()) return true;   // striking away from you, for as long as the swing lasts
            Vector3 from = b.Character.transform.position - target.transform.position; from.y = 0;
            Vector3 facing = target.transform.forward; facing.y = 0;
            if (from.sqrMagnitude < .0001f || facing.sqrMagnitude < .0001f) return false;   // no facing, no opening
            float halfArc = FrontHalfArc(), swing = b.Character is Humanoid hum && hum.GetCurrentWeapon() is ItemDrop.ItemData w && HitTime(b, w.m_shared, out float hit) ? b.TurnRate * hit : 0f;
            return Vector3.Angle(Quaternion.Euler(0, b.JudgeErr * halfArc + swing, 0) * facing, from) > halfArc;   // outside the target's view by the time the hit lands
        }
        /// <summary>
        /// Samples more than 0.25 s apart give a turn rate of 0, so a stale sample never yields a
        /// huge rate.
        /// </summary>
        private static void WatchTurn(Behavior b, Character target, float now)
        {
            Vector3 fwd = target.transform.forward; fwd.y = 0;
            float dt = now - b.LastFwdAt;
            b.TurnRate = b.LastFwdAt > 0f && dt > 0f && dt < .25f && fwd.sqrMagnitude > .0001f ? Vector3.SignedAngle(b.LastFwd, fwd, Vector3.up) / dt : 0f;
            b.LastFwd = fwd; b.LastFwdAt = now;
        }
        // A new judgement error for the next swing: normally distributed, narrower with better wits.
        private static void NewJudgement(Behavior b, Individual p)
        {
            float u1 = Mathf.Max(1e-6f, Roll(p, ++b.Decisions)), u2 = Roll(p, ++b.Decisions);
            float z = Mathf.Sqrt(-2f * Mathf.Log(u1)) * Mathf.Cos(2f * Mathf.PI * u2);
            b.JudgeErr = z * Mathf.Lerp(0.07f, 0.03f, Wits(p));
        }

        /// <summary>
        /// On the owner, marks the start of every successful monster swing. Later patches match
        /// Landed, HitTimed and the learning against this record.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class ChainSwingStart
        {
            private static void Postfix(Humanoid __instance, bool __result)
            {
                if (!__result || __instance.IsPlayer() || Instance == null || !Instance.Active || !(__instance.GetBaseAI() is MonsterAI ai)
                    || !Brains.TryGetValue(ai, out Behavior b) || b.View == null || !b.View.IsOwner()) return;
                ChainState s = ChainStates.GetOrCreateValue(ai);
                s.Swing = __instance.GetCurrentWeapon(); s.Landed = false; s.Swinging = true; s.SwingStart = Time.time; s.HitTimed = false;
            }
        }
        /// <summary>
        /// Sets Landed only while the attacker's swing is open, and never for damage the attacker
        /// deals to itself.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class ChainSwingLanded
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || !(hit.GetAttacker() is Humanoid h) || h.IsPlayer() || h == __instance || !(h.GetBaseAI() is MonsterAI ai)
                    || !ChainStates.TryGetValue(ai, out ChainState s) || !s.Swinging) return;
                // Only a hit on an enemy counts as landing, and a blocked one is a miss (LearnMiss).
                // Friendly fire does not teach the move.
                if (ai.IsEnemy(__instance) && !__instance.IsBlocking()) s.Landed = true;
            }
        }
        /// <summary>
        /// Attack.Stop is reached directly when an attack is cut short, and then the chain ends
        /// along with any step. When StopThenChain calls Stop, FinishSwing has already run, so this
        /// prefix finds nothing open.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "Stop")]
        private static class ChainSwingDone
        {
            private static void Prefix(Attack __instance)
            {
                if (FinishSwing(__instance, out Humanoid h, out MonsterAI ai, out ChainState s)) { s.Left = -1; EndStep(ai); }   // cut short: no chain
            }
        }
        // The attack's own end calls StopThenChain instead of Stop, so the chain continues from there.
        [HarmonyPatch(typeof(Attack), "Update")]
        private static class ChainUpdateDone
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                MethodInfo stop = AccessTools.Method(typeof(Attack), "Stop");
                int at = -1;
                for (int i = 0; i < code.Count; i++)
                {
                    if (!code[i].Calls(stop)) continue;
                    if (at >= 0) return code;   // more than one call: leave the method alone
                    at = i;
                }
                if (at >= 0) { code[at].opcode = OpCodes.Call; code[at].operand = AccessTools.Method(typeof(ChainUpdateDone), "StopThenChain"); }
                return code;
            }
            /// <summary>
            /// FinishSwing runs before Stop so learning happens once. The chain continues only if
            /// the creature is alive and Stop did not open a new swing.
            /// </summary>
            private static void StopThenChain(Attack attack)
            {
                bool finished = FinishSwing(attack, out Humanoid h, out MonsterAI ai, out ChainState s);
                attack.Stop();
                if (finished && h != null && !h.IsDead() && h.GetHealth() > 0f && !s.Swinging) Instance?.ContinueChain(ai, h, s);
            }
        }
        /// <summary>
        /// StopMoving serves as a hook for each time the AI stands still. It fires Arrived on the
        /// first stop after moving and samples the target's turning. While a step is due, it moves
        /// the creature along the step direction instead of stopping.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "StopMoving")]
        private static class ChainStep
        {
            private static bool Prefix(BaseAI __instance)
            {
                if ((object)s_stepMove == __instance) return true;   // our own step move
                if (!(__instance is MonsterAI ai) || !Brains.TryGetValue(ai, out Behavior b)) return true;
                float now = Time.time;
                if (now - b.LastStop > .5f) Arrived(ai, b);   // just came to a stop
                b.LastStop = now;
                Character target = Target(ai);
                if (target != null) WatchTurn(b, target, now);
                if (_stepping <= 0 || !ChainStates.TryGetValue(ai, out ChainState s) || !s.Stepping) return true;
                if (Time.time < s.StepUntil && !ai.GetComponent<Character>().IsDead())
                {
                    BaseAI outer = s_stepMove; s_stepMove = ai;
                    try { ai.MoveTowards(s.StepDir, s.StepRun); } finally { s_stepMove = outer; }
                    return false;
                }
                s.Stepping = false; _stepping--;
                return true;
            }
        }
        /// <summary>
        /// On the player's owner, takes the player's health before and after RPC_Damage. If an
        /// untamed monster caused more than 0.01 health loss, it sends the difference to that
        /// monster's owner by RPC.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class PlayerDamageConfidence
        {
            private static void Prefix(Character __instance, out float __state)
            {
                ZNetView v = __instance is Player ? __instance.GetComponent<ZNetView>() : null;
                __state = v != null && v.IsValid() && v.IsOwner() ? __instance.GetHealth() : -1f;
            }
            private static void Postfix(Character __instance, HitData hit, float __state)
            {
                if (Instance == null || !Instance.Active || __state < 0f || !(__instance is Player) || hit == null) return;
                float damage = __state - __instance.GetHealth();
                if (damage <= .01f) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null || !(attacker.GetBaseAI() is MonsterAI)) return;
                ZNetView view = attacker.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && !attacker.IsTamed()) view.InvokeRPC("WAI_PlayerHit_v1", damage);
            }
        }
        /// <summary>
        /// All spawns from one SpawnData in the same frame share a group, salted by the frame
        /// number. A new frame or different spawn data starts a new group.
        /// </summary>
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static class SystemSpawnGroup
        {
            private static void Prefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint)
            {
                if (Time.frameCount != _sysFrame || (object)critter != _sysData)
                {
                    _sysFrame = Time.frameCount; _sysData = critter;
                    _sysGroup = GroupHash(spawnPoint, Time.frameCount);
                }
                _pendingGroup = _sysGroup;
            }
            private static void Postfix() { _pendingGroup = 0L; }
        }
        /// <summary>
        /// Every SpawnOne from one area uses the same salt and position, so everything the area
        /// spawns shares a group.
        /// </summary>
        [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
        private static class AreaSpawnGroup
        {
            private static void Prefix(SpawnArea __instance) { _pendingGroup = GroupHash(__instance.transform.position, 7L); }
            private static void Postfix() { _pendingGroup = 0L; }
        }
        /// <summary>
        /// The salt of 13 keeps these groups apart from spawn-area groups at the same rounded
        /// coordinates.
        /// </summary>
        [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
        private static class CreatureSpawnGroup
        {
            /// <summary>
            /// Positions are divided by 24 before rounding, so spawners in the same 24 m cell share
            /// a group. For example, x = 90 and x = 100 both round to 4 (3.75 and 4.17), while
            /// x = 110 rounds to 5 (4.58).
            /// </summary>
            private static void Prefix(CreatureSpawner __instance) { _pendingGroup = GroupHash(__instance.transform.position / 24f, 13L); }
            private static void Postfix() { _pendingGroup = 0L; }
        }
        /// <summary>
        /// During a scripted retreat toward an ally, it replaces the flee-from point with the
        /// creature's position mirrored away from the ally. An expired retreat is completed here.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "Flee")]
        private static class RegroupFlee
        {
            private static void Prefix(BaseAI __instance, ref Vector3 from)
            {
                if (_retreating <= 0 || !(__instance is MonsterAI ai) || !Brains.TryGetValue(ai, out Behavior b) || !b.Retreating) return;
                if (Time.time >= b.RetreatUntil) { Instance?.CompleteRetreat(ai); return; }
                Character ally = b.RegroupAlly;
                if (ally == null || ally.IsDead()) return;
                Vector3 pos = ai.transform.position;
                from = pos + (pos - ally.transform.position);
            }
        }
        /// <summary>
        /// Without a maneuver, it straightens the chase and may swing early. During a maneuver, it
        /// redirects the movement to the maneuver point at a run. A ready attack ends the maneuver
        /// when that is allowed, and an expired one ends here.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "MoveTo")]
        private static class ManeuverMove
        {
            private static void Prefix(BaseAI __instance, ref Vector3 point, ref bool run)
            {
                if (!(__instance is MonsterAI ai) || Target(ai) == null || !Brains.TryGetValue(ai, out Behavior b)) return;
                if (b.Maneuver == Move.None) { Straight(ai, b, ref point); Anticipate(ai, b); return; }
                if (Time.time >= b.ManeuverUntil) { StopManeuver(b); return; }
                if (b.BreaksForAttack)
                {
                    ItemDrop.ItemData item = ReadyAttack(ai, b, b.PreTurn);
                    if (item != null) { Ready(ai, b, item); StopManeuver(b); return; }
                }
                point = ManeuverPoint(b, point); run = true;
            }
        }
        /// <summary>
        /// A dodge is broadcast as an opening.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Dodge")]
        private static class DodgeOpening
        {
            private static void Postfix(Player __instance) { BroadcastOpening(__instance, OpenDodge); }
        }
        /// <summary>
        /// Only a consume that succeeded counts as an opening.
        /// </summary>
        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        private static class ConsumeOpening
        {
            private static void Postfix(Player __instance, bool __result) { if (__result) BroadcastOpening(__instance, OpenConsume); }
        }
        /// <summary>
        /// Shares StartAttack with ChainSwingStart, and here only a player's successful swing is
        /// broadcast.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class SwingOpening
        {
            private static void Postfix(Humanoid __instance, bool __result) { if (__result && __instance is Player pl) BroadcastOpening(pl, OpenSwing); }
        }
        /// <summary>
        /// A staggered player is an opening for nearby creatures. A staggered owned creature whose
        /// target is blocking counts a parry and learns from it, and any stagger forces a replan.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Stagger")]
        private static class StaggerReaction
        {
            private static void Postfix(Character __instance)
            {
                if (Instance == null) return;
                if (__instance is Player pl) { BroadcastOpening(pl, OpenStagger); return; }
                if (!(__instance.GetBaseAI() is MonsterAI ai) || !Brains.TryGetValue(ai, out Behavior b) || b.View == null || !b.View.IsOwner()) return;
                Character target = Target(ai);
                if (target != null && target.IsBlocking()) { b.SeenParries++; Parried(ai); }
                b.StaggeredAt = Time.time; b.NextDecisionAt = 0f; b.DecisionReason = "staggered";
            }
        }
        /// <summary>
        /// Gates vanilla's DoAttack on the owner in this order: group turn, active hold, close-in
        /// step, and a single feint roll per attack. Returning false with __result false skips the
        /// attack this time.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "DoAttack")]
        private static class DelayedAttack
        {
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                if (Instance == null || !Instance.Active || !Brains.TryGetValue(__instance, out Behavior b) || b.View == null || !b.View.IsOwner()) return true;
                float now = Time.time;
                if (b.Maneuver != Move.None && now >= b.ManeuverUntil) StopManeuver(b);
                Character target = Target(__instance);
                if (!HasTurn(__instance, b))
                {
                    if (Phys.TryGetValue(b.Character, out Physical waiting) && waiting.Individual != null) Instance.WaitTurn(__instance, b, waiting.Individual);
                    __result = false; return false;
                }
                if (now < b.HoldUntil)
                {
                    if (!b.HoldIsFeint || !GoodOpening(b, target)) { __result = false; return false; }
                    b.HoldUntil = 0f; EndStep(__instance);   // an opening ends the hold early
                }
                if (!Phys.TryGetValue(b.Character, out Physical ph) || ph.Individual == null) return true;
                Individual p = ph.Individual;
                if (CloseInFirst(__instance, b, p, target, now)) { __result = false; return false; }
                if (b.DelayDecided) return true;
                b.DelayDecided = true;
                if (GoodOpening(b, target)) return true;
                // For example, SmartChance 0.37 and no parries give a 0.22 chance to feint. Two
                // seen parries raise it to 0.47, and group aggression 0.5 cuts either by a
                // quarter.
                float wait = (.6f * SmartChance(p) + .25f * Mathf.Min(1f, b.SeenParries / 2f)) * (1f - .5f * Mathf.Clamp01(GroupAggression(p, b)));
                if (Roll(p, ++b.Decisions) >= wait) return true;
                b.HoldUntil = now + Mathf.Lerp(.2f, .65f, Roll(p, ++b.Decisions));   // feint: wait a moment for an opening
                b.HoldIsFeint = true;
                __result = false; return false;
            }
            /// <summary>
            /// After an attack that went through, it allows new feint and timing rolls and draws a
            /// fresh judgement error.
            /// </summary>
            private static void Postfix(MonsterAI __instance, bool __result)
            {
                if (!__result || !Brains.TryGetValue(__instance, out Behavior b)) return;
                b.DelayDecided = b.TimingDecided = false;
                if (Phys.TryGetValue(b.Character, out Physical ph) && ph.Individual != null) NewJudgement(b, ph.Individual);
            }
        }
        /// <summary>
        /// Undoes every counter this creature contributed, so the _stepping, _retreating,
        /// _maneuvers and _arcing gates stay accurate after it is destroyed.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "OnDestroy")]
        private static class AIGone
        {
            private static void Prefix(BaseAI __instance)
            {
                if (!(__instance is MonsterAI ai) || !Brains.TryGetValue(ai, out Behavior b)) return;
                StopManeuver(b);
                if (b.Retreating) { b.RetreatUntil = 0f; _retreating--; }
                SetRegroup(b, null);
                if (ChainStates.TryGetValue(ai, out ChainState s) && s.Stepping) { s.Stepping = false; _stepping--; }
                if (b.Arcing) { b.Arcing = false; _arcing--; }
            }
        }
        /// <summary>
        /// Times only the first trigger of each swing. It blends 30% of the new time into the
        /// stored one: for example, 0.5 s then 0.6 s gives 0.53 s.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
        private static class HitMoment
        {
            private static void Prefix(Humanoid __instance)
            {
                if (__instance.IsPlayer() || !(__instance.GetBaseAI() is MonsterAI ai) || !ChainStates.TryGetValue(ai, out ChainState s) || !s.Swinging || s.Swing == null || s.HitTimed) return;
                s.HitTimed = true;
                float took = Time.time - s.SwingStart;
                ItemDrop.ItemData.SharedData sh = s.Swing.m_shared;
                HitDelay[sh] = HitDelay.TryGetValue(sh, out float was) ? Mathf.Lerp(was, took, .3f) : took;
            }
        }
        /// <summary>
        /// Flyers that are arcing weave instead of circling. A grounded creature circling its
        /// target stops to attack as soon as ReadyAttack has a weapon.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "RandomMovementArroundPoint")]
        private static class CircleGivesWay
        {
            private static bool Prefix(BaseAI __instance, float dt, Vector3 point, float distance, bool run)
            {
                if (Instance == null || !Instance.Active || !(__instance is MonsterAI ai) || !Brains.TryGetValue(ai, out Behavior b) || b.Character == null) return true;
                if (_arcing > 0 && FlyerArc.Weave(__instance, ai, b, dt, point, distance, run)) return false;
                Character target = Target(ai);
                if (target == null || point != target.transform.position || b.Maneuver != Move.None || b.Character.IsFlying()) return true;
                ItemDrop.ItemData item = ReadyAttack(ai, b, b.CirclePreTurn);
                if (item == null) return true;
                Ready(ai, b, item); PauseTimer(ai) = 0f;   // stop circling and attack
                return false;
            }
        }
        // Flyers weave across the target's front instead of circling it.
        private static class FlyerArc
        {
            /// <summary>
            /// Sweeps the goal back and forth across the target's front by up to the half-arc, at
            /// an angular rate of slow fly speed / radius; for example, 5 / 10 gives 0.5 rad/s.
            /// Long bodies and bosses swing wider and rise at the ends of the sweep. A boss lowers
            /// both as escalation grows.
            /// </summary>
            internal static bool Weave(BaseAI baseAI, MonsterAI ai, Behavior b, float dt, Vector3 point, float distance, bool run)
            {
                if (!b.Arcing || !b.Character.IsFlying() || !Phys.TryGetValue(b.Character, out Physical ph)) return false;
                Character target = Target(ai);
                if (target == null) return false;
                Individual p = ph.Individual;
                Vector3 fwd = target.transform.forward; fwd.y = 0f;
                if (fwd.sqrMagnitude < .0001f) fwd = Vector3.forward;
                float radius = Mathf.Max(1f, distance);
                if (b.BodyLength <= 0f) b.BodyLength = BodyLength(b.Character);
                bool longBody = b.Character.IsBoss() || b.BodyLength >= .5f * radius;
                if (longBody) radius += b.BodyLength * (b.Character.IsBoss() ? 1f - b.Escalation : 1f);
                float rate = b.Character.m_flySlowSpeed / radius;
                // The low 16 bits of the seed set a phase, so flyers with different seeds weave
                // out of step.
                float phase = (p.Seed & 0xFFFFu) / 65535f * Mathf.PI * 2f;
                float t = Time.time, wave = Mathf.Sin(rate * t + phase);
                Vector3 goal = point + Quaternion.Euler(0f, FrontHalfArc() * wave, 0f) * fwd.normalized * radius;
                float height = longBody ? Mathf.Abs(wave) : .5f + .5f * Mathf.Sin(.5f * rate * t + 2f * phase);
                if (b.Character.IsBoss()) height *= 1f - .5f * b.Escalation;
                goal.y = point.y + Mathf.Lerp(baseAI.m_flyAltitudeMin, baseAI.m_flyAltitudeMax, height);
                MoveToCall(baseAI, dt, goal, 0f, run);
                return true;
            }
        }
        // A creature feels a target within three metres even when it cannot see or hear it.
        [HarmonyPatch(typeof(BaseAI), "CanSenseTarget", new Type[] { typeof(Character), typeof(bool) })]
        private static class Feel
        {
            // Leaves an already sensed target alone. It does not apply under the passive-mobs
            // global key, to players in ghost or debug-fly mode, or to non-monster AI. The 9
            // compared here is 3 m squared.
            private static void Postfix(BaseAI __instance, Character target, ref bool __result)
            {
                if (__result || target == null || Instance == null || !Instance.Active || Instance._behaviour.Value <= 0f || !(__instance is MonsterAI)) return;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs)) return;
                if (target is Player pl && (pl.InGhostMode() || pl.InDebugFlyMode())) return;
                if ((target.transform.position - __instance.transform.position).sqrMagnitude < 9f) __result = true;
            }
        }
        /// <summary>
        /// Runs OnSpawn after every Character.Awake, including players, which OnSpawn skips.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class SpawnPatch
        {
            private static void Postfix(Character __instance) { Instance?.OnSpawn(__instance); }
        }
        /// <summary>
        /// Saves the health fraction before the level changes, so OnLevel can restore it after
        /// ApplyHealth resizes max health. Zero max health counts as full.
        /// </summary>
        [HarmonyPatch(typeof(Character), "SetLevel")]
        private static class LevelPatch
        {
            private static void Prefix(Character __instance, out float __state)
            {
                float max = __instance.GetMaxHealth();
                __state = max > 0f ? Mathf.Clamp01(__instance.GetHealth() / max) : 1f;
            }
            private static void Postfix(Character __instance, float __state) { Instance?.OnLevel(__instance, __state); }
        }
        /// <summary>
        /// Rewrites the hit on the victim's owner before the game applies it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class HitPatch
        {
            private static void Prefix(Character __instance, ref HitData hit) { Instance?.ScaleIncomingHit(__instance, ref hit); }
        }
        /// <summary>
        /// Scales attack range, height and ray width by body size on each successful attack start.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "Start")]
        private static class ReachPatch
        {
            private static void Postfix(Attack __instance, Humanoid character, bool __result)
            {
                if (!__result || Instance == null || !Instance.Active || !Instance._individuals.Value || character == null || !Phys.TryGetValue(character, out Physical ph) || ph.Individual == null) return;
                float size = ph.Individual.Size;
                __instance.m_attackRange *= size; __instance.m_attackHeight *= size; __instance.m_attackRayWidth *= size;
            }
        }
        /// <summary>
        /// Multiplies the animator speed by the individual's animation speed on top of the value
        /// the game just set.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        private static class AnimSpeedPatch
        {
            private static void Postfix(CharacterAnimEvent __instance)
            {
                if (Instance == null || !Instance.Active || !Instance._individuals.Value) return;
                Character c = AnimChar(__instance);
                if (c != null && Phys.TryGetValue(c, out Physical ph) && ph.Individual != null) AnimAnimator(__instance).speed *= ph.Individual.AnimSpeed;
            }
        }
        /// <summary>
        /// Scaling the height by size also raises the chest-height point that TryHide tests.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetHeight")]
        private static class HeightPatch
        {
            private static void Postfix(Character __instance, ref float __result)
            {
                if (Instance != null && Instance.Active && Instance._individuals.Value && Phys.TryGetValue(__instance, out Physical ph) && ph.Individual != null) __result *= ph.Individual.Size;
            }
        }
        /// <summary>
        /// The game's stagger threshold goes through StaggerThreshold for each character with an
        /// Individual.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetStaggerTreshold")]
        private static class StaggerPatch
        {
            private static void Postfix(Character __instance, ref float __result) { Instance?.StaggerThreshold(__instance, ref __result); }
        }
        /// <summary>
        /// A creature that gives up returns no enemy. Otherwise Refresh plans against what was
        /// found, and with Behaviour on the next look is spaced by distance to the nearest player.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
        private static class TargetPatch
        {
            private static void Postfix(BaseAI __instance, ref Character __result)
            {
                if (Instance == null || !Instance.Active || !(__instance is MonsterAI ai)) return;
                if (Brains.TryGetValue(ai, out Behavior b) && Instance.GivesUp(ai, b)) { __result = null; return; }
                Instance.Refresh(ai, __result, 0f);
                if (Instance._behaviour.Value > 0f) SetLookTimer(ai);
            }
        }
        [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
        private static class DamagePatch
        {
            /// <summary>
            /// Records whether the creature had a target before the hit. Refresh may switch the
            /// target, and ShotFromHiding needs the earlier state.
            /// </summary>
            private static void Prefix(MonsterAI __instance, out bool __state) { __state = Target(__instance) != null; }
            private static void Postfix(MonsterAI __instance, float damage, Character attacker, bool __state)
            {
                Instance?.Refresh(__instance, attacker, damage);
                ShotFromHiding(__instance, attacker, __state);
            }
        }
        /// <summary>
        /// Runs before the death is processed, so nearby allies react while the dead one is still
        /// in the character list.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class DeathPatch
        {
            private static void Prefix(Character __instance) { Instance?.OnAllyDeath(__instance); }
        }
    }
}
