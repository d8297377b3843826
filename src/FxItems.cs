/*
 * Keeps one record per present, created the first time a shake, hold progress or idle start needs
 * one. The record stores the model's rest pose so every wobble can be undone. Tick walks the
 * records: it drops those whose present or model is gone, runs idle beats for nearby idle boxes,
 * then applies the wobble pose and the hold ribbon. Glow lights and ribbon renderers come from
 * pools and return to them on release. Build must run first, because it sets the root and the two
 * shared particle systems that the other methods use.
 */
using System.Collections.Generic;
using UnityEngine;
using Presents.Rules;

namespace Presents;

/* Per-present 3D effects.

   Idle effects run only for boxes near the viewer while the option is on:
   GOLD glints, glows and now and then rings a bell; FILLER glints and
   crinkles; CREW jingles when carried and moved; KRAMPUS twitches, puffs
   smoke and breathes; the rest do nothing.

   A shake wobbles the box and plays the sound for its hint. Holding to open
   plays a music box that speeds up with progress and pulls a ribbon off the
   top. */
internal static class FxItems
{
	/// <summary>
	/// Tick compares squared distance against 20² = 400, which avoids a square root.
	/// </summary>
	private const float IdleRange = 20f;

	/// <summary>
	/// Next is when the next idle beat may fire. HeldAt is the time of the last Progress call.
	/// Phase offsets the sine clocks so boxes do not move in step. Beats counts idle beats, so
	/// sounds can play on only some of them.
	/// </summary>
	private sealed class Rec
	{
		internal PresentItem Item;
		internal Transform Model, Lid;
		internal Vector3 ModelPos, LidPos, LastPos;
		internal Quaternion ModelRot;
		internal bool Idle, Posed;
		internal float Next, ShakeUntil, TwitchUntil, HeldAt, Hold, Phase;
		internal int Beats, MusicStamp;
		internal FxAudio.Voice Music;
		internal LineRenderer Ribbon;
		internal Light Glow;
	}

	private static readonly List<Rec> _recs = new List<Rec>();
	private static readonly Stack<LineRenderer> _ribbons = new Stack<LineRenderer>();
	private static readonly Stack<Light> _lights = new Stack<Light>();
	/// <summary>
	/// Scratch buffer shared by every record; SetPositions copies it into the ribbon, so each
	/// record can refill it in turn.
	/// </summary>
	private static readonly Vector3[] _pts = new Vector3[12];
	private static Transform _root;
	private static ParticleSystem _glints, _smoke;

