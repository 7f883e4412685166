/*
 * Keeps a private route of up to 64 stops per world and character, with Next as a cursor: stops
 * before it have been passed, and the stop at it is the current target. Tick reopens the route
 * file whenever the world or player id changes, retries a failed save, and skips the current stop
 * once the player is within the arrival radius. Every edit (append, follow, pause, skip, move,
 * remove, clear) saves through a temporary file and File.Replace with a .bak copy, and Load
 * validates strictly and falls back to that copy. MapClick turns a large-map click into a stop
 * that snaps to the nearest visible pin, and DrawSettings and DrawPlanner draw the IMGUI controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static UnityEngine.GUILayout;

namespace PlayerMapLayers
{
    /// <summary>A point on the character's private path; at most 64 points are kept.</summary>
    internal static class CompassRoute
    {
        internal readonly struct Stop
        {
            internal readonly Vector3 Point;
            internal readonly int Type;
            internal readonly string Name;
            internal Stop(Vector3 point, int type, string name)
            {
                // Height is dropped so that every distance check compares horizontal positions
                // only; a null name is stored as an empty string.
                Point = new Vector3(point.x, 0f, point.z); Type = type; Name = name ?? "";
            }
            internal string Label
            {
                get
                {
                    if (Name.Length > 0 && Name[0] == '$' && Localization.instance != null) return Localization.instance.Localize(Name);
                    // Label order: a name starting with '$' is localized, any other non-empty name
                    // is shown as is, otherwise the landmark label for the pin type, otherwise a
                    // generic waypoint text. Free map points use type -1.
                    return Name.Length > 0 ? Name : Landmarks.Find((Minimap.PinType)Type)?.Label ?? L10n.Pick("Waypoint", "Étape GPS");
                }
            }
        }

        const int Limit = 64;
        const BindingFlags MapMethods = BindingFlags.NonPublic | BindingFlags.Instance;
        static readonly List<Stop> Stops = new List<Stop>();
        static readonly MethodInfo ToWorld = typeof(Minimap).GetMethod("ScreenToWorldPoint", MapMethods);
        /// <summary>
        /// Both private Minimap members are looked up by reflection; if either lookup returns null,
        /// MapClick refuses every click.
        /// </summary>
        static readonly MethodInfo Radius = typeof(Minimap).GetProperty("PinInteractRadius", MapMethods)?.GetGetMethod(true);

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> Arrival;
        internal static ConfigEntry<bool> MapLine;
        internal static ConfigEntry<MapFollowButton> FollowButton;
        internal static ConfigEntry<float> HoldSeconds;
        /// <summary>
        /// _world and _character identify the open file; _dirty marks unsaved edits, _retry is the
        /// earliest time of the next save attempt, and _fromBackup says the stops were loaded from
        /// the .bak file.
        /// </summary>
        static string _path; static long _world, _character; static bool _dirty, _fromBackup; static DateTime _retry;

        internal static int Next { get; private set; }
        /// <summary>Number of stops in the route, including those already passed.</summary>
        internal static int Count => Stops.Count;
        internal static bool Paused { get; private set; }
        internal static bool Picking { get; private set; }
        /// <summary>
        /// Frame number of the last map click used for a stop, or -1 when none has been used since
        /// the route was opened.
        /// </summary>
        internal static int ConsumedFrame { get; private set; } = -1;
        internal static bool Available => Plugin.IsEnabled && Enabled?.Value == true;
        /// <summary>
        /// Null when the route is unavailable, paused, or fully passed.
        /// </summary>
        internal static Stop? Current => Available && !Paused && Next < Count ? Stops[Next] : (Stop?)null;

        internal static void Bind(ConfigFile file)
        {
            Enabled = file.Bind("Compass GPS", "Enabled", true, L10n.Pick("Compass GPS", "GPS sur la boussole"));
            MapLine = file.Bind("Compass GPS", "MapRouteLine", true, L10n.Pick("Show the dotted route on the large map", "Afficher le tracé en pointillé sur la grande carte"));
            MapRouteStyle.Bind(file);
            FollowButton = file.Bind("Compass GPS", "FollowButton", MapFollowButton.Left,
                L10n.Pick("Hold to follow a pin", "Appui long pour suivre un repère"));
            HoldSeconds = file.Bind("Compass GPS", "HoldSeconds", .55f, new ConfigDescription(
                L10n.Pick("Hold duration", "Durée de l’appui"), new AcceptableValueRange<float>(.35f, 1.5f)));
            Arrival = file.Bind("Compass GPS", "ArrivalRadius", 12, new ConfigDescription(L10n.Pick("Arrival radius", "Rayon d’arrivée"), new AcceptableValueRange<int>(3, 50)));
        }

        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            if (!player || !ZNet.instance || !Minimap.instance)
            { if (_path != null) Open(null); _world = _character = 0; return; }
            long world = LayerStore.CurrentWorldUid(), character = player.GetPlayerID();
            if (_world != world || _character != character)
            {
                // The file is named after the player id formatted with invariant culture; a zero
                // world or player id opens nothing, which leaves the route empty and unsaveable.
                Open(world != 0 && character != 0 ? Path.Combine(LocalClientStorage.ClientWorldDirectory(), "route-" + character.ToString(CultureInfo.InvariantCulture) + ".dat") : null);
                _world = world; _character = character;
            }
            // A failed save is retried only once the 10-second delay set in Save's catch block has
            // passed.
            if (_dirty && DateTime.UtcNow >= _retry) Save();
            if (!MapBridge.IsLargeMapOpen() || !Available) Picking = false;
            if (!Available || _path == null || player.IsDead() || player.IsTeleporting() || player.InIntro()) return;
            if (Current is Stop done)
            {
                // Example: with an arrival radius of 12, a player at (10, y, 0) and a stop at (0,
                // 0, 5) are about 11.18 apart, so the stop is skipped.
                if (Distance(player.transform.position, done.Point) <= Arrival.Value) Skip();
            }
            else if (Landmarks.Destination is Minimap.PinData destination && Distance(player.transform.position, destination.m_pos) <= Arrival.Value)
                Landmarks.ClearDestination();
        }

        internal static float Distance(Vector3 a, Vector3 b)
        {
            // Ignores height. Example: (0, 50, 0) and (3, 0, 4) are 5 apart.
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        internal static void Open(string path)
        {
            // Edits to the previous file are flushed before the fields are reset for the new one.
            if (_dirty) Save();
            _path = path; Stops.Clear(); Next = 0; _fromBackup = _dirty = Picking = Paused = false;
            ConsumedFrame = -1;
            if (path == null) return;
            // A missing or invalid main file falls back to the .bak copy, and _fromBackup records
            // this so that the next save keeps that copy.
            if (!Load(path)) _fromBackup = Load(path + ".bak");
            // A stored route whose stops were all passed is backed up through LocalClientStorage
            // and then cleared.
            if (Count > 0 && Next == Count) { LocalClientStorage.BackupBeforeUpgrade(_fromBackup ? path + ".bak" : path, "0.3.31"); Clear(); }
        }

        /// <summary>
        /// Reads a header constant, count, cursor and pause flag, then x, z, type and name for each
        /// stop. Any inconsistency throws and the catch empties Stops; on failure Next and Paused
        /// keep the values Open reset them to.
        /// </summary>
        static bool Load(string path)
        {
            if (!File.Exists(path)) return false;
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    // Files over 64 KiB are rejected before anything is read.
                    if (stream.Length > 65536) throw new InvalidDataException();
                    using (var input = new BinaryReader(stream, Encoding.UTF8))
                    {
                        // The header must equal the constant that Save writes first.
                        if (input.ReadInt32() != 0x31524D50) throw new InvalidDataException();
                        int count = input.ReadInt32(), next = input.ReadInt32();
                        bool paused = input.ReadBoolean();
                        // The count must stay within 0..64 and the cursor within 0..count, so Next
                        // == count (a fully passed route) is accepted.
                        if (count < 0 || count > Limit || next < 0 || next > count) throw new InvalidDataException();
                        for (int i = 0; i < count; ++i)
                        {
                            float x = input.ReadSingle(), z = input.ReadSingle();
                            int type = input.ReadInt32(); string name = input.ReadString();
                            // Coordinates must be finite, and names over 96 characters are
                            // rejected, matching the cut SetStop makes.
                            if (!Finite(x) || !Finite(z) || name.Length > 96) throw new InvalidDataException();
                            Stops.Add(new Stop(new Vector3(x, 0f, z), type, name));
                        }
                        // Trailing bytes after the last stop make the file invalid.
                        if (stream.Position != stream.Length) throw new InvalidDataException();
                        Next = next; Paused = paused; return true;
                    }
                }
            }
            catch (Exception error) { Stops.Clear(); Plugin.Log?.LogWarning("Could not read the personal compass route: " + error.Message); return false; }
        }

        static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }

        static void Save()
        {
            if (_path == null) return;
            // A unique temporary name beside the target keeps a failed write from damaging the
            // existing file.
            string temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                using (var output = new BinaryWriter(File.Create(temporary), Encoding.UTF8))
                {
                    output.Write(0x31524D50); output.Write(Count); output.Write(Next); output.Write(Paused);
                    foreach (var stop in Stops)
                    {
                        output.Write(stop.Point.x); output.Write(stop.Point.z); output.Write(stop.Type); output.Write(stop.Name);
                    }
                }
                // File.Replace keeps the previous file as .bak, except when the data came from the
                // backup (so a good .bak is not replaced by a broken main file) or when the route
                // is empty. The first save simply moves the file into place.
                if (File.Exists(_path)) File.Replace(temporary, _path, _fromBackup || Count == 0 ? null : _path + ".bak");
                else File.Move(temporary, _path);
                // An empty route is left with no backup copy.
                if (Count == 0) File.Delete(_path + ".bak");
                _dirty = _fromBackup = false;
            }
            catch (Exception error) { _dirty = true; _retry = DateTime.UtcNow.AddSeconds(10); Plugin.Log?.LogWarning("Could not save the personal compass route: " + error.Message); }
            finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } }
        }

        internal static bool Append(Vector3 point, int type, string name)
        { return SetStop(point, type, name, false); }

        internal static bool Follow(Minimap.PinData pin)
        { return pin != null && SetStop(pin.m_pos, (int)pin.m_type, pin.m_name, true); }

        static bool SetStop(Vector3 point, int type, string name, bool direct)
        {
            if (_path == null || !Available || !Finite(point.x) || !Finite(point.z)) return false;
            if (direct)
            {
                // Following the same single pin again (same type and name, within 0.75 m) returns
                // true without touching the route or the file.
                if (Count == 1 && Current is Stop existing && existing.Type == type && existing.Name == name &&
                    Distance(existing.Point, point) < .75f) return true;
                Stops.Clear(); Next = 0; Picking = Paused = false;
            }
            // At 64 stops a centre message is shown and nothing is added.
            if (Count >= Limit) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L10n.Pick("The route already has 64 stops.", "L’itinéraire contient déjà 64 étapes."), 0, null); return false; }
            // A point within 0.75 m of the last stop is refused, but only while that stop is still
            // unpassed.
            if (Count > Next && Distance(Stops[Count - 1].Point, point) < .75f) return false;
            name = (name ?? "").Trim();
            // The name is trimmed and cut to 96 characters so that Load will accept it.
            Stops.Add(new Stop(point, type, name.Length > 96 ? name.Substring(0, 96) : name));
            // If the new stop is the only unpassed one, the route is unpaused. Example: Next 2 and
            // a count that has just grown to 3.
            if (Next == Count - 1) Paused = false;
            if (!Paused) Landmarks.ClearDestination();
            Save(); return true;
        }

        internal static void SetPaused(bool pause)
        {
            // Does nothing when the state is unchanged or no unpassed stop remains.
            if (Paused == pause || Next >= Count) return;
            Paused = pause; if (!pause) Landmarks.ClearDestination(); Save();
        }

        internal static void Skip()
        {
            if (Next >= Count) return;
            // Skipping the last stop clears the route instead of leaving Next equal to Count.
            if (Next + 1 == Count) { Clear(); return; }
            ++Next; Save();
        }

        internal static void Move(int index, int offset)
        {
            int destination = index + offset;
            // Only unpassed stops can swap places, and an offset that leaves that range is
            // ignored.
            if (index < Next || index >= Count || destination < Next || destination >= Count) return;
            (Stops[index], Stops[destination]) = (Stops[destination], Stops[index]);
            Save();
        }

        internal static void Remove(int index)
        {
            if (index < 0 || index >= Count) return;
            Stops.RemoveAt(index);
            // Removing a passed stop moves the cursor back so that it stays on the same stop.
            // Example: Next 3, removing index 1 gives Next 2.
            if (index < Next) --Next;
            // When nothing unpassed remains, the route is cleared; otherwise it is saved.
            if (Next >= Count) Clear(); else Save();
        }

        internal static void Clear() { Stops.Clear(); Next = 0; Picking = Paused = false; Save(); }

        /// <summary>Only when it is opened from its own button, or while a chord key is still held.</summary>
        internal static bool Gesture => Available && (Picking || ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true));

        internal static bool MapClick(Minimap map)
        {
            if (!Gesture || ToWorld == null || Radius == null || !MapBridge.IsLargeMapOpen() ||
                Minimap.InTextInput() || PlayerMapLayersUi.ShouldBlockMapMouseInput()) return false;
            // The pointer is converted to a world point, and the pin interaction radius is the
            // starting best distance, so only pins closer than that radius snap.
            var worldPoint = (Vector3)ToWorld.Invoke(map, new object[] { ZInput.pointerPosition });
            float best = (float)Radius.Invoke(map, null);
            Minimap.PinData pin = null;
            foreach (var candidate in Landmarks.Pins(map))
            {
                // Only saved pins or overlay pins whose UI element is active on the map are
                // candidates.
                if ((candidate.m_save || PinBridge.IsOverlay(candidate)) && candidate.m_uiElement && candidate.m_uiElement.gameObject.activeInHierarchy)
                {
                    float distance = Distance(candidate.m_pos, worldPoint);
                    if (distance < best) { pin = candidate; best = distance; }
                }
            }
            // A free point is stored with type -1 and no name; the message uses the new last
            // stop's label.
            if (Append(pin != null ? pin.m_pos : worldPoint, pin == null ? -1 : (int)pin.m_type, pin == null ? null : pin.m_name))
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                    L10n.Pick("GPS waypoint added", "Étape GPS ajoutée") + " · " + Stops[Count - 1].Label, 0, null);
            // The click counts as used even when Append refused it; picking ends and the frame is
            // recorded.
            Picking = false; ConsumedFrame = Time.frameCount;
            return true;
        }

        internal static void DrawSettings()
        {
            Enabled.Value = Toggle(Enabled.Value, L10n.Pick("Compass GPS", "GPS sur la boussole"));
            if (!Enabled.Value) return;
            MapRouteStyle.DrawSettings();
            // The arrival radius is stored as whole metres.
            Arrival.Value = Mathf.RoundToInt(PlayerMapLayersUi.Slider(Arrival.Value, L10n.Pick("Arrival radius", "Rayon d’arrivée"), 3, 50, Arrival.Value + " m"));
            Label(L10n.Pick("Hold to follow a pin", "Appui long pour suivre un repère"));
            BeginHorizontal();
            // Off is not offered in this row, and clicking the selected button leaves it selected,
            // because only a true result writes the value.
            for (var button = MapFollowButton.Left; button <= MapFollowButton.Middle; ++button)
                if (Toggle(FollowButton.Value == button, ButtonName(button), GUI.skin.button)) FollowButton.Value = button;
            EndHorizontal();
            if (FollowButton.Value != MapFollowButton.Off)
                HoldSeconds.Value = Mathf.Round(PlayerMapLayersUi.Slider(HoldSeconds.Value, L10n.Pick("Hold duration", "Durée de l’appui"), .35f, 1.5f, HoldSeconds.Value.ToString("0.00") + " s") * 100f) / 100f;
        }

        static string ButtonName(MapFollowButton button)
        {
            switch (button)
            {
                case MapFollowButton.Left: return L10n.Pick("Left click", "Clic gauche");
                case MapFollowButton.Right: return L10n.Pick("Right click", "Clic droit");
                case MapFollowButton.Middle: return L10n.Pick("Middle click", "Clic molette");
                default: return L10n.Pick("Off", "Désactivé");
            }
        }

        static void DrawFollowHint()
        {
            if (FollowButton.Value != MapFollowButton.Off)
                Label(string.Format(L10n.Pick("Hold {0} on a pin for a direct route.", "Maintiens « {0} » sur un repère pour le suivre directement."), ButtonName(FollowButton.Value)));
        }

        internal static void DrawPlanner()
        {
            if (!Available) return;
            // The counter shows the current stop number, capped at Count. Example: Next 2 of 5
            // stops shows 3/5.
            Label(L10n.Pick("GPS route", "Itinéraire GPS") + (Count > 0 ? "  " + Math.Min(Next + 1, Count) + "/" + Count : ""));
            DrawFollowHint();
            Label(L10n.Pick("Ctrl-click a pin or a point on the map to add a stop.", "Ctrl + clic sur un repère ou un point de la carte pour ajouter une étape."));
            if (Button(Picking ? L10n.Pick("Cancel waypoint selection", "Annuler le choix de l’étape") : L10n.Pick("Pick a stop on the map", "Choisir une étape sur la carte")))
            {
                Picking = !Picking; PlayerMapLayersUi.ConsumeMapClick();
            }
            if (Count == 0) return;
            // Only unpassed stops are listed, numbered by their position in the whole route.
            for (int i = Next; i < Count; ++i)
            {
                BeginHorizontal();
                Label((i == Next ? "▶ " : "") + (i + 1) + ". " + Stops[i].Label);
                if (i > Next && Button("↑", Width(27))) Move(i, -1);
                if (i + 1 < Count && Button("↓", Width(27))) Move(i, 1);
                bool remove = Button("×", Width(27));
                EndHorizontal();
                // Removal waits until the row's horizontal group is closed, and the loop stops
                // because the indexes have shifted.
                if (remove) { Remove(i); break; }
            }
            BeginHorizontal();
            if (Button(Paused ? L10n.Pick("Resume route", "Reprendre") : L10n.Pick("Pause route", "Mettre en pause"))) SetPaused(!Paused);
            if (Button(L10n.Pick("Skip stop", "Passer l’étape"))) Skip();
            if (Button(L10n.Pick("Clear route", "Effacer le parcours"))) Clear();
            EndHorizontal();
        }
    }

    /// <summary>
    /// Left to Middle equal PointerEventData.InputButton.
    /// </summary>
    internal enum MapFollowButton { Left, Right, Middle, Off }
}
