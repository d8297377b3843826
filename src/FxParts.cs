/*
 * Builds the Unity particle systems and line renderers that the effects draw with. Every particle
 * builder goes through Make, which adds a child object with a ParticleSystem, gives it the next
 * value of the shared _seed counter and turns emission and shape off, so nothing spawns by itself.
 * Smoke, Sparks, Glints, Flakes and Pieces then add their own mix of flipbook, size curve, drag,
 * noise and collision through the private helpers. Those helpers share the static curves at the
 * end of the class. Ribbon is separate: it makes a LineRenderer that starts disabled.
 */
using UnityEngine;

namespace Presents
{
    // Builders for the particle systems and lines the
    // effects are drawn with.
    internal static class FxParts
    {
        // Sizes a pool and stops it playing.
        private static ParticleSystem Make(
            Transform root, string name, Material mat,
            int max, float gravity)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(root, false);
            ParticleSystem ps = g.AddComponent<ParticleSystem>();
            // A freshly added system may already be playing, so it is stopped and cleared before
            // its seed and main settings are changed.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Every system gets its own fixed seed.
            ps.useAutoRandomSeed = false;
            // Seeds go out in creation order: the first system built gets 1, the next 2, and so
            // on. The same build order therefore gives each system the same random sequence.
            ps.randomSeed = _seed++;

            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.playOnAwake = false;
            // In world space, particles already emitted stay where they are when the root or its
            // parent moves.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = max;
            m.gravityModifier = gravity;

            ParticleSystem.EmissionModule e = ps.emission;
            // With emission and shape off, the system never spawns particles on its own; particles
            // appear only when something emits them into it directly.
            e.enabled = false;
            ParticleSystem.ShapeModule s = ps.shape;
            s.enabled = false;

            ParticleSystemRenderer r = g.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            // Without a material there is nothing to draw.
            r.enabled = mat != null;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // The system is left playing, so whatever is emitted into it is simulated, but it
            // still spawns nothing by itself.
            ps.Play();
            return ps;
        }

        // One flipbook of eight columns.
        private static void Frames(ParticleSystem ps, int rows, bool play)
        {
            ParticleSystem.TextureSheetAnimationModule t = ps.textureSheetAnimation;
            t.enabled = true;
            t.mode = ParticleSystemAnimationMode.Grid;
            // The sheet is eight tiles wide and `rows` tall. In Random row mode, each particle
            // picks one row and animates along its eight tiles.
            t.numTilesX = 8;
            t.numTilesY = rows;
            t.animation = ParticleSystemAnimationType.SingleRow;
            t.rowMode = ParticleSystemAnimationRowMode.Random;
            t.cycleCount = 1;
            if (play)
            {
                // The linear Ramp is scaled by 0.999, so over one cycle a particle steps from the
                // first tile of its row towards the last and ends just short of 1.
                t.frameOverTime = new ParticleSystem.MinMaxCurve(0.999f, Ramp);
            }
            else
            {
                // A fixed frame per particle, picked at
                // random from the start of the row.
                t.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
                t.startFrame = new ParticleSystem.MinMaxCurve(0f, 0.74875f);
            }
        }

        private static void Size(ParticleSystem ps, AnimationCurve c)
        {
            ParticleSystem.SizeOverLifetimeModule m = ps.sizeOverLifetime;
            m.enabled = true;
            // With a multiplier of 1, the curve value is the size factor itself. With Grow, for
            // example, a particle starts at 0.55 times its start size and ends at 1.7 times.
            m.size = new ParticleSystem.MinMaxCurve(1f, c);
        }

        private static void Drag(ParticleSystem ps, float drag)
        {
            ParticleSystem.LimitVelocityOverLifetimeModule v = ps.limitVelocityOverLifetime;
            v.enabled = true;
            // The speed limit is high and undamped, so in practice only the constant drag slows
            // particles. The drag does not scale with particle size or speed.
            v.limit = 100f;
            v.dampen = 0f;
            v.drag = drag;
            v.multiplyDragByParticleSize = false;
            v.multiplyDragByParticleVelocity = false;
        }

        private static void Flutter(ParticleSystem ps, float strength, float frequency)
        {
            ParticleSystem.NoiseModule n = ps.noise;
            n.enabled = true;
            n.strength = strength;
            n.frequency = frequency;
            n.quality = ParticleSystemNoiseQuality.Low;
        }

        // --- systems ------------------------------

        // Smoke rising from a box.
        internal static ParticleSystem Smoke(
            Transform root, string name, Color tint,
            int max, float gravity)
        {
            // Smoke uses three flipbook rows, animated over each particle's life, and swells
            // through the Grow curve.
            Material m = FxAssets.Unlit(name, false, tint, 1, 3);
            ParticleSystem ps = Make(root, name, m, max, gravity);
            Frames(ps, 3, true);
            Size(ps, Grow);
            Flutter(ps, 0.12f, 0.6f);
            return ps;
        }