	/// <summary>
	/// Three glow lights are pooled up front, so at most three gold boxes glow at once; further
	/// boxes go without until a light is returned.
	/// </summary>
	internal static void Build(Transform root)
	{
		_root = root;
		_glints = FxParts.Glints(root, "IdleGlints", new Color(1.5f, 1.35f, 1.0f), 40);
		_smoke = FxParts.Smoke(root, "IdleSmoke", new Color(0.05f, 0.04f, 0.045f), 48, -0.02f);
		for (int i = 0; i < 3; i++)
		{
			var g = new GameObject("IdleGlow");
			g.transform.SetParent(root, false);
			var l = g.AddComponent<Light>();
			l.type = LightType.Point;
			l.color = new Color(1.0f, 0.82f, 0.50f);
			l.range = 2.5f;
			l.shadows = LightShadows.None;
			g.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>()
				.SetIntensity(45f, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
			g.SetActive(false);
			_lights.Push(l);
		}
	}

	/// <summary>
	/// Lookup only, so IdleStop, EndHold and Opened never create a record for a present that had no
	/// effects.
	/// </summary>
	private static Rec Known(PresentItem p)
	{
		for (int i = 0; i < _recs.Count; i++)
			if (object.ReferenceEquals(_recs[i].Item, p)) return _recs[i];
		return null;
	}

	/// <summary>
	/// A new record snapshots the local pose that Rest restores. HeldAt starts at -10 so it already
	/// reads as stale, and the first idle beat waits 2 to 9 seconds.
	/// </summary>
	private static Rec Get(PresentItem p)
	{
		var r = Known(p);
		if (r != null || p == null || p.Model == null) return r;
		r = new Rec { Item = p, Model = p.Model, ModelPos = p.Model.localPosition,
			ModelRot = p.Model.localRotation, HeldAt = -10f,
			Lid = Find(p.Model, "Lid") };
		if (r.Lid != null) r.LidPos = r.Lid.localPosition;
		r.Phase = FxRand.Any.Range(0f, 50f);
		r.Next = Time.time + FxRand.Any.Range(2f, 9f);
		r.LastPos = p.transform.position;
		_recs.Add(r);
		return r;
	}

	private static Transform Find(Transform t, string name)
	{
		if (t.name == name) return t;
		for (int i = 0; i < t.childCount; i++)
		{
			var f = Find(t.GetChild(i), name);
			if (f != null) return f;
		}
		return null;
	}

	internal static void IdleStart(PresentItem p) { var r = Get(p); if (r != null) r.Idle = true; }

	internal static void IdleStop(PresentItem p)
	{
		var r = Known(p);
		if (r == null) return;
		// Clearing TwitchUntil stops a running twitch at once instead of letting it fade.
		r.Idle = false; r.TwitchUntil = 0f;
		GlowOff(r);
	}

	internal static void Shake(PresentItem p, ShakeHint hint)
	{
		var r = Get(p);
		if (r == null) return;
		r.ShakeUntil = Time.time + PresentItem.ShakeSeconds;
		string voice = hint == ShakeHint.Jingle ? "shake_jingle"
			: hint == ShakeHint.Thud ? "shake_thud"
			: hint == ShakeHint.Rattle ? "shake_rattle" : "shake_growl";
		FxAudio.Play(voice, p.transform.position, 0.8f, 8f,
			FxRand.Any.Range(0.95f, 1.05f), 0f, p.transform, loop: false);
	}

	internal static void Progress(PresentItem p, float t)
	{
		var r = Get(p);
		if (r == null) return;
		r.Hold = t; r.HeldAt = Time.time;
		// A new looping music box and one crinkle start only when the stored voice and stamp fail
		// FxAudio.Mine; otherwise the running voice is just retuned.
		if (!FxAudio.Mine(r.Music, r.MusicStamp))
		{
			r.Music = FxAudio.Play("musicbox", p.transform.position,
				0.3f, 12f, 0.85f, 0f, p.transform, loop: true);
			r.MusicStamp = r.Music != null ? r.Music.Stamp : 0;
			FxAudio.Play("crinkle", p.transform.position, 0.35f, 8f,
				1.05f, 0f, p.transform, loop: false);
		}
		if (r.Music != null)
		{
			// Pitch rises with the square of progress. A normal box plays at 0.85 × 1.3 = 1.105 at
			// t = 0.5 and at 0.85 × 2.2 = 1.87 at t = 1. Base goes from 0.25 to 0.45.
			float rate = p.Kind == PresentKind.KrampusBox ? 0.6f : 0.85f;
			r.Music.Src.pitch = rate * (1f + 1.2f * t * t);
			r.Music.Base = 0.25f + 0.2f * t;
		}
		if (r.Ribbon == null)
		{
			r.Ribbon = _ribbons.Count > 0 ? _ribbons.Pop()
				: FxParts.Ribbon(_root, "Ribbon", FxAssets.Ribbon("HoldRibbon"), 0.018f, _pts.Length);
			if (r.Ribbon.sharedMaterial != null)
				r.Ribbon.sharedMaterial.SetColor("_BaseColor", FxOpening.RibbonColor(p.Kind));
		}
	}

	internal static void EndHold(PresentItem p) { var r = Known(p); if (r != null) Release(r); }

	internal static void Opened(PresentItem p)
	{
		var r = Known(p);
		if (r == null) return;
		// The record stays in the list after opening; only Tick removes it, once the present is
		// gone.
		Release(r); GlowOff(r);
		r.Idle = false; r.ShakeUntil = r.TwitchUntil = 0f;
		Rest(r);
	}

	private static void Release(Rec r)
	{
		FxAudio.Stop(r.Music, r.MusicStamp);
		r.Music = null; r.Hold = 0f;
		if (r.Ribbon == null) return;
		r.Ribbon.enabled = false; _ribbons.Push(r.Ribbon); r.Ribbon = null;
	}

	private static void GlowOff(Rec r)
	{
		if (r.Glow == null) return;
		r.Glow.gameObject.SetActive(false); _lights.Push(r.Glow); r.Glow = null;
	}

	private static void Rest(Rec r)
	{
		r.Posed = false;
		if (r.Model != null) { r.Model.localPosition = r.ModelPos; r.Model.localRotation = r.ModelRot; }
		if (r.Lid != null) r.Lid.localPosition = r.LidPos;
	}

	internal static void Tick()
	{
		var eye = FxRunner.Eye;
		float now = Time.time;
		bool watch = Options.IdleEffects && eye != null;
		// Walking backwards lets RemoveAt run without skipping the next entry.
		for (int i = _recs.Count - 1; i >= 0; i--)
		{
			var r = _recs[i];
			// A destroyed present or model compares equal to null in Unity, so its music, ribbon
			// and glow are handed back here.
			if (r.Item == null || r.Model == null)
			{
				Release(r); GlowOff(r); _recs.RemoveAt(i);
				continue;
			}
			// a dropped EndHold must not leave a ribbon frozen forever
			if (r.Ribbon != null && now - r.HeldAt > 0.4f) Release(r);

			if (watch && r.Idle
				&& (r.Item.transform.position - eye.position).sqrMagnitude < IdleRange * IdleRange)
				Idle(r, now);
			else GlowOff(r);
			Pose(r, now);
			if (r.Ribbon != null) Pull(r);
		}
	}

	/// <summary>
	/// The amplitude a is the largest active cause. A shake gives 0.8, an out ribbon gives 0.1 +
	/// 0.75 × Hold² (0.85 at full hold), and a twitch fades linearly from 0.6 over 0.35 seconds.
	/// When a is 0 the model is restored once, as tracked by Posed.
	/// </summary>
	private static void Pose(Rec r, float now)
	{
		float a = 0f, droop = 0f;
		bool shook = now < r.ShakeUntil;
		if (shook) a = 0.8f;
		if (r.Ribbon != null) { a = Mathf.Max(a, 0.1f + 0.75f * r.Hold * r.Hold); droop = 0.014f * r.Hold; }
		if (now < r.TwitchUntil) a = Mathf.Max(a, 0.6f * (r.TwitchUntil - now) / 0.35f);
		if (a <= 0f) { if (r.Posed) Rest(r); return; }
		r.Posed = true;
		float t = (now + r.Phase) * (shook ? 0.45f : 1f);  // slower wobble while a shake holds
		// The offset scale is 0.011 × a, so at a = 0.8 each axis moves up to about 0.009 units,
		// and x up to 1.5 times that.
		r.Model.localPosition = r.ModelPos + new Vector3(
			Mathf.Sin(t * 53f) + 0.5f * Mathf.Sin(t * 87f),
			Mathf.Sin(t * 67f + 1f),
			Mathf.Sin(t * 61f + 2f)) * (0.011f * a);
		r.Model.localRotation = r.ModelRot * Quaternion.Euler(
			Mathf.Sin(t * 49f) * 4f * a,
			Mathf.Sin(t * 37f) * 3f * a,
			Mathf.Sin(t * 59f + 1f) * 5f * a);
		// The lid moves along local up by 0.014 × Hold, pulsing between 70 and 100 percent of
		// that.
		if (r.Lid != null) r.Lid.localPosition = r.LidPos
			+ Vector3.up * (droop * (0.7f + 0.3f * Mathf.Abs(Mathf.Sin(t * 41f))));
	}

	/// <summary>
	/// Builds a 12-point arc in model space starting just above the box top at 1.02 × its height.
	/// The arc reaches out to 0.75 × len, bulges by 0.35 × len × sin(2.6 f), and sways more toward
	/// its free end. len is 0.06 at Hold 0 and 0.56 at Hold 1.
	/// </summary>
	private static void Pull(Rec r)
	{
		float len = 0.06f + 0.5f * r.Hold;
		float now = Time.time + r.Phase;
		float top = Catalog.Of(r.Item.Kind).Size.y * 1.02f;
		for (int i = 0; i < _pts.Length; i++)
		{
			float f = i / (float)(_pts.Length - 1);
			float sway = f * (0.02f + 0.05f * r.Hold);
			_pts[i] = r.Model.TransformPoint(new Vector3(
				f * len * 0.75f,
				top + 0.35f * len * Mathf.Sin(f * 2.6f) + Mathf.Sin(now * 13f - f * 7f) * sway,
				Mathf.Sin(now * 9f - f * 5f) * sway));
		}
		r.Ribbon.SetPositions(_pts);
		r.Ribbon.enabled = r.Ribbon.sharedMaterial != null;
	}

	private static void Idle(Rec r, float now)
	{
		var p = r.Item;
		Vector3 pos = p.transform.position;
		Vector3 size = Catalog.Of(p.Kind).Size;

		if (p.Kind == PresentKind.GoldHatbox)
		{
			// The glow follows the box on every idle tick, not only on beats.
			if (r.Glow == null && _lights.Count > 0)
			{
				r.Glow = _lights.Pop();
				r.Glow.gameObject.SetActive(true);
			}
			if (r.Glow != null) r.Glow.transform.position = pos + Vector3.up * 0.45f;
		}

		if (now < r.Next) return;
		bool moved;
		switch (p.Kind)
		{
			case PresentKind.StockingFiller:
				r.Next = now + FxRand.Any.Range(8f, 15f);
				for (int i = 0; i < 3; i++) Glint(r, size, FxRand.Any.Range(0.03f, 0.07f), FxRand.Any.Range(0.5f, 1.1f), false);
				FxAudio.Play("crinkle", pos, 0.18f, 6f, FxRand.Any.Range(0.9f, 1.15f), 0f, p.transform, loop: false);
				break;
			case PresentKind.CrewCrate:
				r.Next = now + FxRand.Any.Range(1.7f, 3.1f);
				Vector3 d = pos - r.LastPos;
				// The crate counts as moved when it travelled more than 1 unit since the previous
				// beat.
				moved = d.sqrMagnitude > 1f;
				r.LastPos = pos;
				if (p.isHeld && moved)
					FxAudio.Play("shake_jingle", pos, 0.35f, 9f, FxRand.Any.Range(0.7f, 0.95f), 0f, p.transform, loop: false, missable: true);
				break;
			case PresentKind.KrampusBox:
				r.Next = now + FxRand.Any.Range(6f, 12f);
				// This matches the 0.35-second fade in Pose, so the twitch starts at full
				// strength.
				r.TwitchUntil = now + 0.35f;
				for (int i = 0; i < 5; i++)
				{
					Vector3 o = FxRand.Any.Ball();
					var e = new ParticleSystem.EmitParams
					{
						position = r.Model.TransformPoint(new Vector3(o.x * size.x * 0.4f, size.y * 0.8f, o.z * size.z * 0.4f)),
						velocity = new Vector3(o.x * 0.1f, FxRand.Any.Range(0.12f, 0.3f), o.z * 0.1f),
						startSize = FxRand.Any.Range(0.08f, 0.16f), startLifetime = FxRand.Any.Range(1.2f, 2.0f),
						rotation = FxRand.Any.Range(0f, 360f), randomSeed = FxRand.Any.Next()
					};
					_smoke.Emit(e, 1);
				}
				// Breath plays on beats 1, 3, 5 and so on, once every other puff.
				if (++r.Beats % 2 == 1)
					FxAudio.Play("breath", pos, 0.45f, 6f, FxRand.Any.Range(0.92f, 1.05f), 0.1f, p.transform, loop: false);
				break;
			case PresentKind.GoldHatbox:
				r.Next = now + FxRand.Any.Range(2.6f, 4.4f);
				Glint(r, size, 0.2f, 1.4f, true);
				// The bell rings on beats 1, 4, 7 and so on, once every three glints.
				if (++r.Beats % 3 == 1)
					FxAudio.Play("bell", pos, 0.14f, 10f, FxRand.Any.Range(0.49f, 0.53f), 0f, p.transform, loop: false);
				break;
			default:
				// Kinds without idle effects check again only an hour later.
				r.Next = now + 3600f;
				break;
		}
	}

	private static void Glint(Rec r, Vector3 size, float scale, float life, bool star)
	{
		Vector3 o = FxRand.Any.Ball();
		// A star sits near the top centre at 1.45 × box height. Other glints spread within 0.55 of
		// the width and depth, starting at 0.75 × height and rising with |o.y|.
		Vector3 lp = star
			? new Vector3(o.x * 0.05f, size.y * 1.45f, o.z * 0.05f)
			: new Vector3(o.x * size.x * 0.55f, size.y * (0.75f + 0.5f * Mathf.Abs(o.y)), o.z * size.z * 0.55f);
		var e = new ParticleSystem.EmitParams
		{
			position = r.Model.TransformPoint(lp), velocity = Vector3.zero,
			startSize = scale, startLifetime = life,
			rotation = FxRand.Any.Range(-20f, 20f), randomSeed = FxRand.Any.Next()
		};
		_glints.Emit(e, 1);
	}
}
