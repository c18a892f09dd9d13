using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WiresAI
{
    /// <summary>
    /// A creature's body and mind, a pure function of its seed, species, stars and the Stat spread
    /// setting, so every peer and every reload derives the same creature.
    /// </summary>
    internal sealed class Individual
    {
        internal static float SpreadScale = 1f;                   // the "Stat spread" setting, 0..2
        // Per species: aggression bias, courage bias, group factor, fear sensitivity, loss-rage bias.
        private static readonly float[] Default = { 0f, 0f, 1f, 1f, 1f };
        private static readonly Dictionary<string, float[]> Biases = new Dictionary<string, float[]>
        {
            { "Greydwarf", new[] { .1f, -.2f, 1.1f, 1.2f, 1f } }, { "Troll", new[] { .3f, .5f, .3f, .6f, .6f } },
            { "TrollFrost", new[] { .4f, .6f, .3f, .5f, .6f } }, { "Wolf", new[] { .3f, .1f, 1.4f, .9f, 1.4f } },
            { "Skeleton", new[] { .2f, .6f, .8f, .2f, .2f } }, { "Seeker", new[] { .3f, .3f, 1.2f, .7f, 1f } },
            { "Fuling", new[] { .2f, 0f, 1.1f, 1f, 1.2f } },
        };
        // Spread of each body value at one standard draw: health ±12 %, damage ±10 %, attack tempo ±8 %,
        // speed ±6 %, turn ±10 %, poise ±12 %; then size ±6 % and sight ±12 %.
        private static readonly float[] Spread = { .12f, .1f, .08f, .06f, .1f, .12f, .06f, .12f };
        internal readonly uint Seed; internal readonly string Species; internal readonly int Stars;
        internal readonly bool Ranged, Caster, Fixed;
        internal readonly float[] Axis = { 1f, 1f, 1f, 1f, 1f, 1f };
        internal readonly float Size = 1f, Sight = 1f, AnimSpeed = 1f;
        internal readonly float Aggression, Courage, Tactics, Retaliation, Cohesion, SpeciesGroupFactor, FearSensitivity, LossRageBias;
        /// <summary>
        /// 0..2: a flyer weaves only below 2, so all but the dimmest (Tactics -1) do.
        /// </summary>
        internal float Dimness { get { return 1f - Tactics; } }
        internal Individual(uint seed, string species, int stars, bool ranged, bool caster)
        {
            Seed = seed; Species = species; Stars = stars; Ranged = ranged; Caster = caster;
            // Worked example: Stat spread 1 and a draw of +1 give health × 1.12; Stat spread 0 gives 1.
            for (int i = 0; i < 6; i++) Axis[i] = 1f + SpreadScale * Spread[i] * Draw(i);
            Size = 1f + SpreadScale * Spread[6] * Draw(6); Sight = 1f + SpreadScale * Spread[7] * Draw(7);
            // Half the tempo's deviation: tempo 1.08 swings at 1.04 × the animation speed.
            AnimSpeed = 1f + .5f * (Axis[2] - 1f);
            float[] s = Bias(species);
            // Each star adds 0.1 to Courage and Tactics: a two-star creature has seen more fights.
            Aggression = Mathf.Clamp(s[0] + .35f * Draw(8), -1f, 1f); Courage = Mathf.Clamp(s[1] + .35f * Draw(9) + .1f * stars, -1f, 1f);
            Tactics = Mathf.Clamp(.35f * Draw(10) + .1f * stars, -1f, 1f);
            Retaliation = Mathf.Clamp(.35f * Draw(11), -1f, 1f); Cohesion = Mathf.Clamp(.35f * Draw(12), -1f, 1f);
            SpeciesGroupFactor = s[2];
            FearSensitivity = Mathf.Max(.1f, s[3] * (1f + .2f * Draw(13))); LossRageBias = Mathf.Max(0f, s[4] * (1f + .2f * Draw(14)));
        }
        /// <summary>
        /// Fixed: a vanilla body. A boss has a neutral mind; a named character its species' own, with no
        /// random part.
        /// </summary>
        internal Individual(string species, bool ranged, bool caster, bool boss)
        {
            Species = species; Ranged = ranged; Caster = caster; Fixed = true;
            // FNV-1a of the name, so the seed is the same in every process; 0 becomes 1.
            uint h = 2166136261u; foreach (char ch in species) h = (h ^ ch) * 16777619u; Seed = h == 0u ? 1u : h;
            if (boss) return;
            float[] s = Bias(species);
            Aggression = s[0]; Courage = s[1]; SpeciesGroupFactor = s[2]; FearSensitivity = s[3]; LossRageBias = s[4];
        }
        private static float[] Bias(string species) { return Biases.TryGetValue(species, out float[] s) ? s : Default; }
        // A standard normal draw from (seed, index), clamped to ±2.5: Box-Muller on two hashed uniforms.
        private float Draw(int index)
        {
            float u1 = Uniform(2u * (uint)index), u2 = Uniform(2u * (uint)index + 1u);
            return Mathf.Clamp(Mathf.Sqrt(-2f * Mathf.Log(u1)) * Mathf.Cos(2f * Mathf.PI * u2), -2.5f, 2.5f);
        }
        // Adding a half before dividing by 2^32 keeps 0 out, so Log never sees it.
        private float Uniform(uint index)
        {
            uint h = Seed ^ (index * 0x85EBCA6Bu) ^ 0x3C6EF372u;
            h = (h ^ (h >> 16)) * 0x7FEB352Du; h = (h ^ (h >> 15)) * 0x846CA68Bu;
            return ((h ^ (h >> 16)) + .5f) / 4294967296f;
        }
        internal string Summary()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "body hp={0:F2} dmg={1:F2} tempo={2:F2} speed={3:F2} turn={4:F2} poise={5:F2} size={6:F2} sight={7:F2} mind aggression={8:+0.00;-0.00;0} courage={9:+0.00;-0.00;0} tactics={10:+0.00;-0.00;0} retaliation={11:+0.00;-0.00;0} cohesion={12:+0.00;-0.00;0} fear={13:F2} lossRage={14:F2}",
                Axis[0], Axis[1], Axis[2], Axis[3], Axis[4], Axis[5], Size, Sight, Aggression, Courage, Tactics, Retaliation, Cohesion, FearSensitivity, LossRageBias);
        }
    }
}