        // Sparks, slowed down by drag.
        internal static ParticleSystem Sparks(
            Transform root, string name, Color tint,
            int max, float gravity)
        {
            Material m = FxAssets.Unlit(name, true, tint, 5, 1);
            ParticleSystem ps = Make(root, name, m, max, gravity);
            Frames(ps, 1, true);
            // Sparks keep their launch direction, but drag bleeds off their speed, so they stop
            // short instead of flying far.
            Drag(ps, 0.8f);
            return ps;
        }

        // Twinkles around a present.
        internal static ParticleSystem Glints(
            Transform root, string name, Color tint, int max)
        {
            Material m = FxAssets.Unlit(name, true, tint, 6, 1);
            ParticleSystem ps = Make(root, name, m, max, 0f);
            Frames(ps, 1, true);
            return ps;
        }

        // Falling snow, slower than anything else here.
        internal static ParticleSystem Flakes(
            Transform root, string name, Color tint, int max)
        {
            Material m = FxAssets.Unlit(name, false, tint, 4, 1);
            ParticleSystem ps = Make(root, name, m, max, 0.05f);
            // Flakes are not animated, so each flake keeps the one frame it was given at birth.
            Frames(ps, 1, false);
            Size(ps, Late);
            Drag(ps, 1.2f);
            Flutter(ps, 0.25f, 0.5f);
            return ps;
        }

        // The torn-open reveal. Pieces fall with
        // gravity, turn over as they come down and
        // bounce off the floor plane.
        internal static ParticleSystem Pieces(
            Transform root, string name, Material mat,
            Mesh[] shapes, int first, int count, int max,
            float gravity, bool light, Transform floor)
        {
            // Unlike the other builders, Pieces draws with a material the caller supplies.
            ParticleSystem ps = Make(root, name, mat, max, gravity);
            ParticleSystem.MainModule m = ps.main;
            // A rotation per axis, so pieces tumble.
            m.startRotation3D = true;
            Size(ps, Late);
            // Only light pieces get drag and noise, so they drift and waver on the way down. Heavy
            // pieces fall under gravity alone.
            if (light)
            {
                Drag(ps, 1.4f);
                Flutter(ps, 0.5f, 0.9f);
            }

            ParticleSystem.CollisionModule c = ps.collision;
            c.enabled = true;
            c.type = ParticleSystemCollisionType.Planes;
            // Collision is only against the single plane taken from `floor`, not against scene
            // colliders.
            c.SetPlane(0, floor);
            c.bounce = 0.15f;
            c.dampen = 0.5f;
            // The collision radius is a fifth of the particle size, so pieces settle close to the
            // plane.
            c.radiusScale = 0.2f;

            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Mesh;
            // Copied out, never handed over.
            Mesh[] subset = new Mesh[count];
            for (int i = 0; i < count; i++)
            {
                subset[i] = shapes[first + i];
            }
            // Each particle is drawn with one of these meshes.
            r.SetMeshes(subset, count);
            r.enableGPUInstancing = false;
            r.alignment = ParticleSystemRenderSpace.World;
            r.receiveShadows = true;
            return ps;
        }

        // A line, hidden until it is used.
        internal static LineRenderer Ribbon(
            Transform parent, string name, Material mat,
            float width, int points)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            LineRenderer l = g.AddComponent<LineRenderer>();
            l.sharedMaterial = mat;
            // The number of points is fixed here. The renderer stays disabled until a caller turns
            // it on.
            l.positionCount = points;
            l.widthMultiplier = width;
            l.alignment = LineAlignment.View;
            l.generateLightingData = true;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.enabled = false;
            return l;
        }

        /// <summary>
        /// A straight 0 to 1 line, used to step the flipbooks through their tiles.
        /// </summary>
        private static readonly AnimationCurve Ramp =
            AnimationCurve.Linear(0f, 0f, 1f, 1f);
        /// <summary>
        /// Eases from 0.55 at birth to 1.7 at death, so smoke spreads out as it rises.
        /// </summary>
        private static readonly AnimationCurve Grow =
            AnimationCurve.EaseInOut(0f, 0.55f, 1f, 1.7f);
        // Grows quickly to full size, holds, then
        // shrinks away at the end of its life.
        private static readonly AnimationCurve Late =
            new AnimationCurve(
                new Keyframe(0f, 0.3f),
                new Keyframe(0.06f, 1f),
                new Keyframe(0.75f, 1f),
                new Keyframe(1f, 0f));

        /// <summary>
        /// Shared by every system in the process and never reset, so a rebuilt effects object gets
        /// new seeds, not the old ones.
        /// </summary>
        private static uint _seed = 1;
    }
}
