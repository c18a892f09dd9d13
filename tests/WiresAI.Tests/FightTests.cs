/*
 * Checks the plugin's fight behaviour end to end. Each test spawns a hero and wolves, advances
 * fixed 0.05 s frames with Run, then reads the plugin's private per-MonsterAI brain record by
 * reflection to check postures, leaders, maneuvers, retreats and searches, along with the tagged
 * lines in the captured log. Because Host resets ZDO ids and the random state, ids such as 1:2 in
 * the expected log lines and every seeded roll are the same on each run. Several tests switch a
 * setting or remove the target mid-run, then check that the wolves return to the MonsterAI timings
 * they spawned with.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WiresAI.Tests
{
    public sealed class FightTests : Host
    {
        /// <summary>
        /// Reads the brain's Action field as text, so the tests never name the plugin's private
        /// enum; "Vanilla" is the state in which no posture is applied.
        /// </summary>
        private static string Posture(Component c) => Brain(c).Field("Action").GetValue().ToString();

        [Fact]
        public void PackPicksPosturesTheBoldestLeadsAndVanillaComesBack()
        {
            Player hero = Hero();
            Character[] pack = Pack(Wolf(), 3);
            // One second is 20 frames, enough for every wolf to take a posture and have its attack
            // interval moved off its starting value of 1.
            Run(1f);
            Assert.All(pack, w => Assert.NotEqual("Vanilla", Posture(w)));
            Assert.All(pack, w => Assert.NotEqual(1f, w.GetComponent<MonsterAI>().m_minAttackInterval));
            // The expected leader is the highest PackLeaderScore; on a tie, OrderByDescending
            // keeps spawn order and First takes the earliest.
            Character boldest = pack.OrderByDescending(WiresAIPlugin.PackLeaderScore).First();
            Assert.All(pack, w => Assert.Same(boldest, Brain(w).Field("Leader").GetValue()));
            // Destroying the hero leaves the pack with no target, so three seconds later every
            // brain should be back to Vanilla.
            Object.Destroy(hero.gameObject);
            Run(3f);
            Assert.All(pack, w => Assert.Equal("Vanilla", Posture(w)));
            // The three timings must be restored exactly to 1, 8 and 3, not merely moved back
            // toward them.
            Assert.All(pack.Select(w => w.GetComponent<MonsterAI>()), ai => Assert.True(ai.m_minAttackInterval == 1f && ai.m_circleTargetInterval == 8f && ai.m_circleTargetDuration == 3f));
            Assert.Contains("[WAI fight] Wolf(Clone) id=1:2 ", Log);
        }

        [Fact]
        public void WoundedBossAttacksSoonerTakesABreatherAndSwitchesOff()
        {
            Verbose();
            Player hero = Hero();
            // Renaming the prefab and setting m_boss makes the wolf spawn as a boss rather than as
            // a rolled individual.
            GameObject prefab = Wolf(); prefab.name = "Eikthyr"; prefab.GetComponent<Character>().m_boss = true;
            Character boss = Spawn<Character>(prefab, 0f, -6f); MonsterAI ai = boss.GetComponent<MonsterAI>();
            // The test expects 40 % health to put the boss in phase 2, which shows up in the
            // verbose log.
            boss.SetHealth(.4f * boss.GetMaxHealth());
            Run(.5f);
            // The pressed interval is kept so the breather can be shown to lengthen it.
            float pressed = ai.m_minAttackInterval;
            Assert.True(pressed < 1f);
            Assert.Contains("bossPhase=2 ", Log);
            // A hit of 10 % of max health, over the 8 % bar, gives it a breather.
            Hit(boss, hero, 8f);
            Assert.True(ai.m_minAttackInterval > pressed);
            // With escalation off, half a second is enough to restore the interval to exactly 1.
            Setting<bool>("General", "Boss escalating aggression").Value = false;
            Run(.5f);
            Assert.Equal(1f, ai.m_minAttackInterval);
        }

        [Fact]
        public void ManeuversRunToTheirPoint()
        {
            Verbose();
            Hero();
            Character[] pack = Pack(Wolf(), 3);
            // ManeuverPoint is private and static; it is invoked with a brain and Vector3.zero as
            // its second argument.
            System.Reflection.MethodInfo point = AccessTools.Method(typeof(WiresAIPlugin), "ManeuverPoint");
            float[] running = new float[pack.Length];   // the end of the maneuver each ran at the last frame
            int checkedFrames = 0;
            Run(10f, () =>
            {
                for (int i = 0; i < pack.Length; i++)
                {
                    object b = Lookup("Brains", pack[i].GetComponent<MonsterAI>()); Vector3 dir = MoveDir(pack[i]);
                    // until is the end time of the current maneuver, or 0 when there is no brain
                    // or the maneuver is None.
                    float until = b != null && Field(b, "Maneuver").GetValue().ToString() != "None" ? Field(b, "ManeuverUntil").GetValue<float>() : 0f, was = running[i];
                    running[i] = until;
                    // Frames where a maneuver has just begun or changed (until differs from last
                    // frame), where the wolf is retreating, or where it is not moving are skipped,
                    // so only steady maneuvers are checked.
                    if (until == 0f || until != was || Traverse.Create(b).Property<bool>("Retreating").Value || dir == Vector3.zero) continue;
                    Vector3 to = (Vector3)point.Invoke(null, new object[] { b, Vector3.zero }) - pack[i].transform.position; to.y = 0f;
                    // The move direction must point within 1° of the ground-plane vector to the
                    // point, unless the point is within 0.2 m, where the angle means nothing.
                    Assert.True(Vector3.Angle(dir, to) < 1f || to.magnitude < .2f);
                    checkedFrames++;
                }
            });
            // Over 200 frames and three wolves, more than 20 checked frames shows that maneuvers
            // really ran and the check was not skipped throughout.
            Assert.True(checkedFrames > 20);
            Assert.Contains("[WAI maneuver] 1:2 Hold reason=to-front", Log);
        }

        [Fact]
        public void CirclingGivesWayToAReadyAttack()
        {
            Time.time = 5f;   // the weapon's interval has passed
            Player hero = Hero();
            // The wolf stands 1.5 m from the hero, which this test treats as within reach of a
            // ready attack.
            MonsterAI ai = Spawn<MonsterAI>(Wolf(), 0f, -1.5f);
            Hit(ai.GetComponent<Character>(), hero, .1f);   // a brain and a target, before any frame
            Assert.Equal("None", Brain(ai).Field("Maneuver").GetValue().ToString());
            // RandomMovementArroundPoint is BaseAI's private circling step; it is called directly
            // with dt 0.05, the hero's position, 2 and true.
            System.Reflection.MethodInfo circle = AccessTools.Method(typeof(BaseAI), "RandomMovementArroundPoint");
            Field(ai, "m_pauseTimer").SetValue(9f);
            circle.Invoke(ai, new object[] { .05f, hero.transform.position, 2f, true });
            // In reach with its attack ready, the circling call must leave the wolf still and
            // clear its pause timer, yielding to the attack.
            Assert.Equal(Vector3.zero, MoveDir(ai));
            Assert.Equal(0f, Field(ai, "m_pauseTimer").GetValue<float>());
            hero.transform.position = new Vector3(0f, 0f, 4f);   // out of reach: it circles
            circle.Invoke(ai, new object[] { .05f, hero.transform.position, 2f, true });
            Assert.NotEqual(Vector3.zero, MoveDir(ai));
        }

        [Fact]
        public void ShotFromHidingGoesToLook()
        {
            Player hero = Hero(0f, -10f);
            // Fixing the wolf's ZDO id fixes its seed, and so which case below it rolls.
            NextId(2);
            MonsterAI ai = Spawn<MonsterAI>(Wolf(), 0f, 0f);   // facing away from the shot
            Hit(ai.GetComponent<Character>(), hero, 5f);
            Vector3 look = Field(ai, "m_lastKnownTargetPos").GetValue<Vector3>();
            // A dull one heads roughly that way (±30°), half the distance; a clever one straight there.
            Assert.True(Vector3.Angle(look, hero.transform.position) <= 30f && look.magnitude >= 4.9f && look.magnitude <= 10.01f, look.ToString());
            // Besides moving the last known position, the hit must set the brain into searching.
            Assert.True(Brain(ai).Field<bool>("Searching").Value);
        }

        [Fact]
        public void WithoutFactionAwarenessThereIsNoPack()
        {
            // Turning faction awareness off before spawning must keep each wolf from forming a
            // pack.
            Setting<bool>("General", "Faction-aware encounters").Value = false;
            Hero();
            Character[] pack = Pack(Wolf(), 3);
            Run(1f);
            // Each wolf must be its own leader with no mates and an ally count of 1.
            Assert.All(pack, w => Assert.True(Brain(w).Field<int>("Mates").Value == 0 && Brain(w).Field("Leader").GetValue() == (object)w && Brain(w).Field<int>("Allies").Value == 1));
        }

        [Fact]
        public void UnreachableTargetIsDetouredThenGivenUp()
        {
            Verbose();
            Player hero = Hero();
            Wall(Vector3.zero, new Vector3(3f, 2f, 3f));   // low: sight passes over it, no path does
            NextId(2);
            MonsterAI ai = Spawn<MonsterAI>(Wolf(), 0f, -6f);
            Run(1f);
            // After one second the wolf has chosen the hero as its target even though no path
            // reaches it.
            Assert.Same(hero, Field(ai, "m_targetCreature").GetValue());
            // Seven more seconds give it time first to try a sidestep detour and then to give up
            // the chase, as both log lines show.
            Run(7f);
            Assert.Contains("[WAI maneuver] 1:2 Sidestep reason=detour", Log);
            Assert.Contains("[WAI chase] 1:2 gave up", Log);
        }

        [Fact]
        public void LostTargetIsSearchedForAheadOfWhereItWent()
        {
            Player hero = Hero();
            NextId(2);
            MonsterAI ai = Spawn<MonsterAI>(Wolf(), 0f, -6f);
            // Half a second lets the wolf take the hero as its target before the hero vanishes.
            Run(.5f);
            hero.transform.position = new Vector3(0f, 0f, 45f);   // out of sight; 25 to 50 m away, it looks every 3 s
            // This is the last known position at the moment sight is lost; later search points are
            // measured from it.
            Vector3 lost = Field(ai, "m_lastKnownTargetPos").GetValue<Vector3>();
            Run(7f);
            Vector3 ahead = Field(ai, "m_lastKnownTargetPos").GetValue<Vector3>() - lost;
            // Each step pushes the point 2 × randomMoveRange = 10 m on along the heading (+z here).
            Assert.True(ahead.z > 9.9f && Mathf.Abs(ahead.x) < 1f, ahead.ToString());
        }

        [Fact]
        public void RetreatRunsTowardTheLeaderAndEndsOnTime()
        {
            Hero().m_blocking = true;   // nothing gets through: no confidence to stay for
            // A bold leader, out of sight behind the pack, and a wolf of little courage.
            Character[] pack = Pack(Wolf(), 2, -8f, 6, 10);
            // The leader is moved 25 m behind the pack and turned to face away, so it neither sees
            // nor reaches the hero.
            pack[0].transform.position = new Vector3(0f, 0f, -25f); pack[0].transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            Character timid = pack[1];
            timid.SetHealth(.15f * timid.GetMaxHealth());
            int fled = 0;
            Run(20f, () =>
            {
                object b = Lookup("Brains", timid.GetComponent<MonsterAI>());
                // Only frames on which the timid wolf is actually retreating are checked.
                if (b == null || !Traverse.Create(b).Property<bool>("Retreating").Value) return;
                Assert.Same(pack[0], Field(b, "RegroupAlly").GetValue());
                Vector3 to = pack[0].transform.position - timid.transform.position; to.y = 0f;
                // Beyond 1 m the wolf must run straight at the leader, within 1°; closer than that
                // the angle is not meaningful.
                if (to.magnitude > 1f) Assert.True(Vector3.Angle(MoveDir(timid), to) < 1f);
                // A retreat may run past RetreatUntil by at most about one 0.05 s frame.
                Assert.True(Time.time <= Field(b, "RetreatUntil").GetValue<float>() + .05f);
                fled++;
            });
            Assert.True(fled > 0);
            Assert.True(pack[0].GetComponent<MonsterAI>().IsAlerted());   // the pack was alerted
            // Once every retreat has ended, the plugin's retreat counter must be back to zero.
            Assert.Equal(0, Counter("_retreating"));
        }

        [Fact]
        public void FlyerWeavesAcrossTheTargetsFront()
        {
            Player hero = Hero();
            GameObject prefab = Wolf(); prefab.name = "Deathsquito"; prefab.GetComponent<Character>().m_flying = true;
            // A 0.5 s circle interval with a 20 s duration makes the flyer circle for the whole 4
            // s run.
            MonsterAI ai = prefab.GetComponent<MonsterAI>(); ai.m_circleTargetInterval = .5f; ai.m_circleTargetDuration = 20f;
            Character flyer = Spawn<Character>(prefab, 0f, -10f);
            Run(4f);
            Vector3 from = flyer.transform.position - hero.transform.position; from.y = 0f;
            // After 4 s the flyer must be within 50° of the hero's facing, on the ground plane,
            // and more than 2 m up.
            Assert.True(Vector3.Angle(hero.transform.forward, from) < 50f && flyer.transform.position.y > 2f, flyer.transform.position.ToString());
            // Only the one flyer counts as arcing.
            Assert.Equal(1, Counter("_arcing"));
        }

        [Fact]
        public void FeelsATargetCloseBehindUnlessPassiveOrGhost()
        {
            // The wolf faces +z from the origin, so the hero stands 2 m directly behind it.
            Player hero = Hero(0f, -2f);
            MonsterAI ai = Spawn<MonsterAI>(Wolf(), 0f, 0f);
            Assert.True(ai.CanSenseTarget(hero, false));
            hero.transform.position = new Vector3(0f, 0f, -3.5f);
            // At 3.5 m behind, the wolf no longer senses the hero.
            Assert.False(ai.CanSenseTarget(hero, false));
            hero.transform.position = new Vector3(0f, 0f, -2f);
            hero.m_ghostMode = true;
            Assert.False(ai.CanSenseTarget(hero, false));
            hero.m_ghostMode = false;
            // Behaviour strength 0, ghost mode and the PassiveMobs global key each turn the sense
            // off on their own.
            Setting<float>("Tuning", "Behaviour strength").Value = 0f;
            Assert.False(ai.CanSenseTarget(hero, false));
            Setting<float>("Tuning", "Behaviour strength").Value = 1f;
            Make<ZoneSystem>().SetGlobalKey(GlobalKeys.PassiveMobs);
            Assert.False(ai.CanSenseTarget(hero, false));
        }

        [Fact]
        public void DestroyedMidManeuverGivesItsCountsBack()
        {
            Hero();
            Character[] pack = Pack(Wolf(), 3);
            GameObject prefab = Wolf(); prefab.name = "Deathsquito"; prefab.GetComponent<Character>().m_flying = true;
            Spawn<Character>(prefab, 0f, -10f);
            Run(.5f);
            Assert.True(Counter("_maneuvers") > 0 && Counter("_arcing") > 0);
            // ToArray copies the list before the loop destroys members of it.
            foreach (Character c in Character.GetAllCharacters().ToArray()) if (!(c is Player)) Object.Destroy(c.gameObject);
            // The counters are read right after the destroy loop, so destroying a creature
            // mid-maneuver must give back all four of its counts at once.
            Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { Counter("_maneuvers"), Counter("_retreating"), Counter("_arcing"), Counter("_stepping") });
        }
    }
}
