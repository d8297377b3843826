/*
 * Plays the visual and sound effects of one present being opened, reusing a pool of child objects
 * that the constructor builds once: ten particle systems, a point light, a fuse line and eight
 * mesh slots for the husk. Start places the effect, reseeds the random source and tints the paper
 * and ribbon materials. Opened, Revealed, Warning, Fuse, FuseEnd and Bulbs are event entry points
 * that emit bursts and arm timers. Tick then advances drifts, pops, the fuse, the light and the
 * husk each frame. All emission is clamped by Room so the systems together stay under
 * MaxParticles, and Tick calls Stop once every timer, the light, the husk and all particles have
 * finished.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Presents.Rules;
using UnityEngine;
using HDLight = UnityEngine.Rendering.HighDefinition.HDAdditionalLightData;
using HDUnit = UnityEngine.Rendering.HighDefinition.LightUnit;

namespace Presents
{
    /// <summary>
    /// Everything that happens between "opening" and "safe at last": the scraps, the
    /// star-burst, the tinsel, the warning drifts, the fuse, the bulbs, the light.
    ///
    /// The box itself is never touched: its husk is drawn from copies of its mesh parts
    /// at the same world pose.
    /// </summary>
    internal sealed class FxOpening
    {
        /// <summary>
        /// Shared ceiling on live particles summed over every system in _all. Room clamps each
        /// request against it, and Tick only stops once the free room is back to this full value.
        /// </summary>
        private const int MaxParticles = 120;
        /// <summary>
        /// Downward acceleration in units per second squared, applied only to the husk body and lid
        /// in StepHusk.
        /// </summary>
        private const float Gravity = 9f;
        /// <summary>
        /// Static scratch list for GetComponentsInChildren in CopyBox; it is cleared after each
        /// copy so no renderer from one box lingers into the next.
        /// </summary>
        private static readonly List<MeshRenderer> _found = new List<MeshRenderer>(16);
        /// <summary>
        /// Fixed pool of husk slots: CopyBox fills at most eight, and any further mesh renderers on
        /// the model are not copied.
        /// </summary>
        private readonly Part[] _parts = new Part[8];

        /// <summary>
        /// Parent of every object this instance creates.
        /// </summary>
        private readonly Transform _root;
        /// <summary>
        /// Moved to floor height in Start and handed to the piece systems.
        /// </summary>
        private readonly Transform _floor;
        /// <summary>
        /// Parent of the husk parts; non-lid parts take local poses under it, so moving it moves
        /// the whole body.
        /// </summary>
        private readonly Transform _body;
        /// <summary>
        /// Shared by the scrap systems and the fuse; Start overwrites their colours on every run.
        /// </summary>
        private readonly Material _paperA, _paperB, _ribbonMat;
        private readonly ParticleSystem _scrapsA, _scrapsB, _confettiA, _confettiB, _links;
        private readonly ParticleSystem _smoke, _snow, _embers, _gold, _flakes;
        /// <summary>
        /// Every particle system, used by Stop to clear them all and by Room to count live
        /// particles.
        /// </summary>
        private readonly ParticleSystem[] _all;
        private readonly Light _light;
        private readonly HDLight _hd;
        private readonly LineRenderer _fuse;
        /// <summary>
        /// The full fuse route built in Fuse, one point per line-renderer vertex.
        /// </summary>
        private readonly Vector3[] _path = new Vector3[18];
        /// <summary>
        /// Working copy of _path in which the burnt part is collapsed onto the tip; this is what
        /// StepFuse hands to the line renderer.
        /// </summary>
        private readonly Vector3[] _left = new Vector3[18];
        /// <summary>
        /// Two slots, so a second warning can run beside the first.
        /// </summary>
        private readonly Drift[] _drift = new Drift[2];
        /// <summary>
        /// Four pending pops; an At of 0 marks a slot as idle.
        /// </summary>
        private readonly Pop[] _pops = new Pop[4];
        /// <summary>
        /// Reseeded in each Start from look and kind.
        /// </summary>
        private FxRand _rnd;
        private PresentKind _kind;
        private Vector3 _size;
        private Vector3 _centre;
        private Vector3 _bodyVel;
        private Vector3 _lidVel;
        /// <summary>
        /// Lid offset from At, integrated separately from the body.
        /// </summary>
        private Vector3 _lidPos;
        /// <summary>
        /// Axis the lid spins about while it flies.
        /// </summary>
        private Vector3 _lidAxis;
        private Quaternion _bodyRot;
        private float _floorY, _lidAngle;
        /// <summary>
        /// Times in Time.time seconds: _huskUntil is when the husk starts shrinking, _holdUntil the
        /// earliest Stop, _choirAt the last choir, _lastStep the previous Tick.
        /// </summary>
        private float _huskUntil, _holdUntil, _choirAt, _lastStep;
        private bool _husk, _lidDown;
        /// <summary>
        /// How StepLight shapes the light's intensity over time.
        /// </summary>
        private enum Glow { None, Fade, Pulse, Flicker }
        private Glow _glow;
        /// <summary>
        /// Peak in lumens, start time and duration of the current glow.
        /// </summary>
        private float _glowPeak, _glowStart, _glowSeconds;
        private bool _fusing;
        /// <summary>
        /// _fuseOwed carries the fractional ember count between frames.
        /// </summary>
        private float _fuseStart, _fuseSeconds, _fuseOwed;
        /// <summary>
        /// Set by Start, cleared by Stop; Tick does nothing while false.
        /// </summary>
        internal bool Active;
        /// <summary>
        /// Time.time when Start ran.
        /// </summary>
        internal float Began;
        /// <summary>
        /// Position passed to Start; the husk and lid are placed relative to it.
        /// </summary>
        internal Vector3 At;
        // A warning drift or the fuse is still running.
        internal bool Critical => Active && (_drift[0].On || _drift[1].On || _fusing);

        /// <summary>
        /// Builds every object up front; n only keeps object and material names apart between
        /// instances.
        /// </summary>
        internal FxOpening(Transform parent, int n)
        {
            _root = New("Opening" + n, parent);
            _floor = New("Floor", _root);
            _body = New("Box", _root);

            // Base colours here are placeholders; Start sets the real ones.
            _paperA = FxAssets.Paper("PaperA" + n, Color.white, 0.35f, 0f);
            _paperB = FxAssets.Paper("PaperB" + n, Color.white, 0.45f, 0f);
            _ribbonMat = FxAssets.Ribbon("Ribbon" + n);
            Material cf = FxAssets.Paper("Confetti" + n, Color.white, 0.4f, 0f);
            Material ch = FxAssets.Paper("Chain" + n, new Color(0.16f, 0.15f, 0.15f), 0.55f, 0.9f);

            // Scraps come in two systems so each can carry one of the two paper materials that
            // Start tints differently.
            _scrapsA = FxParts.Pieces(_root, "ScrapsA", _paperA, FxAssets.Scraps, 0, 3, 60, 0.4f, true, _floor);
            _scrapsB = FxParts.Pieces(_root, "ScrapsB", _paperB, FxAssets.Scraps, 3, 3, 60, 0.4f, true, _floor);
            _confettiA = FxParts.Pieces(_root, "ConfettiA", cf, FxAssets.ConfettiShapes, 0, 4, 60, 0.3f, true, _floor);
            _confettiB = FxParts.Pieces(_root, "ConfettiB", cf, FxAssets.ConfettiShapes, 4, 4, 60, 0.3f, true, _floor);
            _links = FxParts.Pieces(_root, "Links", ch, new[] { FxAssets.Link }, 0, 1, 12, 1.2f, false, _floor);
            _smoke = FxParts.Smoke(_root, "BlackSmoke", new Color(0.085f, 0.04f, 0.04f, 1f), 100, -0.015f);
            _snow = FxParts.Smoke(_root, "SnowPuff", new Color(0.5f, 0.54f, 0.6f, 0.75f), 40, 0.02f);
            _embers = FxParts.Sparks(_root, "Embers", new Color(3.2f, 0.75f, 0.16f, 1f), 60, -0.05f);
            _gold = FxParts.Sparks(_root, "GoldSparks", new Color(3.2f, 2.1f, 0.75f, 1f), 80, 0.55f);
            _flakes = FxParts.Flakes(_root, "Flakes", new Color(0.8f, 0.86f, 0.95f, 0.85f), 60);
            // Room sums particleCount over this array, so a system left out of it would escape the
            // cap.
            _all = new[] { _scrapsA, _scrapsB, _confettiA, _confettiB, _links, _smoke, _snow, _embers, _gold, _flakes };

            // Starts inactive; Shine enables it and EndLight disables it again.
            var go = New("Light", _root).gameObject;
            _light = go.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.shadows = LightShadows.None;
            _light.range = 7f;
            // The HD data component is what lets Shine and StepLight set the intensity in lumens.
            _hd = go.AddComponent<HDLight>();
            go.SetActive(false);

            // Fuse line with one vertex per path point.
            _fuse = FxParts.Ribbon(_root, "Fuse", _ribbonMat, 0.022f, _path.Length);

            for (int i = 0; i < _parts.Length; i++)
            {
                // Parts are parented under _body and stay hidden until CopyBox gives them a mesh.
                var go2 = New("Part", _body).gameObject;
                _parts[i] = new Part { Go = go2, Filter = go2.AddComponent<MeshFilter>(), Renderer = go2.AddComponent<MeshRenderer>() };
                go2.SetActive(false);
            }
        }

        private static Transform New(string name, Transform parent)
        {
            var t = new GameObject(name).transform;
            // Passing false keeps an identity local pose under the parent instead of preserving a
            // world pose.
            t.SetParent(parent, false);
            return t;
        }

        /// <summary>A thing is opening. At is where it was found, not where it sits.</summary>
        internal void Start(Vector3 at, Quaternion rot, PresentKind kind, int look)
        {
            // Clears whatever the previous run left behind before reuse.
            Stop();
            Active = true;
            // Setting _lastStep here makes the first Tick's dt measure from this moment.
            Began = _lastStep = Time.time;
            At = at;
            _kind = kind;
            // Seed from look and kind, for example look 3 gives 21 plus the kind's number.
            _rnd = new FxRand(look * 7 + (int)kind);

            _size = Catalog.Of(kind).Size;
            _bodyRot = rot;
            // The box centre is half its height up along the box's own up axis, so a tilted box
            // gets a tilted centre.
            _centre = at + rot * new Vector3(0, _size.y * 0.5f, 0);
            // Casts from 0.2 above the centre, down up to 4 units; on a miss the floor is taken as
            // 5 cm below At.
            _floorY = Physics.Raycast(_centre + Vector3.up * 0.2f, Vector3.down, out RaycastHit h, 4f,
                                      FxRunner.RoomMask, QueryTriggerInteraction.Ignore)
                ? h.point.y : at.y - 0.05f;
            // The floor marker sits 5 mm above the hit point, under At horizontally.
            _floor.position = new Vector3(at.x, _floorY + 0.005f, at.z);

            // Keeps the run alive for at least one second even if nothing else is happening.
            _holdUntil = Began + 1f;
            // Far in the past, so the first Treasure always passes the 2.5 second choir check.
            _choirAt = -10f;
            // No husk timer until CopyBox sets one.
            _huskUntil = 0f;
            if (_paperA == null || _paperB == null || _ribbonMat == null) return;    // the bundle did not load

            bool gold = kind == PresentKind.GoldHatbox;
            Color paper = Catalog.Of(kind).Grey;
            Color ribbon = RibbonColor(kind);
            // Default second paper is 60% of the way from the kind's grey toward its ribbon
            // colour.
            Color paperB = Color.Lerp(paper, ribbon, 0.6f);
            int ways = FxAssets.Colourways;
            // A colourway overrides the defaults only for a non-negative look whose index modulo
            // the count is below 5; with 8 colourways, look 12 uses index 4 and look 13 keeps the
            // defaults.
            if (look >= 0 && ways > 0 && look % ways < 5)
                FxColourways.Get(kind, look % ways, out paper, out paperB, out ribbon);
            // Each Vary call draws from _rnd, so the order of these three calls fixes which random
            // values each colour gets.
            _paperA.SetColor("_BaseColor", Vary(paper));
            _paperA.SetFloat("_Metallic", gold ? 0.8f : 0f);
            _paperA.SetFloat("_Smoothness", gold ? 0.6f : 0.35f);
            _paperB.SetColor("_BaseColor", Vary(paperB));
            _ribbonMat.SetColor("_BaseColor", Vary(ribbon));
        }

        internal void Stop()
        {
            Active = false;
            // Clear(true) also clears child systems.
            for (int i = 0; i < _all.Length; i++) _all[i].Clear(true);
            EndLight();
            _fuse.enabled = false;
            _fusing = false;
            for (int i = 0; i < _drift.Length; i++) _drift[i].On = false;
            // At 0 marks each pop slot idle so Tick skips it.
            for (int i = 0; i < _pops.Length; i++) _pops[i].At = 0;
            HideHusk();
        }

        /// <summary>±4% brightness, with a little drift in red and blue.</summary>
        private Color Vary(Color c)
        {
            // One brightness factor for all channels, then a separate ±2% on red and blue; for
            // example l 1.03 with a red draw of 0.01 scales red by about 1.04. Alpha is always 1.
            float l = 1f + _rnd.Range(-0.04f, 0.04f);
            return new Color(c.r * l * (1f + _rnd.Range(-0.02f, 0.02f)),
                             c.g * l, c.b * l * (1f + _rnd.Range(-0.02f, 0.02f)), 1f);
        }

        /// <summary>
        /// Fixed ribbon colours per kind; every other kind gets the pale default.
        /// </summary>
        internal static Color RibbonColor(PresentKind k)
        {
            switch (k)
            {
                case PresentKind.StockingFiller: return new Color(0.55f, 0.05f, 0.06f);
                case PresentKind.LongBox: return new Color(0.6f, 0.62f, 0.65f);
                case PresentKind.CrewCrate: return new Color(0.78f, 0.7f, 0.52f);
                case PresentKind.KrampusBox: return new Color(0.2f, 0.18f, 0.18f);
                default: return new Color(0.85f, 0.84f, 0.8f);
            }
        }

        // ---- the husk ----------------------------------------------------------------------

        private void CopyBox(PresentItem item)
        {
            // With no model nothing is copied and no husk runs.
            if (item == null || item.Model == null) return;
            Transform model = item.Model;
            // Passing false collects only active renderers.
            model.GetComponentsInChildren(false, _found);
            // Offsets and rotations are stored in model space so PlaceHusk can re-apply them under
            // _bodyRot.
            Quaternion inv = Quaternion.Inverse(model.rotation);
            int n = 0;
            for (int i = 0; i < _found.Count && n < _parts.Length; i++)
            {
                MeshRenderer r = _found[i];
                MeshFilter f = r.GetComponent<MeshFilter>();
                // Renderers without a mesh are skipped and do not use up a slot.
                if (f == null || f.sharedMesh == null) continue;
                Part p = _parts[n++];
                p.Filter.sharedMesh = f.sharedMesh;
                p.Renderer.sharedMaterials = r.sharedMaterials;
                p.Renderer.shadowCastingMode = r.shadowCastingMode;
                p.Lid = IsLid(r.transform, model);
                p.Pos = inv * (r.transform.position - model.position);
                p.Rot = inv * r.transform.rotation;
                // World scale is stored and later applied as local scale under _body.
                p.Scale = r.transform.lossyScale;
                p.Go.SetActive(true);
            }
            _found.Clear();
            // No usable mesh found: the husk stays off.
            if (n == 0) return;

            _husk = true;
            _lidDown = false;
            _lidAngle = 0;
            _lidPos = Vector3.zero;
            // Random heading in radians; the lid drifts 0.9 units per second along it while rising
            // at 2.6 to 3.3.
            float a = _rnd.Range(0f, 6.2832f);
            _lidVel = new Vector3(Mathf.Cos(a) * 0.9f, _rnd.Range(2.6f, 3.3f), Mathf.Sin(a) * 0.9f);
            // Spin axis is horizontal and perpendicular to the heading, tipped slightly upward, so
            // the lid tumbles as it flies.
            _lidAxis = new Vector3(-Mathf.Sin(a), 0.25f, Mathf.Cos(a)).normalized;
            _body.SetPositionAndRotation(At, _bodyRot);
            // A crew crate's body hops upward; others barely lift.
            _bodyVel = Vector3.up * (_kind == PresentKind.CrewCrate ? 2.1f : 0.4f);
            // The husk holds for 1.1 seconds, then StepHusk shrinks it over a further 0.3.
            _huskUntil = Time.time + 1.1f;
            // Places parts at once so the husk appears in the same frame the box is replaced.
            PlaceHusk(0);
        }

        private void StepHusk(float dt)
        {
            float now = Time.time;
            // Once the 0.3 second shrink window has passed, the parts are hidden and the husk
            // ends.
            if (now > _huskUntil + 0.3f)
            {
                HideHusk();
                return;
            }
            Vector3 at = _body.position;
            // Simple Euler step: velocity first, then position.
            _bodyVel.y -= Gravity * dt;
            at += _bodyVel * dt;
            // rest on the floor and stop — never through it
            if (at.y < _floorY) { at.y = _floorY; _bodyVel = Vector3.zero; }
            // ease the tilt out with an exponential, keeping the yaw
            _bodyRot = Quaternion.Slerp(_bodyRot, Quaternion.Euler(0, _bodyRot.eulerAngles.y, 0),
                                        1f - Mathf.Exp(-6f * dt));
            _body.SetPositionAndRotation(at, _bodyRot);

            // The lid flies until it is falling and its hinge height has come within 5 cm of the
            // floor; it then freezes where it is.
            if (!_lidDown)
            {
                _lidVel.y -= Gravity * dt;
                _lidPos += _lidVel * dt;
                // The lid spins at 260 degrees per second while in the air.
                _lidAngle += 260f * dt;
                _lidDown = _lidVel.y < 0 && At.y + _lidPos.y + _size.y * 0.85f < _floorY + 0.05f;
            }
            // gone stays 0 until _huskUntil, then rises to 1 over 0.3 seconds; 0.15 seconds in,
            // the parts are at half scale.
            PlaceHusk(Mathf.Clamp01((now - _huskUntil) / 0.3f));
        }

        private void PlaceHusk(float gone)
        {
            float t = Time.time;
            float shrink = 1f - gone;
            // The body shakes only while a warning drift or the fuse is running.
            bool vibrate = Critical;
            // Jitter of a few millimetres from mixed sines; the vertical term uses an absolute
            // value so it only lifts and never pushes below the floor.
            Vector3 jitter = vibrate ? new Vector3(
                Mathf.Sin(t * 71f) + Mathf.Sin(t * 43f),
                Mathf.Abs(Mathf.Sin(t * 57f)),
                Mathf.Sin(t * 64f + 1f)) * 0.006f : Vector3.zero;
            Quaternion twist = vibrate ? Quaternion.Euler(
                Mathf.Sin(t * 47f) * 3f, Mathf.Sin(t * 31f) * 2f, Mathf.Sin(t * 59f + 2f) * 3f)
                : Quaternion.identity;
            // The lid turns about a hinge at 85% of the box height.
            Quaternion lid = Quaternion.AngleAxis(_lidAngle, _lidAxis);
            Vector3 hinge = Vector3.up * (_size.y * 0.85f);
            for (int i = 0; i < _parts.Length; i++)
            {
                Part p = _parts[i];
                if (!p.Go.activeSelf) continue;
                Transform t2 = p.Go.transform;
                t2.localScale = p.Scale * shrink;
                if (p.Lid)
                {
                    // Lid parts get a world pose from At plus their own flight offset, so the
                    // body's motion does not carry them.
                    t2.SetPositionAndRotation(
                        At + _lidPos + hinge + lid * (_bodyRot * p.Pos - hinge),
                        lid * _bodyRot * p.Rot);
                }
                else
                {
                    // Body parts take local poses under _body, with jitter and twist added on top.
                    t2.localPosition = jitter + twist * p.Pos;
                    t2.localRotation = twist * p.Rot;
                }
            }
        }

        private void HideHusk()
        {
            _husk = false;
            for (int i = 0; i < _parts.Length; i++)
                if (_parts[i].Go.activeSelf)
                {
                    _parts[i].Go.SetActive(false);
                    // Drops the mesh reference so the slot holds nothing until the next copy.
                    _parts[i].Filter.sharedMesh = null;
                }
        }

        private static bool IsLid(Transform t, Transform model)
        {
            // Walks up from the renderer until the model root; any ancestor named "Lid" in between
            // marks it as a lid part.
            for (Transform p = t; p != null && p != model; p = p.parent)
                if (p.name == "Lid") return true;
            return false;
        }

        // ---- particle helpers with the shared cap ---------------------------------------

        private int Room(int want)
        {
            // Free room left under the cap, capped at the request; with 100 live and a request of
            // 30, 20 are granted.
            int used = 0;
            for (int i = 0; i < _all.Length; i++) used += _all[i].particleCount;
            return Mathf.Clamp(MaxParticles - used, 0, want);
        }

        /// <summary>
        /// With reduced flash, counts are halved, rounding down: 9 becomes 4.
        /// </summary>
        private static int Half(int n) { return Options.ReducedFlash ? n / 2 : n; }

        /// <summary>
        /// Emits one mesh piece with a random 3D orientation and a fast tumble.
        /// </summary>
        private void Piece(ParticleSystem ps, Vector3 at, Vector3 v, float size, float life)
        {
            var e = new ParticleSystem.EmitParams
            {
                position = at, velocity = v, startSize = size, startLifetime = life,
                randomSeed = _rnd.Next(),
                rotation3D = new Vector3(_rnd.Range(0f, 360f), _rnd.Range(0f, 360f), _rnd.Range(0f, 360f)),
                angularVelocity3D = new Vector3(_rnd.Range(-420f, 420f), _rnd.Range(-420f, 420f), _rnd.Range(-420f, 420f)),
            };
            ps.Emit(e, 1);
        }

        /// <summary>
        /// Emits one billboard puff with a random flat rotation and a slow spin.
        /// </summary>
        private void Puff(ParticleSystem ps, Vector3 at, Vector3 v, float size, float life)
        {
            var e = new ParticleSystem.EmitParams
            {
                position = at, velocity = v, startSize = size, startLifetime = life,
                randomSeed = _rnd.Next(), rotation = _rnd.Range(0f, 360f), angularVelocity = _rnd.Range(-25f, 25f),
            };
            ps.Emit(e, 1);
        }

        private void Scraps(int n, float speed)
        {
            n = Room(n);
            for (int i = 0; i < n; i++)
            {
                Vector3 dir = _rnd.Ball();
                // Horizontal direction comes from the random ball; the vertical part is at least
                // 0.5, so every scrap starts moving upward.
                Vector3 v = new Vector3(dir.x, 0.5f + Mathf.Abs(dir.y), dir.z) * (speed * _rnd.Range(0.55f, 1.2f));
                // Start points lie within 40% of the box size around the centre.
                Vector3 spot = _centre + Vector3.Scale(dir, _size * 0.4f);
                // About 55% of scraps use the first paper, the rest the second.
                Piece(_rnd.Value < 0.55f ? _scrapsA : _scrapsB, spot, v,
                      _rnd.Range(0.035f, 0.1f), _rnd.Range(1.2f, 1.5f));
            }
        }

        private void Party(Vector3 at, int n, float speed)
        {
            n = Room(n);
            for (int i = 0; i < n; i++)
            {
                Vector3 dir = _rnd.Ball();
                // Confetti is thrown mostly upward, with 0.7 to 1.3 of vertical speed before
                // scaling.
                Vector3 v = new Vector3(dir.x * 0.8f, 0.7f + Mathf.Abs(dir.y) * 0.6f, dir.z * 0.8f)
                            * (speed * _rnd.Range(0.5f, 1.2f));
                Piece(_rnd.Value < 0.5f ? _confettiA : _confettiB, at + dir * 0.1f, v,
                      _rnd.Range(0.025f, 0.055f), _rnd.Range(1.6f, 2.6f));
            }
        }

        private void Cloud(ParticleSystem ps, Vector3 at, int n, float spread, float speed, float size, float life)
        {
            n = Room(n);
            for (int i = 0; i < n; i++)
            {
                Vector3 dir = _rnd.Ball();
                // Vertical speed is kept small and positive, so clouds spread sideways and rise
                // gently.
                Vector3 v = new Vector3(dir.x, Mathf.Abs(dir.y) * 0.6f + 0.1f, dir.z) * (speed * _rnd.Range(0.4f, 1.1f));
                Puff(ps, at + dir * spread, v, size * _rnd.Range(0.65f, 1.3f), life * _rnd.Range(0.7f, 1.2f));
            }
        }

        private void Spray(ParticleSystem ps, Vector3 at, int n, float speed, float up, float size, float life)
        {
            n = Room(n);
            for (int i = 0; i < n; i++)
            {
                Vector3 dir = _rnd.Ball();
                // up biases every direction upward before scaling by speed.
                Puff(ps, at + dir * 0.08f, (dir + Vector3.up * up) * (speed * _rnd.Range(0.4f, 1.2f)),
                     size * _rnd.Range(0.5f, 1.4f), life * _rnd.Range(0.5f, 1.2f));
            }
        }

        private void Ring(Vector3 at, int n, float speed)
        {
            n = Room(n);
            float a0 = _rnd.Range(0f, 6.2832f);
            for (int i = 0; i < n; i++)
            {
                // n flakes are spaced evenly around a circle from a random start angle, each
                // nudged up to 0.4 of a slot; with n 30 the slots are 12 degrees apart.
                float a = a0 + (i + _rnd.Range(-0.4f, 0.4f)) * 6.2832f / n;
                Vector3 d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                Puff(_flakes, at + d * 0.15f, d * (speed * _rnd.Range(0.85f, 1.15f)) + Vector3.up * _rnd.Range(0.1f, 0.5f),
                     _rnd.Range(0.05f, 0.11f), _rnd.Range(1.1f, 1.9f));
            }
        }

        // ---- reveals ----------------------------------------------------------------------

        private void Treasure(int sparks, int ring)
        {
            // Shared gold burst for treasure reveals: sparks, a flake ring, a warm fading light,
            // the choir and a small shake.
            Spray(_gold, _centre, Half(sparks), 2.6f, 0.9f, 0.055f, 1.1f);
            Ring(_centre, ring, 2.4f);
            Shine(Glow.Fade, new Color(1f, 0.8f, 0.45f), 800, 2f);
            // The choir plays at most once per 2.5 seconds, so a second treasure burst soon after
            // stays silent.
            if (Time.time - _choirAt > 2.5f)
            {
                _choirAt = Time.time;
                FxAudio.Play("choir", _centre, 0.6f, 22f, 1f, 0f);
            }
            FxRunner.SmallShake(_centre, 10f);
        }

        internal void Opened(OpenedInfo i)
        {
            // The husk replaces the box first; each case below then adds bursts and sounds for the
            // kind.
            CopyBox(i.Item);
            // The rip clip name is picked by a random suffix, and pitch varies by ±6%.
            string rip = "rip_" + (1 + _rnd.Below(3));
            float pitch = _rnd.Range(0.94f, 1.06f);
            switch (i.Kind)
            {
                case PresentKind.CrewCrate:
                    Scraps(60, 2.6f);
                    Cloud(_snow, _centre, 22, 0.2f, 1f, 0.55f, 1.6f);
                    Shine(Glow.Fade, new Color(1f, 0.78f, 0.5f), 550, 1f);
                    FxAudio.Play(rip, _centre, 0.7f, 18f, pitch * 0.88f);
                    // a cheap-bell cascade the moment someone reaches in
                    FxAudio.Play("bell", _centre, 0.4f, 20f, 0.5f, 0.08f);
                    // The next two bells are higher and come later, making a rising cascade.
                    FxAudio.Play("bell", _centre, 0.35f, 20f, 0.63f, 0.11f);
                    FxAudio.Play("bell", _centre, 0.35f, 20f, 0.75f, 0.14f);
                    break;
                case PresentKind.KrampusBox:
                    Scraps(14, 2f);
                    Cloud(_smoke, _centre, 26, 0.12f, 0.8f, 0.45f, 2.2f);
                    Spray(_embers, _centre, Half(22), 1.2f, 0.7f, 0.035f, 1.5f);
                    {
                        // The chain links also draw on the shared cap, here up to seven.
                        int n = Room(7);
                        for (int k = 0; k < n; k++)
                        {
                            Vector3 r = _rnd.Ball();
                            Piece(_links, _centre + new Vector3(r.x * 0.12f, 0.1f, r.z * 0.12f),
                                  new Vector3(r.x, 0.8f, r.z) * 0.9f, _rnd.Range(0.045f, 0.06f), 1.6f);
                        }
                    }
                    FxAudio.Play(rip, _centre, 0.65f, 18f, pitch * 0.78f);
                    FxAudio.Play("chain", _centre, 0.6f, 18f, pitch, 0.1f);
                    FxAudio.Play("growl", _centre, 0.35f, 16f, 0.82f, 0.1f);
                    FxRunner.SmallShake(_centre, 10f);
                    break;
                case PresentKind.GoldHatbox:
                    Scraps(14, 2f);
                    Treasure(44, 26);
                    FxAudio.Play(rip, _centre, 0.45f, 15f, pitch * 1.1f);
                    break;
                default:
                    Scraps(25, 2.1f);
                    FxAudio.Play(rip, _centre, 0.6f, 15f, pitch);
                    FxAudio.Play("bell", _centre, 0.28f, 12f,
                                 (i.Kind == PresentKind.StockingFiller ? 1.5f : i.Kind == PresentKind.LongBox ? 0.89f : 1.12f) * pitch, 0.12f);
                    break;
            }
        }

        internal void Revealed(RevealInfo i)
        {
            // A reveal cancels both warning drifts, so Critical stays true only while a fuse
            // burns.
            _drift[0].On = _drift[1].On = false;
            // Brings the husk's end to at most 0.15 seconds from now, never later than it already
            // was.
            _huskUntil = Mathf.Min(_huskUntil, Time.time + 0.15f);
            switch (i.Outcome)
            {
                case Outcome.J1:
                    Cloud(_snow, _centre, 18, 0.15f, 1.2f, 0.5f, 1.4f);
                    Treasure(40, 30);
                    break;
                case Outcome.P1:
                    Party(_centre, 80, 3.2f);
                    FxAudio.Play("horn", _centre, 0.75f, 20f, _rnd.Range(0.95f, 1.06f));
                    FxAudio.Play("pop", _centre, 0.5f, 20f, 1f);
                    break;
                case Outcome.P2:
                    Cloud(_smoke, _centre, 8, 0.06f, 0.5f, 0.22f, 1f);
                    FxAudio.Play("shake_thud", _centre, 0.3f, 8f, 0.9f);
                    break;
                case Outcome.P3:
                    PlayerControllerB who = i.Opener;
                    // This puff is placed 0.4 units in front of the opener's camera, or at the box
                    // centre without a camera.
                    Vector3 snuffAt = (who != null && who.gameplayCamera != null)
                        ? who.gameplayCamera.transform.position + who.gameplayCamera.transform.forward * 0.4f
                        : _centre;
                    Cloud(_snow, snuffAt, 14, 0.1f, 0.9f, 0.3f, 1f);
                    Spray(_flakes, snuffAt, 14, 1.4f, 0.2f, 0.05f, 1f);
                    FxAudio.Play("pop", snuffAt, 0.6f, 14f, 0.55f, 0f, null, false, true);
                    break;
                case Outcome.W1:
                    FxAudio.Play("bell", _centre, 0.35f, 14f, 0.75f);
                    FxAudio.Play("bell", _centre, 0.3f, 14f, 1f, 0.18f);
                    break;
            }
        }

        // ---- a drift of smoke out of the box --------------------------------------------

        internal void Warning(WarningInfo w)
        {
            // Uses the second slot while the first is on; if both are on, the second is
            // overwritten.
            int s = _drift[0].On ? 1 : 0;
            Vector3 to = w.Toward - _centre;
            Vector3 lat = new Vector3(to.x, 0, to.z);
            // A target almost straight above or below has no usable heading, so the drift falls
            // back to world forward.
            if (lat.sqrMagnitude < 0.01f) lat = Vector3.forward;
            // Slope of the target over its horizontal distance, clamped between slightly down and
            // moderately up; 2 up over 4 across gives 0.5, clamped to 0.4.
            float ang = Mathf.Clamp(to.y / Mathf.Max(1f, lat.magnitude), -0.12f, 0.4f);
            Vector3 dir = (lat.normalized + Vector3.up * ang).normalized;
            // Starts 0.4 below the centre but at least 0.35 above the floor.
            Vector3 from = new Vector3(_centre.x, Mathf.Max(_floorY + 0.35f, _centre.y - 0.4f), _centre.z);
            // Reach runs from 1.5 to 10 units; a wall in the way shortens it to 0.3 short of the
            // hit, but not below 0.8.
            float reach = Mathf.Clamp(to.magnitude, 1.5f, 10f);
            if (Physics.Raycast(from, dir, out RaycastHit h, reach, FxRunner.RoomMask, QueryTriggerInteraction.Ignore))
                reach = Mathf.Max(0.8f, h.distance - 0.3f);
            _drift[s] = new Drift { On = true, From = from, Dir = dir, Reach = reach,
                                    Start = Time.time, Seconds = Mathf.Max(0.5f, w.Seconds) };
            // The husk stays up at least as long as the warning lasts, and the run holds half a
            // second longer.
            _huskUntil = Mathf.Max(_huskUntil, Time.time + w.Seconds);
            _holdUntil = Mathf.Max(_holdUntil, Time.time + w.Seconds + 0.5f);
            // one light on a box, whichever drift it is; the second pulses for itself
            if (s == 0 || _glow != Glow.Pulse)
                Shine(Glow.Pulse, new Color(1f, 0.08f, 0.05f), 480, w.Seconds);
            // a longer warning growls lower (rate clamped so it never turns into a siren)
            float k = Mathf.Clamp(4.1f / Mathf.Max(1f, w.Seconds), 0.75f, 1.25f);
            // Examples for k: 4.1 seconds gives 1.0, 2 seconds gives 2.05 clamped to 1.25, and 8
            // seconds gives 0.51 clamped to 0.75. The second slot is pitched a further 12% lower.
            FxAudio.Play("growl", w.Toward + Vector3.up, 1f, 45f, k * (s == 0 ? 1f : 0.88f));
            if (s == 0) FxAudio.Play("shake_growl", _centre, 0.5f, 14f, 0.85f, 0.15f);
        }

        /// <summary>
        /// One smoke drift from the box toward a point; Owed carries fractional puffs between
        /// frames and Puffs counts emitted smoke for the ember cadence.
        /// </summary>
        private struct Drift
        {
            internal bool On;
            internal Vector3 From, Dir;
            internal float Reach, Start, Seconds, Owed;
            internal int Puffs;
        }

        private void StepDrift(ref Drift d, float dt)
        {
            float since = Time.time - d.Start;
            // Turns itself off once its duration has passed.
            if (since > d.Seconds) { d.On = false; return; }
            float frac = Mathf.Clamp01(since / d.Seconds);
            // Speed is chosen so a puff covers the reach in about 2.6 seconds, clamped to 0.45 to
            // 2.6 units per second; a reach of 5.2 gives 2.
            float speed = Mathf.Clamp(d.Reach / 2.6f, 0.45f, 2.6f);
            // the cap is shared; two drifts at once draw a little less
            d.Owed += dt * (_drift[0].On && _drift[1].On ? 9f : 15f);
            // Each whole unit owed is one puff; when the cap is full the unit is spent anyway, so
            // the deficit does not build up into a burst later.
            while (d.Owed >= 1f)
            {
                d.Owed--;
                if (Room(1) == 0) continue;
                // How far along the drift a puff starts grows over the first two thirds of its
                // life, then stays at up to 75% of the reach.
                float s = Mathf.Min(1f, frac * 1.5f) * _rnd.Value * 0.75f;
                Vector3 lat = _rnd.Ball();
                Vector3 p = d.From + d.Dir * (d.Reach * s) + lat * (0.1f + 0.15f * s);
                // Lifetime is cut so a puff fades about when it would pass the end of the reach,
                // plus half a second.
                float life = Mathf.Min(_rnd.Range(1.5f, 2.4f), d.Reach * (1f - s) / speed + 0.5f);
                Puff(_smoke, p, d.Dir * (speed * _rnd.Range(0.8f, 1.15f)) + lat * 0.12f,
                     _rnd.Range(0.28f, 0.5f), life);
                int period = Options.ReducedFlash ? 4 : 2;
                // An ember follows every second smoke puff, or every fourth with reduced flash,
                // and only if room is left.
                if (++d.Puffs % period == 0 && Room(1) == 1)
                    Puff(_embers, p + lat * 0.1f, d.Dir * (speed * _rnd.Range(1f, 1.5f)),
                         _rnd.Range(0.025f, 0.045f), life * 0.8f);
            }
        }

        // ---- the fuse, spiralling in on the box -----------------------------------------

        internal void Fuse(float seconds)
        {
            _fusing = true;
            _fuseStart = Time.time;
            // A floor of 0.2 seconds keeps StepFuse's division and the light's timing sane.
            _fuseSeconds = Mathf.Max(0.2f, seconds);
            _fuseOwed = 0;
            _huskUntil = Time.time + seconds;       // nothing else may hide the box under it
            // The run holds half a second past the burn.
            _holdUntil = Mathf.Max(_holdUntil, Time.time + seconds + 0.5f);
            float a0 = _rnd.Range(0f, 6.2832f);
            float lift = _floorY + _size.y * 0.75f;
            float box = Mathf.Max(_size.x, _size.z) * 0.5f;
            // Spiral from the outside in: f runs from 0 to 1, the angle turns through 2.3 radians
            // and the radius shrinks from 0.75 to 0.02, faster toward the end.
            for (int i = 0; i < _path.Length; i++)
            {
                float f = i / (_path.Length - 1f);
                float a = a0 + (1f - f) * 2.3f;
                float rr = Mathf.Lerp(0.75f, 0.02f, f * (0.6f + 0.4f * f));
                // Outside the box's half-width the fuse lies on the floor with a small ripple;
                // inside it climbs toward 75% of the box height, steeply only near the centre
                // because of the fourth power.
                float y = rr > box ? _floorY + 0.02f + 0.02f * Mathf.Abs(Mathf.Sin(f * 13f))
                                   : Mathf.Lerp(lift, _floorY + 0.03f, Mathf.Pow(rr / box, 4f));
                _path[i] = new Vector3(_centre.x + Mathf.Cos(a) * rr, y, _centre.z + Mathf.Sin(a) * rr);
            }
            _fuse.SetPositions(_path);
            // The line is shown only if the ribbon material exists.
            _fuse.enabled = _ribbonMat != null;
            Shine(Glow.Flicker, new Color(1f, 0.5f, 0.15f), 260, seconds);
            // The clip pitch scales with the burn time; a 3 second fuse plays at about 1.02.
            FxAudio.Play("fuse", _centre, 0.85f, 22f, 3.05f / Mathf.Max(1f, seconds));
        }

        /// <summary>The fuse reached its last bend: the timer has fired, whatever it did.</summary>
        internal void FuseEnd()
        {
            // Guarded, so a repeat call or a call without a fuse changes nothing.
            if (!_fusing) return;
            _fusing = false;
            _fuse.enabled = false;
            EndLight();
            _huskUntil = Time.time - 0.3f;          // let go now
            // A fast burst of scraps as the husk lets go.
            Scraps(40, 4.2f);
        }

        private void StepFuse(float dt)
        {
            // Progress in segment units from 0 to 17; halfway through the burn this is 8.5, so the
            // tip sits midway along segment 8.
            float f = Mathf.Clamp01((Time.time - _fuseStart) / _fuseSeconds) * (_path.Length - 1);
            // Capped at the last segment so seg + 1 stays inside the array at the end of the burn.
            int seg = Mathf.Min((int)f, _path.Length - 2);
            Vector3 tip = Vector3.Lerp(_path[seg], _path[seg + 1], f - seg);
            // Points already burnt are collapsed onto the tip, so the visible line shortens from
            // its start.
            for (int i = 0; i < _path.Length; i++) _left[i] = i <= seg ? tip : _path[i];
            _fuse.SetPositions(_left);
            // The light follows the burning tip.
            _light.transform.position = tip + Vector3.up * 0.15f;
            // About 44 embers per second, or 22 with reduced flash.
            _fuseOwed += dt * Half(44);
            while (_fuseOwed >= 1f)
            {
                _fuseOwed--;
                if (Room(1) == 0) continue;
                Puff(_embers, tip, _rnd.Ball() * _rnd.Range(0.3f, 1.1f) + Vector3.up * 0.5f,
                     _rnd.Range(0.02f, 0.05f), _rnd.Range(0.15f, 0.4f));
            }
            // On average about eight small smoke puffs per second rise from the tip.
            if (_rnd.Value < dt * 8f && Room(1) == 1)
                Puff(_smoke, tip, Vector3.up * 0.35f, 0.12f, 0.9f);
        }

        // ---- the dance floor: four bulbs, popping in a quick random order -------------

        internal void Bulbs()
        {
            // The first pop comes 0.02 seconds from now, and each later one 0.08 to 0.2 seconds
            // after the last.
            float at = 0.02f;
            for (int n = 0; n < _pops.Length; n++)
            {
                Vector3 r = _rnd.Ball();
                _pops[n] = new Pop { At = Time.time + at,
                                     Where = _centre + new Vector3(r.x * 0.5f, 0.3f + Mathf.Abs(r.y) * 0.3f, r.z * 0.5f) };
                // Each pop sound is delayed to match the time its burst fires in Tick.
                FxAudio.Play("pop", _pops[n].Where, 0.65f, 20f, _rnd.Range(0.85f, 1.2f), at);
                at += _rnd.Range(0.08f, 0.2f);
            }
            // Keeps the run alive long enough for all pops to fire.
            _holdUntil = Mathf.Max(_holdUntil, Time.time + 1.5f);
            FxAudio.Play("wind_down", _centre, 0.75f, 28f, 1f, 0.45f);
        }

        private struct Pop { internal float At; internal Vector3 Where; }

        private sealed class Part
        {
            internal GameObject Go;
            internal MeshFilter Filter;
            internal MeshRenderer Renderer;
            internal bool Lid;
            internal Vector3 Pos;
            internal Vector3 Scale;
            internal Quaternion Rot;
        }

        // ---- the point light ------------------------------------------------------------

        private void Shine(Glow mode, Color c, float lumen, float seconds)
        {
            // Replaces whatever glow was running.
            _glow = mode;
            _glowPeak = lumen;
            _glowStart = Time.time;
            _glowSeconds = Mathf.Max(0.1f, seconds);
            _light.color = c;
            _light.transform.position = _centre + Vector3.up * 0.25f;
            // Starts dark; StepLight sets the real level on the next Tick.
            _hd.SetIntensity(0f, HDUnit.Lumen);
            _light.gameObject.SetActive(true);
        }

        private void EndLight()
        {
            _glow = Glow.None;
            _light.gameObject.SetActive(false);
        }

        private void StepLight()
        {
            float since = Time.time - _glowStart;
            float f = since / _glowSeconds;
            float k;
            if (Options.ReducedFlash)
            {
                // With reduced flash every mode becomes the same soft glow: up to 55% of peak,
                // ramped in and out over 0.6 seconds, lasting at least 1.2.
                float total = Mathf.Max(_glowSeconds, 1.2f);
                if (since >= total) { EndLight(); return; }
                k = 0.55f * Mathf.Clamp01(since / 0.6f) * Mathf.Clamp01((total - since) / 0.6f);
            }
            else if (f >= 1f) { EndLight(); return; }
            else if (_glow == Glow.Pulse)
            {
                // Pulse whose rate rises over time, from 1.1 per second by 0.24 more each second.
                float phase = Mathf.Sin(6.2832f * (1.1f * since + 0.12f * since * since));
                // Never below 12% of peak between beats, faded in over 0.15 seconds and out over
                // the last eighth of the duration.
                k = (0.12f + 0.88f * Mathf.Pow(0.5f + 0.5f * phase, 2f)) * Mathf.Clamp01(since / 0.15f) * Mathf.Clamp01((1f - f) * 8f);
            }
            else if (_glow == Glow.Flicker)
                k = 0.7f + 0.3f * Mathf.PerlinNoise(since * 17f, 3.7f);
            else k = Mathf.Clamp01(since / 0.05f) * (1f - f) * (1f - f);
            _hd.SetIntensity(_glowPeak * k, HDUnit.Lumen);
        }

        // ---- the frame ------------------------------------------------------------------

        internal void Tick()
        {
            if (!Active) return;
            float now = Time.time;
            // dt is capped at 0.05 seconds, so a long stall does not cause a large physics jump or
            // a burst of owed particles.
            float dt = Mathf.Min(0.05f, now - _lastStep);
            _lastStep = now;
            for (int i = 0; i < _drift.Length; i++)
                if (_drift[i].On) StepDrift(ref _drift[i], dt);
            for (int i = 0; i < _pops.Length; i++)
            {
                // Idle pop slots and pops not yet due are skipped; a fired pop is marked idle
                // before it emits.
                if (_pops[i].At <= 0 || now < _pops[i].At) continue;
                _pops[i].At = 0;
                Spray(_gold, _pops[i].Where, Half(9), 1.6f, 0.2f, 0.03f, 0.5f);
                Party(_pops[i].Where, 4, 1.2f);
            }
            // The fuse steps before the light, so a flicker follows the tip's position from this
            // same frame.
            if (_fusing) StepFuse(dt);
            if (_glow != Glow.None) StepLight();
            if (_husk) StepHusk(dt);
            // Stops only after the hold time, with no husk, no light and no drift or fuse, and
            // once every particle has died.
            if (now > _holdUntil && !_husk && _glow == Glow.None && !Critical && Room(MaxParticles) == MaxParticles)
                Stop();
        }
    }
}
