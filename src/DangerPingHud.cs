/*
 * A double tap of one Alt key casts a ray from the screen center, takes the nearest hit that is
 * not part of the local player, and marks it only if the point passes the screen, range, cover and
 * mist checks. The resulting local alert goes to the server, which keeps a set of listening peers,
 * limits each author to 16 submissions per one-second window, and forwards each alert to listeners
 * within 100 units of its sender. Receivers keep one alert per author, blend tracked positions
 * between samples, and expire alerts or turn stalled tracking into a last-seen phase. While a
 * character stays visible, the local alert is resent at most every 0.125 s; losing sight freezes
 * it and sends it once more.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PlayerMapLayers;

// A quick double Alt tap marks the aimed-at character or surface once raycasts, line of sight and the mist check confirm it.
internal sealed class DangerPingHud : MonoBehaviour
{
    /// <summary>
    /// Takes a viewport point: z above zero means in front of the camera, and x and y must lie
    /// within 0 to 1 inclusive.
    /// </summary>
    internal static bool OnScreen(Vector3 p) => p.z > 0f && p.x >= 0f && p.x <= 1f && p.y >= 0f && p.y <= 1f;

    internal static void Receive(long author, DangerPhase phase, Vector3 origin, Vector3 point,
        string name, DangerSample sample)
    {
        var hud = _instance;
        // Alerts are dropped when no HUD or local player exists, pings are off locally, or the
        // local player is more than 100 units from the sender.
        if (!hud || !Player.m_localPlayer || !EnabledLocally || !DangerAlert.InRange(Player.m_localPlayer.transform.position, origin)) return;
        var now = Time.unscaledTime;
        if (!hud._nearby.TryGetValue(author, out var alert)) hud._nearby[author] = alert = new DangerAlert();
        // Blending starts from where the alert is drawn right now, so a new sample arriving
        // mid-blend continues from the shown position instead of jumping.
        var oldPoint = alert.DrawPoint(now);
        // Blends only between consecutive tracking samples of the same name that are still live
        // and moved under 4 units (16 squared); a 5 unit jump gives 25 and snaps.
        alert.BlendPositions = phase == DangerPhase.Tracking && alert.Phase == phase && alert.Name == name &&
            now < alert.Expires && (point - oldPoint).sqrMagnitude < 16f;
        alert.PreviousPoint = oldPoint;
        alert.Phase = phase; alert.Point = point; alert.Body = sample.Body; alert.Origin = origin; alert.Name = name;
        // Expiry counts from local receive time using the remaining lifetime the sender reported.
        alert.Updated = now; alert.Expires = alert.Updated + sample.Remaining;
    }

    void Awake()
    {
        _instance = this;
        // Layers that block line of sight for the visibility checks.
        _coverMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "viewblock");
        // Aiming also hits character and hitbox layers so a ray can land on a creature.
        _aimMask = _coverMask | LayerMask.GetMask("character", "character_net", "character_noenv", "hitbox");
    }

    void OnDestroy()
    {
        Clear();
        if (_targetAudio)
        {
            // The clip is created at runtime by LoadTargetClip, so it is destroyed along with its
            // source.
            Destroy(_targetAudio.clip);
            Destroy(_targetAudio);
        }
        _instance = null;
    }
    /// <summary>
    /// Dropping a pending first tap on focus loss keeps a tap made before leaving from pairing with
    /// one made after returning.
    /// </summary>
    void OnApplicationFocus(bool focus) { if (!focus) _tap = default; }

    private void Clear()
    {
        StopTargetSound();
        _nameplates.Clear(); _tap = default; _target = null; _own = null; _nearby.Clear(); _draw = false;
    }

    private void PlayTargetSound()
    {
        // The source is created lazily; if the clip cannot be built, nothing is created and the
        // next call tries loading again.
        if (!_targetAudio)
        {
            var clip = LoadTargetClip();
            if (!clip) return;
            _targetAudio = gameObject.AddComponent<AudioSource>();
            _targetAudio.playOnAwake = false;
            _targetAudio.loop = false;
            // A spatial blend of zero makes the sound 2D, so its level does not depend on where
            // the HUD object sits.
            _targetAudio.spatialBlend = 0f;
            _targetAudio.bypassReverbZones = true;
            _targetAudio.clip = clip;
        }
        var audio = AudioMan.instance;
        if (!_targetAudio.outputAudioMixerGroup) _targetAudio.outputAudioMixerGroup = EffectsMixer(audio);
        // When routed through a mixer group the volume stays 1 and the level is left to that
        // group; only with no group but a master mixer is the SFX volume applied directly.
        _targetAudio.volume = !_targetAudio.outputAudioMixerGroup && audio && audio.m_masterMixer
            ? AudioMan.GetSFXVolume() : 1f;
        _targetAudio.Play();
    }

    private static AudioMixerGroup EffectsMixer(AudioMan audio)
    {
        if (!audio) return null;
        if (audio.m_guiMixer) return audio.m_guiMixer;
        if (!audio.m_masterMixer) return null;
        AudioMixerGroup sfx = null;
        // Scans every group: one named GUI wins at once, otherwise the last group named SFX is
        // kept, ignoring case.
        foreach (var group in audio.m_masterMixer.FindMatchingGroups(string.Empty))
        {
            if (string.Equals(group.name, "GUI", StringComparison.OrdinalIgnoreCase)) return group;
            if (string.Equals(group.name, "SFX", StringComparison.OrdinalIgnoreCase)) sfx = group;
        }
        return sfx;
    }

    private void StopTargetSound()
    {
        if (_targetAudio && _targetAudio.isPlaying) _targetAudio.Stop();
    }

    /// <summary>
    /// Reads an embedded mono 16-bit PCM WAV with its data chunk directly after the format fields,
    /// so the header is read at fixed offsets.
    /// </summary>
    private static AudioClip LoadTargetClip()
    {
        const string name = "SE_Navi_LockOnEnemy";
        using var stream = typeof(DangerPingHud).Assembly.GetManifestResourceStream(
            "PlayerMapLayers." + name + ".wav");
        using var reader = new BinaryReader(stream);
        stream.Position = 20; // Audio format and channel count.
        if (reader.ReadUInt16() != 1 || reader.ReadUInt16() != 1) throw new InvalidDataException(name);
        var rate = reader.ReadInt32();
        stream.Position = 34; // Skips byte rate and block align to the bits per sample.
        // The bits per sample must be 16 and the next four bytes must equal a fixed chunk tag.
        if (reader.ReadUInt16() != 16 || reader.ReadUInt32() != 0x61746164u) throw new InvalidDataException(name);
        var bytes = reader.ReadInt32();
        // The byte count must be even and match exactly the rest of the stream; 88200 bytes gives
        // 44100 samples.
        if (rate <= 0 || bytes <= 0 || bytes % 2 != 0 || bytes != stream.Length - stream.Position)
            throw new InvalidDataException(name);
        var samples = new float[bytes / 2];
        // Dividing by 32768 maps each sample into [-1, 1): -32768 becomes -1 and 16384 becomes
        // 0.5.
        for (var i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
        var clip = AudioClip.Create(name, samples.Length, 1, rate, false);
        if (clip && clip.SetData(samples, 0)) return clip;
        if (clip) UnityEngine.Object.Destroy(clip);
        Plugin.Log.LogWarning("Unity could not load the targeting sound.");
        return null;
    }

    /// <summary>
    /// One alert per author id; Receive updates the entry in place.
    /// </summary>
    private readonly Dictionary<long, DangerAlert> _nearby = new();
    /// <summary>
    /// Reused so expired keys are removed after the dictionary enumeration ends.
    /// </summary>
    private readonly List<long> _expired = new();
    private readonly DangerTargetGraphic _graphic = new();
    private readonly DangerNameplates _nameplates = new();
    /// <summary>
    /// _player and _world remember the session; when either changes, LateUpdate clears all state.
    /// </summary>
    private Player _player; private ZNet _world; private AltDoubleTap _tap; private DangerAlert _own; private Character _target;
    private AudioSource _targetAudio;
    private Vector3 _targetHit; private Vector2 _targetSize;
    private float _nextSample; private int _aimMask; private int _coverMask; private bool _draw;
    private static DangerPingHud _instance;
    /// <summary>
    /// Bound once to Player's TakeInput method via reflection.
    /// </summary>
    private static readonly Func<Player, bool> TakesInput =
        AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.DeclaredMethod(typeof(Player), "TakeInput"));
    private static bool EnabledLocally => Plugin.IsEnabled && (NavigationSettings.DangerPings?.Value ?? false);
    /// <summary>
    /// Returns 0 when neither Alt key went down this frame; the left key is checked first.
    /// </summary>
    private static KeyCode ReadAltDown() => Input.GetKeyDown(KeyCode.LeftAlt) ? KeyCode.LeftAlt
        : Input.GetKeyDown(KeyCode.RightAlt) ? KeyCode.RightAlt : 0;

    void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (!ReferenceEquals(player, _player) || !ReferenceEquals(_world, ZNet.instance))
        { Clear(); _player = player; _world = ZNet.instance; DangerPingRelay.NewLocalSession(); }
        if (!_player || !_world) return;
        var enabled = EnabledLocally;
        // Called every frame, but the relay only sends when the enabled state changes.
        DangerPingRelay.ListenLocally(enabled);
        if (!enabled || _player.IsDead() || _player.IsTeleporting()) { Clear(); return; }
        if (!NavigationSettings.TargetSound.Value) StopTargetSound();
        var cam = Utils.GetMainCamera(); var now = Time.unscaledTime;
        // Drawing requires a visible HUD, a player taking input, and no large map, radial menu or
        // build menu.
        _draw = cam && Hud.instance && !Hud.IsUserHidden() && Hud.instance.IsVisible() && TakesInput(_player) &&
            !MapBridge.IsLargeMapOpen() && !Hud.InRadial() && !Hud.IsPieceSelectionVisible();
        // Hiding the HUD or holding Tab discards any pending first tap.
        if (!_draw || Input.GetKey(KeyCode.Tab)) _tap = default;
        else if (ReadAltDown() is { } key && key != 0 && _tap.Press(key, now)) MarkAim(cam, now);
        UpdateOwn(cam, now);
        _expired.Clear();
        foreach (var item in _nearby)
        {
            var alert = item.Value;
            // A received tracking alert without updates for 0.65 s becomes last-seen from the 0.65
            // s mark: updated at 10.0 and expiring at 17.0, at 10.7 it freezes at 10.65 and now
            // expires at 13.65.
            if (alert.Phase == DangerPhase.Tracking && now - alert.Updated > 0.65f && alert.Updated + 0.65f < alert.Expires)
                alert.Freeze(alert.Updated + 0.65f);
            // Alerts also leave once the local player is more than 100 units from the sender's
            // origin.
            if (now >= alert.Expires || !DangerAlert.InRange(_player.transform.position, alert.Origin)) _expired.Add(item.Key);
        }
        foreach (var id in _expired) _nearby.Remove(id);
        _nameplates.Update(_own, _target, _nearby, _draw);
    }

    private void MarkAim(Camera cam, float now)
    {
        var ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
        // Extending the ray by the camera-to-player distance lets a camera behind the player still
        // reach about 100 units past it.
        var hits = Physics.RaycastAll(ray, DangerAlert.Range + Vector3.Distance(ray.origin, _player.transform.position), _aimMask, QueryTriggerInteraction.Ignore);
        var best = float.PositiveInfinity;
        var hit = new RaycastHit();
        // RaycastAll returns hits unordered, so the nearest one is chosen by hand while skipping
        // the player's own colliders.
        foreach (var candidate in hits)
        {
            if (candidate.distance < best && !candidate.collider.transform.IsChildOf(_player.transform))
            {
                best = candidate.distance;
                hit = candidate;
            }
        }
        if (!hit.collider) return;
        var target = hit.collider.GetComponentInParent<Character>();
        // Aiming at a player or a dead character cancels the mark entirely instead of marking the
        // surface.
        if (target && (target.IsPlayer() || target.IsDead())) return;
        // Lifting the marker 0.08 along the normal keeps the linecasts from striking the surface
        // it sits on.
        var marker = hit.point + hit.normal * 0.08f;
        if (!VisibleFromSender(cam, marker)) return;
        // The target's center is used when visible, otherwise the lifted hit point.
        var point = target && VisibleFromSender(cam, target.GetCenterPoint()) ? target.GetCenterPoint() : marker;
        _target = target;
        if (target)
        {
            // Stored in the target's local space so UpdateOwn can follow the same spot as the
            // target moves.
            _targetHit = target.transform.InverseTransformPoint(marker);
            _targetSize = TargetSize(target);
        }
        // A surface mark uses phase 0 with an empty name, which DangerAlert.Valid requires for
        // that phase.
        _own = new DangerAlert { Phase = target ? DangerPhase.Tracking : default, Point = point, Origin = _player.transform.position,
            Name = target ? DisplayName(target) : "", Expires = now + DangerAlert.Lifetime };
        if (target) _own.Body = SizeFromPoint(target, point);
        // Schedules the first resend one sample interval after the initial send.
        _nextSample = now + DangerAlert.SampleInterval;
        DangerPingRelay.Send(_own, now);
        if (target && NavigationSettings.TargetSound.Value) PlayTargetSound();
    }

    private static string DisplayName(Character target)
    {
        var name = target.GetHoverName();
        // When the hover name is just the localized m_name, the raw m_name is sent instead of this
        // client's translation.
        if (string.IsNullOrWhiteSpace(name) || name == Localization.instance.Localize(target.m_name))
            name = target.m_name;
        if (string.IsNullOrWhiteSpace(name)) name = "Danger";
        name = name.Replace('\n', ' ').Replace('\r', ' ').Trim();
        // Names are capped at 64 characters, the limit DangerAlert.Valid enforces on server and
        // receivers.
        return name.Length <= 64 ? name : name.Substring(0, 64);
    }

    /// <summary>
    /// Returns the horizontal radius and the height from the collider center to the top, widened by
    /// the model's bones and eye.
    /// </summary>
    private static Vector2 TargetSize(Character target)
    {
        var bounds = target.GetCollider().bounds;
        var radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
        var squaredRadius = radius * radius;
        // Bones far outside the collider are ignored so a displaced model does not inflate the size.
        var top = target.m_eye ? Mathf.Max(bounds.max.y, target.m_eye.position.y) : bounds.max.y;
        var visual = target.GetVisual();
        if (visual)
        {
            // Bones farther than twice the collider diagonal are skipped: a 1 by 2 by 1 box gives
            // a limit of 24, about 4.9 units.
            var limit = 4f * bounds.size.sqrMagnitude;
            foreach (var renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!renderer.enabled) continue;
                foreach (var bone in renderer.bones)
                {
                    if (!bone) continue;
                    var offset = bone.position - bounds.center;
                    if (offset.sqrMagnitude > limit) continue;
                    squaredRadius = Mathf.Max(squaredRadius, offset.x * offset.x + offset.z * offset.z);
                    top = Mathf.Max(top, bounds.center.y + offset.y);
                }
            }
        }
        // Height is at least 0.12, and ValidBody substitutes the default size when either value
        // falls outside (0, 60].
        return DangerSample.ValidBody(new Vector2(Mathf.Sqrt(squaredRadius), Mathf.Max(0.12f, top - bounds.center.y)));
    }

    /// <summary>
    /// Adds how far the point lies below the center to the stored height, keeping the top fixed:
    /// height 1.0, center y 5, point y 4.5 gives 1.5.
    /// </summary>
    private Vector2 SizeFromPoint(Character target, Vector3 point) => new Vector2(_targetSize.x,
        Mathf.Max(0.12f, _targetSize.y + target.GetCenterPoint().y - point.y));

    private void UpdateOwn(Camera cam, float now)
    {
        if (_own == null) return;
        // An expired own alert is dropped together with its target.
        if (now >= _own.Expires) { _own = null; _target = null; return; }
        // Surface and last-seen alerts have nothing to follow, so only tracking continues.
        if (_own.Phase != DangerPhase.Tracking) return;
        if (_draw && _target && !_target.IsDead())
        {
            var point = _target.GetCenterPoint();
            var proven = VisibleFromSender(cam, point);
            if (!proven)
            {
                // Falls back to the originally hit spot on the target when its center is hidden.
                point = _target.transform.TransformPoint(_targetHit);
                proven = VisibleFromSender(cam, point);
            }
            if (proven)
            {
                _own.Point = point;
                _own.Body = SizeFromPoint(_target, point);
                // Throttles resends to at most eight per second, below the server's limit of 16.
                if (now >= _nextSample)
                {
                    _nextSample = now + DangerAlert.SampleInterval;
                    DangerPingRelay.Send(_own, now);
                }
                return;
            }
        }
        _target = null;
        // Losing sight, hiding the HUD or the target dying freezes the alert into last-seen and
        // sends it once; later frames return at the phase check.
        _own.Freeze(now);
        DangerPingRelay.Send(_own, now);
    }

    /// <summary>
    /// The point must be on screen, within 100 units of the player, clear of cover from both camera
    /// and eye, and not blocked by mist.
    /// </summary>
    private bool VisibleFromSender(Camera cam, Vector3 point) => OnScreen(cam.WorldToViewportPoint(point)) &&
        DangerAlert.InRange(_player.transform.position, point) &&
        !Physics.Linecast(cam.transform.position, point, _coverMask, QueryTriggerInteraction.Ignore) &&
        !Physics.Linecast(_player.GetEyePoint(), point, _coverMask, QueryTriggerInteraction.Ignore) &&
        !ParticleMist.IsMistBlocked(_player.GetEyePoint(), point);

    void OnGUI()
    {
        // Drawing only on Repaint keeps the graphics from being issued once per GUI event.
        if (!_draw || !_player || Event.current.type != EventType.Repaint ||
            ((_own == null && _nearby.Count == 0) || MapBridge.IsLargeMapOpen())) return;
        var cam = Utils.GetMainCamera(); if (!cam) return;
        // The GUI state is saved and restored in finally so other mods' GUI is unaffected even if
        // drawing throws.
        var oldDepth = GUI.depth;
        var oldColor = GUI.color;
        var oldContentColor = GUI.contentColor;
        try
        {
            GUI.depth = -35; GUI.contentColor = Color.white;
            var now = Time.unscaledTime; var settings = NavigationSettings.TargetStyle.Value;
            // The own alert is drawn only while its point stays within range of the player.
            if (_own != null && DangerAlert.InRange(_player.transform.position, _own.Point)) _graphic.Draw(cam, _own, settings, now);
            foreach (var alert in _nearby.Values) _graphic.Draw(cam, alert, settings, now);
        }
        finally { GUI.contentColor = oldContentColor; GUI.color = oldColor; GUI.depth = oldDepth; }
    }
}

// A second tap of the same Alt key within 350 ms marks the aim; any other key resets the sequence.
internal struct AltDoubleTap
{
    private KeyCode _first; private float _time;
    internal bool Press(KeyCode key, float now)
    {
        if (key is not (KeyCode.LeftAlt or KeyCode.RightAlt)) { this = default; return false; }
        // The now >= _time check rejects a clock that went backward; taps at 2.00 and 2.30
        // succeed, at 2.00 and 2.40 the second becomes a new first tap.
        if (_first == key && now >= _time && now - _time <= 0.35f) { this = default; return true; }
        // After a success the state resets, so a third tap starts a new sequence.
        _first = key; _time = now; return false;
    }
}

// The remaining lifetime of an alert, followed by the target's body size when one is known.
internal struct DangerSample : ISerializableParameter
{
    internal static readonly Vector2 DefaultBody = new(.55f, .75f);
    /// <summary>
    /// Both sides must lie within (0, 60]; anything else, including zero or NaN, yields the default
    /// size.
    /// </summary>
    internal static Vector2 ValidBody(Vector2 size) => size is { x: > 0f and <= 60f, y: > 0f and <= 60f } ? size : DefaultBody;
    internal float Remaining; internal Vector2 Body;

    public void Serialize(ref ZPackage package)
    { package.Write(Remaining); if (Body != Vector2.zero) { package.Write(Body.x); package.Write(Body.y); } }

    public void Deserialize(ref ZPackage package)
    {
        Remaining = package.ReadSingle();
        // A body is read only if at least 8 bytes remain; otherwise it stays zero.
        Body = package.Size() - package.GetPos() >= 8 ? ValidBody(new(package.ReadSingle(), package.ReadSingle())) : Vector2.zero;
    }
}

/// <summary>
/// Holds one alert's state, used both for the local alert and for each received one.
/// </summary>
internal sealed class DangerAlert
{
    internal const float Range = 100f;
    internal const float Lifetime = 7f;
    internal const float LastSeenTime = 3f;
    internal const float SampleInterval = .125f;
    internal DangerPhase Phase; internal Vector3 Point; internal Vector3 Origin;
    internal Vector3 PreviousPoint; internal Vector2 Body; internal RectTransform NativeName;
    internal bool BlendPositions;
    internal string Name; internal float Expires; internal float Updated;
    internal static bool InRange(Vector3 a, Vector3 b) => (a - b).sqrMagnitude <= Range * Range;
    /// <summary>
    /// Lerp clamps its factor, so blending ends after half a sample interval: 0.03 s after an
    /// update it is about halfway there.
    /// </summary>
    internal Vector3 DrawPoint(float now) => BlendPositions && Phase == DangerPhase.Tracking ? Vector3.Lerp(PreviousPoint, Point, (now - Updated) / (SampleInterval / 2)) : Point;
    internal void Freeze(float now) { Phase = DangerPhase.LastSeen; Expires = now + LastSeenTime; }
    /// <summary>
    /// Phase must be 0 to 2, remaining positive and within that phase's limit, and the name up to
    /// 64 characters, empty only for phase 0.
    /// </summary>
    internal static bool Valid(int phase, float remaining, string name) => phase is >= 0 and <= 2 &&
        remaining > 0f && remaining <= (phase == (int)DangerPhase.LastSeen ? LastSeenTime : Lifetime) &&
        name != null && name.Length <= 64 && (phase == 0 ? name.Length == 0 : name.Length > 0);
}

// The server keeps the peers that listen for alerts and forwards each submitted alert to those within range of its sender.
internal static class DangerPingRelay
{
    private const string Listen = "PML_DangerListen_v1", Submit = "PML_DangerSubmit_v1", Show = "PML_DangerShow_v1";
    private static ZRoutedRpc _router; private static bool? _listening;
    private static readonly Dictionary<long, Listener> Listeners = new();
    /// <summary>
    /// Per-author window start and submission count used for rate limiting.
    /// </summary>
    private sealed class Listener { internal float Window; internal int Count; }
    internal static void Register(ZRoutedRpc router)
    {
        // Clears listeners and the listen state before binding to a new router.
        Reset();
        router.Register<bool>(Listen, OnListen);
        router.Register<int, Vector3, string, DangerSample>(Submit, OnSubmit);
        router.Register<long, int, Vector3, Vector3, string, DangerSample>(Show, OnShow);
        _router = router;
    }
    internal static void Reset() { _router = null; _listening = null; Listeners.Clear(); }
    internal static void NewLocalSession() => _listening = null;
    /// <summary>
    /// Ready only when the registered router is the current one and this process is the server or
    /// has a ready server peer.
    /// </summary>
    private static bool Ready => _router != null && ReferenceEquals(_router, ZRoutedRpc.instance) && ZNet.instance &&
        (ZNet.instance.IsServer() || (ZNet.instance.GetServerPeer()?.IsReady() ?? false));
    internal static void ListenLocally(bool enabled)
    {
        // A null _listening always differs from the argument, so the first call after a reset
        // always sends.
        if (!Ready || _listening == enabled) return;
        _router.InvokeRoutedRPC(Listen, enabled);
        _listening = enabled;
    }
    internal static void Send(DangerAlert alert, float now)
    {
        if (!Ready || _listening != true) return;
        // Clamped to the phase's maximum lifetime so the value passes DangerAlert.Valid on the
        // server.
        var remaining = Mathf.Min(alert.Phase == DangerPhase.LastSeen ? DangerAlert.LastSeenTime : DangerAlert.Lifetime, alert.Expires - now);
        if (remaining <= 0f) return;
        _router.InvokeRoutedRPC(Submit, (int)alert.Phase, alert.Point, alert.Name,
            new DangerSample { Remaining = remaining, Body = alert.Phase == DangerPhase.Tracking ? alert.Body : Vector2.zero });
    }
    private static void OnListen(long sender, bool enabled)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        // Every listen request also prunes listeners whose peers are gone.
        foreach (var id in Listeners.Keys.Where(i => !Alive(i)).ToArray()) Listeners.Remove(id);
        if (!enabled) { Listeners.Remove(sender); return; }
        // Reject stale disconnect/reconnect packets; a reconnected client sends a new listen request.
        if (Alive(sender) && !Listeners.ContainsKey(sender)) Listeners.Add(sender, new Listener());
    }
    private static bool TryPosition(long user, out Vector3 position)
    {
        position = default;
        // On a hosting client the author is this process, so its own player supplies the position.
        if (user == ZNet.GetUID())
        {
            var player = Player.m_localPlayer; if (!player || player.IsDead()) return false; position = player.transform.position; return true;
        }
        var peer = ZNet.instance.GetPeer(user);
        if (peer?.IsReady() != true || peer.m_characterID.IsNone()) return false;
        // Uses the character object's position when available, otherwise the peer's reference
        // position.
        position = ZDOMan.instance?.GetZDO(peer.m_characterID)?.GetPosition() ?? peer.m_refPos;
        return true;
    }
    private static void OnSubmit(long author, int phase, Vector3 point, string name, DangerSample sample)
    {
        // The server accepts only registered listeners, valid fields, a known sender position, and
        // a point within 100 units of it.
        if (!Plugin.IsEnabled || !ZNet.instance || !ZNet.instance.IsServer() || !Listeners.TryGetValue(author, out var gate) ||
            !DangerAlert.Valid(phase, sample.Remaining, name) || !TryPosition(author, out var origin) || !DangerAlert.InRange(origin, point)) return;
        var now = Time.unscaledTime;
        // A fixed one-second window: the 17th submission within it is dropped.
        if (now - gate.Window >= 1f) { gate.Window = now; gate.Count = 0; }
        if (++gate.Count > 16) return;
        // The author is skipped, and only listeners within range of the sender's origin receive
        // the alert.
        foreach (var listener in Listeners.Keys)
            if (listener != author && TryPosition(listener, out var position) && DangerAlert.InRange(origin, position))
                _router.InvokeRoutedRPC(listener, Show, author, phase, origin, point, name, sample);
    }
    private static void OnShow(long sender, long author, int phase, Vector3 origin, Vector3 point, string name, DangerSample sample)
    {
        // Shows are accepted only from the server and are validated again before reaching the HUD.
        if (NetworkHub.FromServer(sender) && DangerAlert.Valid(phase, sample.Remaining, name) && DangerAlert.InRange(origin, point))
            DangerPingHud.Receive(author, (DangerPhase)phase, origin, point, name, sample);
    }
    /// <summary>
    /// For the local id the local player must exist; otherwise the peer must be connected and
    /// ready.
    /// </summary>
    internal static bool Alive(long peer) => peer == ZNet.GetUID() ? Player.m_localPlayer != null : ZNet.instance.GetPeer(peer)?.IsReady() ?? false;
}

/// <summary>
/// Sent as integers; Approx marks a surface, Tracking follows a character, LastSeen is a frozen
/// last position.
/// </summary>
internal enum DangerPhase { Approx = 0, Tracking, LastSeen }

internal enum DangerTargetStyle { Orbit, Diamond }
