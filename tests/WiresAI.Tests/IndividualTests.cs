/*
 * Tests the Individual type directly, without Host or the plugin: whether it is deterministic per
 * seed, how stars, bosses and named creatures shape it, and whether every value stays within its
 * range. Individual.SpreadScale is static and shared, so each test sets it before constructing and
 * puts it back to 1 afterwards.
 */
using System.Linq;
using Xunit;

namespace WiresAI.Tests
{
    public sealed class IndividualTests
    {
        /// <summary>
        /// The body factors in order: the Axis values, then Size, Sight and AnimSpeed; the range
        /// test uses the first eight.
        /// </summary>
        private static float[] Body(Individual p) => p.Axis.Concat(new[] { p.Size, p.Sight, p.AnimSpeed }).ToArray();
        /// <summary>
        /// The mind traits; unlike the body, they are not scaled by SpreadScale.
        /// </summary>
        private static float[] Mind(Individual p) => new[] { p.Aggression, p.Courage, p.Tactics, p.Retaliation, p.Cohesion, p.SpeciesGroupFactor, p.FearSensitivity, p.LossRageBias };

        [Fact]
        public void SameArgumentsSameIndividualAndSpreadZeroIsVanilla()
        {
            Individual.SpreadScale = 1f;
            // The same seed must give the same Summary, and a different seed a different one.
            Individual a = new Individual(12345u, "Wolf", 0, false, false), b = new Individual(12345u, "Wolf", 0, false, false), c = new Individual(54321u, "Wolf", 0, false, false);
            Assert.Equal(a.Summary(), b.Summary());
            Assert.NotEqual(a.Summary(), c.Summary());
            // With spread 0 every body factor is exactly 1, while the mind stays as rolled for the
            // same seed.
            Individual.SpreadScale = 0f;
            Individual flat = new Individual(12345u, "Wolf", 0, false, false);
            Individual.SpreadScale = 1f;
            Assert.All(Body(flat), v => Assert.Equal(1f, v));
            Assert.Equal(Mind(a), Mind(flat));
        }

        [Fact]
        public void StarsChangeOnlyCourageAndTactics()
        {
            Individual.SpreadScale = 1f;
            Individual none = new Individual(777u, "Greydwarf", 0, false, false), two = new Individual(777u, "Greydwarf", 2, false, false);
            Assert.Equal(Body(none), Body(two));
            Assert.Equal(new[] { none.Aggression, none.Retaliation, none.Cohesion, none.FearSensitivity }, new[] { two.Aggression, two.Retaliation, two.Cohesion, two.FearSensitivity });
            // Two stars add 0.2 to Courage and Tactics, capped at 1, checked to 4 decimals.
            Assert.Equal(System.Math.Min(1f, none.Courage + .2f), two.Courage, 4);
            Assert.Equal(System.Math.Min(1f, none.Tactics + .2f), two.Tactics, 4);
        }

        [Fact]
        public void BossIsNeutralAndNamedKeepsItsSpeciesMind()
        {
            // The four-argument constructor builds fixed individuals: a boss gets an all-zero
            // mind, and a named creature gets its species' fixed mind.
            Individual boss = new Individual("Eikthyr", false, false, true), named = new Individual("Wolf", false, false, false);
            Assert.True(boss.Fixed && named.Fixed);
            Assert.All(Body(boss).Concat(Body(named)), v => Assert.Equal(1f, v));
            Assert.All(Mind(boss), v => Assert.Equal(0f, v));
            Assert.Equal(new[] { .3f, .1f, 0f, 0f, 0f, 1.4f, .9f, 1.4f }, Mind(named));
            // The seed comes from the name, not from the second flag.
            Assert.Equal(named.Seed, new Individual("Wolf", true, false, false).Seed);
            Assert.NotEqual(0u, boss.Seed);
        }

        [Fact]
        public void ValuesStayInTheirRanges()
        {
            Individual.SpreadScale = 2f;
            for (uint seed = 1; seed < 3000; seed += 7)
            {
                // Multiplying by a large odd constant scatters the seeds over the whole uint
                // range, and seed % 3 covers 0 to 2 stars.
                Individual p = new Individual(seed * 2654435761u, "Troll", (int)(seed % 3), false, false);
                // At Stat spread 2, a draw clamped to 2.5 moves health at most 2 × 0.12 × 2.5 = 60 %.
                float[] spread = { .12f, .1f, .08f, .06f, .1f, .12f, .06f, .12f };
                // For example, health with spread 0.12 must stay within 0.4 to 1.6, plus a 1e-5
                // rounding allowance.
                for (int i = 0; i < 8; i++) Assert.InRange(Body(p)[i], 1f - 5f * spread[i] - 1e-5f, 1f + 5f * spread[i] + 1e-5f);
                Assert.All(new[] { p.Aggression, p.Courage, p.Tactics, p.Retaliation, p.Cohesion }, v => Assert.InRange(v, -1f, 1f));
                Assert.InRange(p.Dimness, 0f, 2f);
                Assert.True(p.FearSensitivity >= .1f && p.LossRageBias >= 0f);
            }
            Individual.SpreadScale = 1f;
        }
    }
}
