/*
 * Runs the creature AI in a simulated host, one 0.05 s HostLoop frame at a time, with a hero and
 * wolf-like creatures built from prefabs, then checks attack behaviour in two ways: by reading the
 * AI's private state through HarmonyLib reflection (Traverse fields and AccessTools), and by
 * reading the lines the verbose log writes. Each test spawns its actors and drives time with Run
 * or Frame, sometimes acting on the hero inside a per-frame callback. Ids in log lines read 1:n
 * because every ZNetView gets peer 1 and the next counter value, which NextId moves.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WiresAI.Example;
using Xunit;

namespace WiresAI.Tests
{
    public sealed class AttackTests : Host
    {
        /// <summary>
        /// Other tests rely on this bite: HitsAndStaggerFollowTheIndividual expects 12 base damage,
        /// and HitMomentIsMeasuredPerWeapon expects its clip's hit event at 0.3 s.
        /// </summary>
        private static GameObject Biter() => Prefabs.Creature("Wolf", Character.Faction.ForestMonsters, 80f, 7f, Prefabs.Weapon("bite", 12f, 1.8f, 1.2f, .7f, .3f));
        /// <summary>
        /// Finds this MonsterAI's entry in the AI's ChainStates table; null means no chain state
        /// yet, which ChainTrace turns into defaults.
        /// </summary>
        private static ChainTrace Chain(Component c) => new ChainTrace(Lookup("ChainStates", c.GetComponent<MonsterAI>()));
        private sealed class ChainTrace
        {
            private readonly object _s;
            internal ChainTrace(object s) { _s = s; }
            /// <summary>
            /// With no state, or no weight recorded for the attack, the weight counts as 1, which
            /// is why the learning test starts each wolf at 1.
            /// </summary>
            internal float Weight(string attack) => _s == null || !Field(_s, "Weight").GetValue<Dictionary<string, float>>().TryGetValue(attack, out float w) ? 1f : w;
            /// <summary>
            /// -1 when no chain is under way, and also when there is no state at all, so the
            /// stagger test can expect exactly -1 after a cut.
            /// </summary>
            internal int Left => _s == null ? -1 : Field(_s, "Left").GetValue<int>();
        }
        // Frames until the hero first loses health; returns what it lost.
        private static float UntilHeroHurt(Player hero)
        {
            float was = hero.GetHealth();
            // Caps the wait at 400 frames (20 s); if the hero is never hurt the result is 0, and
            // any change in health, even a small one, ends the loop.
            for (int i = 0; i < 400 && hero.GetHealth() == was; i++) HostLoop.Frame(.05f);
            return was - hero.GetHealth();
        }
        [Fact]
        public void HitRaisesRageReplansAndMayTurnOnTheAttacker()
        {
            Verbose();
            Player hero = Hero(0f, -2f);
            // An Undead copy of the biter. Placed 1.5 m from the wolf while the hero stands 2 m
            // away, it is the target the first assertion expects the wolf to pick.
            GameObject undead = Biter(); undead.name = "Skeleton"; undead.GetComponent<Character>().m_faction = Character.Faction.Undead;
            Character skeleton = Spawn<Character>(undead, 0f, 1.5f, 180f);
            // Makes the wolf's id 1:12, which the log assertions below look for.
            NextId(12);
            Character wolf = Spawn<Character>(Biter(), 0f, 0f);
            HostLoop.Frame(.05f);
            Assert.Same(skeleton, Field(wolf.GetComponent<MonsterAI>(), "m_targetCreature").GetValue());
            // A 30-point hit from the hero must pull the wolf off the skeleton, raise its Rage and
            // log the reaction and a hurt-by-enemy replan.
            Hit(wolf, hero, 30f);
            Assert.Same(hero, Field(wolf.GetComponent<MonsterAI>(), "m_targetCreature").GetValue());
            Assert.True(Brain(wolf).Field<float>("Rage").Value > 0f);
            Assert.Contains("[WAI reaction] id=1:12 incomingDamage=30.0 ", Log);
            Assert.Contains(Log.Split('\n'), l => l.Contains("[WAI behavior] id=1:12 ") && l.Contains(" reason=hurt-by-enemy "));
            // Leaves the skeleton at half health, which the later log line shows as targetHP=50 %.
            skeleton.SetHealth(.5f * skeleton.GetMaxHealth());
            NextId(10);   // Retaliation below 0: never turns on its attacker
            // At z 3.5 this wolf is 2 m from the skeleton but 5.5 m from the hero, so it too
            // starts out on the skeleton.
            Character loyal = Spawn<Character>(Biter(), 0f, 3.5f, 180f);
            HostLoop.Frame(.05f);
            Hit(loyal, hero, 30f);
            Assert.Same(skeleton, Field(loyal.GetComponent<MonsterAI>(), "m_targetCreature").GetValue());
            // It replans against its own target, the wounded skeleton, not against the hero.
            Assert.Contains(Log.Split('\n'), l => l.Contains("[WAI behavior] id=1:10 ") && l.Contains(" reason=hurt-by-enemy ") && l.Contains(" targetHP=50 % "));
        }

        [Fact]
        public void DeathOfAMateEnragesThePackAndOfTheLeaderFrightensIt()
        {
            Verbose();
            Player hero = Hero();
            // Half a second is given for the pack to settle; the test then expects pack[2] to be
            // the leader that the last wolf follows.
            Character[] pack = Pack(Wolf(), 3);
            Run(.5f);
            Character leader = pack[2], mate = pack[1], left = pack[0];
            Assert.Same(leader, Brain(left).Field("Leader").GetValue());
            float Fear() => Brain(left).Field<float>("Fear").Value;
            float before = Fear(), rage = Brain(left).Field<float>("Rage").Value;
            // 1000 damage kills the mate, and Rage and Fear must both rise; the log names it
            // Wolf(Clone) because Instantiate appends (Clone) to the name.
            Hit(mate, hero, 1000f);
            float afterMate = Fear();
            Assert.True(Brain(left).Field<float>("Rage").Value > rage && afterMate > before);
            Assert.Contains("allyKilled=Wolf(Clone)", Log);
            Hit(leader, hero, 1000f);
            // The leader's death must add more fear than the mate's did, and the decision reason
            // is expected to become leader-killed.
            Assert.True(Fear() - afterMate > afterMate - before);
            Assert.Equal("leader-killed", Brain(left).Field<string>("DecisionReason").Value);
        }
        [Fact]
        public void HitsAndStaggerFollowTheIndividual()
        {
            Player hero = Hero();
            Character wolf = Spawn<Character>(Biter(), 0f, -6f);
            Individual p = Of(wolf);
            // The first bite that lands is expected to deal 12 × Axis[1], and the stagger
            // threshold, which the stub computes as max health × 0.5, to come out as max health ×
            // 0.5 × Axis[5] / Axis[0].
            Assert.Equal(12f * p.Axis[1], UntilHeroHurt(hero), 3);
            Assert.Equal(wolf.GetMaxHealth() * .5f * p.Axis[5] / p.Axis[0], wolf.GetStaggerTreshold(), 3);
        }

        [Fact]
        public void ReachHeightAndSwingSpeedFollowTheBody()
        {
            Hero();
            Humanoid wolf = Spawn<Humanoid>(Biter(), 0f, -6f);
            Individual p = Of(wolf);
            // The stub's GetHeight returns m_height, 1.8 by default, so this expects the
            // individual's Size to scale it; attack range likewise, and the Animator speed to
            // equal AnimSpeed.
            Assert.Equal(1.8f * p.Size, wolf.GetHeight(), 4);
            // Waits up to 200 frames (10 s) for a swing, since m_currentAttack is null until one
            // starts.
            for (int i = 0; i < 200 && !wolf.InAttack(); i++) HostLoop.Frame(.05f);
            Assert.Equal(1.8f * p.Size, Field(wolf, "m_currentAttack").Field<float>("m_attackRange").Value, 4);
            Assert.Equal(p.AnimSpeed, wolf.GetComponent<Animator>().speed, 4);
        }

        [Fact]
        public void SwingsAreLearnedSharedAndChained()
        {
            Player hero = Hero();
            Character[] pack = Pack(Biter(), 3);
            // Each wolf's last seen weight, starting at ChainTrace's default of 1; every change is
            // recorded as a ratio to three places.
            float[] was = { 1f, 1f, 1f };
            HashSet<string> lessons = new HashSet<string>();
            bool chained = false;
            // Landed: × 1.25; missed: × 0.8; heard from a mate: × 1.118 or × 0.894.
            Run(12f, () =>
            {
                // On the frame near 6 s the hero steps to z 3, so swings aimed at the old spot
                // miss and the × 0.8 lesson appears.
                if (Mathf.Abs(Time.time - 6f) < .01f) hero.transform.position = new Vector3(0f, 0f, 3f);   // a step away: swings under way miss
                for (int i = 0; i < pack.Length; i++)
                {
                    float w = Chain(pack[i]).Weight("bite");
                    Assert.InRange(w, .3f, 3f);
                    // Ratios are skipped once the weight reaches the 3 cap, where the change would
                    // be clipped and not a clean factor.
                    if (w != was[i] && w < 3f) lessons.Add((w / was[i]).ToString("F3"));
                    was[i] = w; chained |= Chain(pack[i]).Left >= 0;
                }
            });
            Assert.Contains("1.250", lessons);
            Assert.Contains("0.800", lessons);
            // A lesson shared from a mate arrives at half strength: √1.25 ≈ 1.118 for a landed
            // bite and √0.8 ≈ 0.894 for a missed one.
            Assert.True(lessons.Contains("1.118") || lessons.Contains("0.894"));
            Assert.True(chained);
        }

        [Fact]
        public void StaggerMidSwingEndsTheChain()
        {
            Player hero = Hero();
            Character wolf = Spawn<Character>(Wolf(), 0f, -6f);
            int cut = 0;
            Run(15f, () =>
            {
                if (!wolf.InAttack() || Chain(wolf).Left < 0) return;
                // The stub runs the RPC at once, and RPC_Stagger stops the current attack, so in
                // the same callback the wolf is already out of its attack and its chain must read
                // -1.
                wolf.GetComponent<ZNetView>().InvokeRPC("RPC_Stagger", Vector3.zero);
                Assert.False(wolf.InAttack());
                Assert.Equal(-1, Chain(wolf).Left);
                cut++;
            });
            Assert.True(cut > 0);
        }

        [Fact]
        public void PlayerHitGivesConfidence()
        {
            Verbose();
            Player hero = Hero();
            Character wolf = Spawn<Character>(Biter(), 0f, -6f);
            UntilHeroHurt(hero);
            Assert.True(Brain(wolf).Field<float>("Confidence").Value > 0f);
            // The wolf is id 1:2, spawned after the hero; the line must show confidence rising
            // from 0.00 after the bite that hurt the hero.
            Assert.Contains("[WAI reaction] id=1:2 causedPlayerDamage=14.5 confidence=0.00->", Log);
        }

        [Fact]
        public void DodgeIsPunishedAndABlockCountsAParry()
        {
            Verbose();
            Player hero = Hero();
            Character wolf = Spawn<Character>(Biter(), 0f, -6f);
            Run(.5f);
            // Six alternating 2 m rolls, one per frame, end with the hero back where it started
            // (right, left, three times), and the roll-punish replan must come from this wolf.
            for (int i = 0; i < 6; i++) { hero.Dodge(i % 2 == 0 ? Vector3.right : -Vector3.right); HostLoop.Frame(.05f); }
            Assert.Contains("id=1:2 ", Log.Split('\n').First(l => l.Contains("reason=roll-punish")));
            // Blocking counts only while the hero holds a blocker and is not attacking, since
            // Humanoid.IsBlocking checks both.
            hero.m_blocking = true;
            float before = Chain(wolf).Weight("bite");
            for (int i = 0; i < 200 && Brain(wolf).Field<int>("SeenParries").Value == 0; i++) HostLoop.Frame(.05f);
            Assert.True(Brain(wolf).Field<int>("SeenParries").Value > 0);
            // A blocked bite is learned as a miss (× 0.8), and the parry takes it down harder (× 0.716).
            Assert.Equal(before * .8f * .7155f, Chain(wolf).Weight("bite"), 3);
        }

        [Fact]
        public void DrinkStaggerAndASwingWhileHeldOffAreOpenings()
        {
            Verbose();
            GameObject mead = Prefabs.Drink();
            // The 1000 health keeps the hero alive through the whole 12 s against three biters.
            GameObject prefab = Prefabs.Player(Prefabs.Weapon("sword", 30f, 2.2f, .8f, .8f, .35f), mead, mead, mead, mead, mead, mead); prefab.GetComponent<Player>().m_health = 1000f;
            Player hero = Spawn<Player>(prefab, 0f, 0f);
            Character[] pack = Pack(Biter(), 3);
            int frame = 0;
            Run(12f, () =>
            {
                frame++;
                ItemDrop.ItemData drink = hero.GetInventory().GetAllItems().Find(x => x.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable);
                // Every 40th callback drinks one mead; 12 s is 240 frames of 0.05 s, so the six
                // meads last to the end and ConsumeItem must succeed each time.
                if (frame % 40 == 0 && drink != null) Assert.True(hero.ConsumeItem(hero.GetInventory(), drink, false));
                // Every 50th callback staggers the hero directly through its RPC, which should
                // bring up the player-staggered opening.
                if (frame % 50 == 0) hero.GetComponent<ZNetView>().InvokeRPC("RPC_Stagger", Vector3.zero);
                // The hero swings while any brain is spacing; StartAttack returns false while a
                // swing is already running, so calling it every frame starts only one at a time.
                if (pack.Any(w => Lookup("Brains", w.GetComponent<MonsterAI>()) is object b && Field(b, "Spacing").GetValue<bool>())) hero.StartAttack(pack[0], false);
            });
            Assert.Contains("reason=punish-opening", Log);
            Assert.Contains("reason=player-staggered", Log);
            Assert.Contains("reason=whiff-punish", Log);
        }

        [Fact]
        public void HitMomentIsMeasuredPerWeapon()
        {
            Hero();
            GameObject prefab = Biter();
            // The stub's ItemData.Clone is a memberwise copy, so the wolf's equipped bite keeps
            // this same SharedData object, and the plugin's HitDelay table can be read with it as
            // the key.
            ItemDrop.ItemData.SharedData bite = prefab.GetComponent<Humanoid>().m_defaultItems[0].GetComponent<ItemDrop>().m_itemData.m_shared;
            Character wolf = Spawn<Character>(prefab, 0f, -6f);
            for (int i = 0; i < 200 && !wolf.InAttack(); i++) HostLoop.Frame(.05f);
            Run(.7f);
            // The clip's hit event at 0.3 s, played at the swing's speed, measured to the frame (0.05 s).
            float measured = ((Dictionary<ItemDrop.ItemData.SharedData, float>)HarmonyLib.AccessTools.Field(typeof(WiresAIPlugin), "HitDelay").GetValue(null))[bite];
            // The measured delay may be at most one frame (0.05 s) late, plus a small float margin
            // below.
            Assert.InRange(measured, .3f / Of(wolf).AnimSpeed - .001f, .3f / Of(wolf).AnimSpeed + .05f);
        }

        [Fact]
        public void MovingTargetIsClosedOnFeintedAndJudgedAfreshEachSwing()
        {
            Player hero = Hero();
            Character[] pack = Pack(Wolf(), 3);
            bool closedIn = false, feinted = false; int frame = 0;
            bool[] swinging = new bool[3]; float[] judged = { float.NaN, float.NaN, float.NaN };
            Run(20f, () =>
            {
                // The direction turns 0.025 rad per frame at walk speed 2 m/s, that is 0.5 rad/s,
                // so the hero circles about 4 m in radius and goes round in about 12.6 s.
                float a = ++frame * .025f;   // the hero walks a circle
                Field(hero, "m_moveDir").SetValue(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)));
                for (int i = 0; i < 3; i++)
                {
                    object step = Lookup("ChainStates", pack[i].GetComponent<MonsterAI>()); Traverse b = Brain(pack[i]);
                    closedIn |= step != null && Field(step, "Stepping").GetValue<bool>() && Field(step, "StepRun").GetValue<bool>();
                    feinted |= b.Field<bool>("HoldIsFeint").Value && b.Field<float>("HoldUntil").Value > Time.time;
                    // Each new swing must bring a JudgeErr other than the last one; the NaN start
                    // means the first swing only needs a judged value other than NaN.
                    if (pack[i].InAttack() && !swinging[i]) { Assert.NotEqual(judged[i], b.Field<float>("JudgeErr").Value); judged[i] = b.Field<float>("JudgeErr").Value; }
                    swinging[i] = pack[i].InAttack();
                }
            });
            Assert.True(closedIn && feinted);
        }

        [Fact]
        public void SwingStartsEarlyForATargetWalkingIntoReach()
        {
            Time.time = 5f;   // the weapon's interval has passed
            Player hero = Hero();
            NextId(6);
            Humanoid wolf = Spawn<Humanoid>(Wolf(), 0f, -12f);
            float early = 0f;
            Run(3f, () =>
            {
                Field(hero, "m_moveDir").SetValue(-Vector3.forward);
                // Gap left at the swing's start: the distance between the centres, less the hero's
                // radius and the bite's AI reach; above 0, the wolf swung before the hero, walking
                // in along -z, was within reach.
                if (wolf.InAttack() && early == 0f) early = Vector3.Distance(hero.transform.position, wolf.transform.position) - hero.GetRadius() - wolf.GetCurrentWeapon().m_shared.m_aiAttackRange;
            });
            Assert.True(early > 0f);   // beyond reach when the swing began
        }

        [Fact]
        public void OnlySoManyOfAPackSwingAtOnce()
        {
            Verbose();
            Player hero = Hero();
            Character[] pack = Pack(Biter(), 4, -6f);
            int most = 0;
            // Records the largest number of the four wolves in an attack on any one frame.
            Run(15f, () => most = Mathf.Max(most, pack.Count(w => w.InAttack())));
            // At least one swing must happen, but never all four at once, and the wolves held back
            // must log waiting-turn.
            Assert.InRange(most, 1, 3);
            Assert.Contains("reason=waiting-turn", Log);
        }
    }
}
