/*
 * Draws a dashed route from the local player to the current GPS destination over the minimap or
 * large map image, with a distance badge, and lets a held press on a large-map pin make the route
 * follow that pin. Sync is called per view with a caller-owned reference: it builds the overlay
 * under the map image, projects both world points into overlay space and hands them to Show, which
 * clips the segment and marks the mesh dirty only when geometry or style changed. MapRouteHold
 * tracks pointer presses on the large map image, and FollowPinReleasePatch asks it whether a
 * release already completed a follow so the map's own left-release handling is skipped.
 * MapRouteStyle holds the config entries and colours read by the drawing code and the settings
 * panel.
 */
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers;

// Dotted route from the player to the GPS destination, drawn over the map image with a distance badge.
internal sealed class MapRouteGraphic : HudStyleGraphic
{
    /// <summary>
    /// Hides the overlay, without destroying it, when this view is not the active mode, routing is
    /// unavailable, there is no destination, the line is switched off for this view or the ink is
    /// fully transparent. The live CompassRoute point wins over the landmark destination. Because
    /// the overlay is rebuilt whenever its parent is not this view's map image, callers need one
    /// reference per view.
    /// </summary>
    internal static void Sync(ref MapRouteGraphic? graphic, Minimap map, Minimap.MapMode view)
    {
        Player? player = Player.m_localPlayer;
        Vector3? destination = CompassRoute.Current?.Point ?? Landmarks.Destination?.m_pos;
        bool small = view==Minimap.MapMode.Small;
        RawImage? target = map?(small?map.m_mapImageSmall:map.m_mapImageLarge):null;
        if(target==null || player==null || map!.m_mode!=view || !CompassRoute.Available || destination==null || !target.isActiveAndEnabled || (small?!MapRouteStyle.MinimapLine.Value:!CompassRoute.MapLine.Value) || MapRouteStyle.Ink.a==0){
            if(graphic && graphic.gameObject.activeSelf) graphic.gameObject.SetActive(false);
            return;
        }
        if(graphic==null || graphic.transform.parent!=target.transform){
            if(graphic!=null) Object.Destroy(graphic.gameObject);
            GameObject overlay = new GameObject("PML GPS route",typeof(RectTransform),typeof(CanvasRenderer),typeof(MapRouteGraphic));
            graphic = overlay.GetComponent<MapRouteGraphic>();
            graphic.raycastTarget=false;
            RectTransform rt = graphic.rectTransform;
            rt.SetParent(target.rectTransform,false);
            Transform? translucent = target.transform.Find("PML translucent terrain");
            // Placing the overlay just after the translucent terrain copy, or first when that copy
            // is absent, keeps the dashes above the terrain and below any siblings that come after
            // it.
            rt.SetSiblingIndex(translucent?translucent.GetSiblingIndex()+1:0);
            rt.pivot = target.rectTransform.pivot;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            // The badge uses the font of the same view's biome-name label and a smaller size on
            // the minimap.
            graphic.CreateBadge((small?map.m_biomeNameSmall:map.m_biomeNameLarge).font,small);
        }
        Rect area = graphic.rectTransform.rect;
        Rect uv = target.uvRect;
        // A zero-width or zero-height UV rect would divide by zero in ToOverlay.
        if(uv.width<=0 || uv.height<=0){graphic.gameObject.SetActive(false);return;}
        graphic.Show(ToOverlay(player.transform.position),ToOverlay(destination.Value),area,Mathf.RoundToInt(CompassRoute.Distance(player.transform.position,destination.Value)));

        Vector2 ToOverlay(Vector3 world)
        {
            Project(map,world,out float u,out float v);
            // Maps a map UV into overlay coordinates through the visible UV window: with u=0.5,
            // uv.x=0.25 and uv.width=0.5, x lands at area.xMin plus half the area width.
            return area.min+Vector2.Scale(area.size,new Vector2((u-uv.x)/uv.width,(v-uv.y)/uv.height));
        }
    }

    private void CreateBadge(TMP_FontAsset font,bool small){
        GameObject backdrop = new("Distance",typeof(RectTransform),typeof(CanvasRenderer),typeof(Image),typeof(CanvasGroup));
        _badgeFade = backdrop.GetComponent<CanvasGroup>();
        _badgeFade.blocksRaycasts=false;
        Image image=backdrop.GetComponent<Image>();
        image.color=new Color32(23,28,30,174);
        image.raycastTarget=false;
        _badge=image.rectTransform;
        _badge.SetParent(rectTransform,false);
        // Anchoring at the overlay's pivot makes anchoredPosition use the same local coordinates
        // as rect and the mesh vertices, so Show can place the badge with values taken from area.
        _badge.anchorMin=_badge.anchorMax=rectTransform.pivot;
        _text=new GameObject("Metres",typeof(RectTransform),typeof(CanvasRenderer),typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        _text.rectTransform.SetParent(_badge,false);
        _text.rectTransform.anchorMin=Vector2.zero;
        _text.rectTransform.anchorMax=Vector2.one;
        _text.rectTransform.offsetMin=_text.rectTransform.offsetMax=Vector2.zero;
        _text.raycastTarget=false;
        _text.font=font;
        _text.fontSize=small?12:14;
        _text.alignment=TextAlignmentOptions.Center;
        _text.color=new Color32(251,241,216,255);
    }

    private void Show(Vector2 start,Vector2 end,Rect area,int metres){
        // Clip the segment to the overlay rectangle, leaving a gap at both ends.
        Vector2 delta = end-start;
        float sourceLength = delta.magnitude,lowU=0,highU=sourceLength;
        if(sourceLength>0.01f) delta/=sourceLength;
        // The gap is 22% of the length, capped at 11: a 30-unit segment keeps 6.6 to 23.4, and a
        // 100-unit one keeps 11 to 89.
        float gap = Mathf.Min(11,sourceLength*.22f);
        lowU=gap;highU-=gap;
        Color32 ink=MapRouteStyle.Ink;
        float width=MapRouteStyle.Width.Value;
        // Keeps the dashes and outline inside the edge; at the default width (1.65+1.35)/2 is 1.5,
        // so the floor of 2 applies.
        float reserved=Mathf.Max(2,(width+MapRouteStyle.OutlineExtra)/2);
        // The line is hidden when both points coincide or when clipping leaves nothing inside the
        // area, for example when the destination lies off-screen in a direction that never crosses
        // the view.
        if(sourceLength<=.01f || !ClipAxis(start.x,delta.x,area.xMin+reserved,area.xMax-reserved,ref lowU,ref highU) || !ClipAxis(start.y,delta.y,area.yMin+reserved,area.yMax-reserved,ref lowU,ref highU)){if(gameObject.activeSelf)gameObject.SetActive(false);return;}
        if(!gameObject.activeSelf)gameObject.SetActive(true);
        Vector2 a=start+delta*lowU;
        Vector2 b=start+delta*highU;
        // Rebuilding the mesh only on change avoids re-tessellating every frame; the cached fields
        // are what OnPopulateMesh reads.
        if(a!=_from || b!=_to || _ink.Equals(ink) is false || _width!=width){
            // The default transparency gives ink alpha 202, so the badge stays fully opaque down
            // to that alpha and fades in proportion below it.
            if(_ink.a!=ink.a) _badgeFade.alpha = Mathf.Min(1,ink.a/202f);
            _ink=ink;
            _width=width;
            _from=a;
            _to=b;
            SetVerticesDirty();
        }
        // _metres starts at -1 and _language at null, so the first call always writes the text;
        // the badge is resized to the text's preferred width plus 10 and the font size plus 6.
        if(_metres!=metres || _language!=L10n.Current){
            _language=L10n.Current;
            _metres=metres;
            _text.text=metres+" "+L10n.Unit(L10n.Current);
            _badge.sizeDelta = new Vector2(Mathf.Ceil(_text.preferredWidth)+10,_text.fontSize+6);
        }
        Vector2 normal=new(-delta.y,delta.x);
        // Flipping the normal to point upward keeps the badge on the same side whichever way the
        // route runs.
        if(normal.y<0) normal=-normal;
        // Short routes, measured before clipping, push the badge further out (23 instead of 15) so
        // it does not cover the few dashes left.
        Vector2 centre=(a+b)/2+normal*(sourceLength<50?23:15);
        Vector2 margin=_badge.sizeDelta/2+Vector2.one*2;
        // Clamping by half the badge size plus 2 keeps the whole badge inside the map even when
        // the midpoint is near an edge.
        _badge.anchoredPosition=new Vector2(Mathf.Clamp(centre.x,area.xMin+margin.x,area.xMax-margin.x),Mathf.Clamp(centre.y,area.yMin+margin.y,area.yMax-margin.y));
    }

    /// <summary>
    /// Narrows the parametric range [low, high] to the slab between min and max on one axis; with
    /// origin 0, direction 1, min 10 and max 50 the range becomes at most 10 to 50. A near-zero
    /// direction keeps the range and only tests whether the origin lies inside.
    /// </summary>
    private static bool ClipAxis(float origin,float direction,float min,float max,ref float low,ref float high){
        if(Mathf.Abs(direction)<.00001f) return origin>=min && origin<=max;
        float a=(min-origin)/direction;
        float b=(max-origin)/direction;
        low=Mathf.Max(low,Mathf.Min(a,b));
        high=Mathf.Min(high,Mathf.Max(a,b));
        return high>low;
    }

    /// <summary>
    /// Lays dashes of 4.5 every 11 units along the stored segment; a 30-unit segment gets dashes
    /// starting at 0, 11 and 22, the last ending at 26.5. The wider outline is added before the ink
    /// so the ink draws on top of it.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Vector2 full=_to-_from;
        float length=full.magnitude;
        if(length<.5f) return;
        Vector2 unit=full/length;
        Color32 outline=MapRouteStyle.Outline(_ink.a);
        for(float start=0;start<length;start+=MapRouteStyle.DashPeriod)
        {
            Vector2 a=_from+unit*start;
            Vector2 b=_from+unit*Mathf.Min(start+MapRouteStyle.DashLength,length);
            Line(mesh,a,b,_width+MapRouteStyle.OutlineExtra,outline);
            Line(mesh,a,b,_width,_ink);
        }
    }

    private Vector2 _from;
    private Vector2 _to;
    private RectTransform _badge=null!;
    private CanvasGroup _badgeFade=null!;
    private Color32 _ink;
    private float _width;
    private TMP_Text _text=null!;
    private UiLanguage? _language;
    private int _metres=-1;

    /// <summary>
    /// Open-instance delegate to Minimap's WorldToMapPoint, looked up by name, so the Minimap is
    /// passed as the first argument on each call.
    /// </summary>
    private static readonly WorldToUv Project=AccessTools.MethodDelegate<WorldToUv>(AccessTools.DeclaredMethod(typeof(Minimap),"WorldToMapPoint"),null,true);

    private delegate void WorldToUv(Minimap map,Vector3 position,out float x,out float y);
}

// Holding the follow button on a large-map pin makes the GPS route follow that pin.
internal sealed class MapRouteHold : MonoBehaviour,UnityEngine.EventSystems.IPointerDownHandler,UnityEngine.EventSystems.IPointerUpHandler,UnityEngine.EventSystems.IPointerExitHandler
{
    /// <summary>
    /// Adding the component only when none exists makes repeated calls harmless.
    /// </summary>
    internal static void Attach(Minimap map)
    {
        if(map.m_mapImageLarge && !map.m_mapImageLarge.TryGetComponent(out MapRouteHold _))
            map.m_mapImageLarge.gameObject.AddComponent<MapRouteHold>()._map=map;
    }

    /// <summary>
    /// A hold can start only on the large map, with no other route gesture running, no Shift held,
    /// no touch or gamepad input, no text entry and no settings UI claiming the mouse.
    /// </summary>
    private bool CanStart() => CompassRoute.Available && _map && _map.m_mode==Minimap.MapMode.Large &&
        !CompassRoute.Gesture &&!ZInput.GetKey(KeyCode.LeftShift,true) &&
        !ZInput.GetKey(KeyCode.RightShift,true) &&!ZInput.IsTouchActive() &&
        !ZInput.IsGamepadActive() &&!Minimap.InTextInput() &&
        !PlayerMapLayersUi.ShouldBlockMapMouseInput();
    // A press becomes a follow once it has been held on a pin for the configured number of seconds.
    public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e){
        // Comparing and casting through int requires MapFollowButton to share the numeric values
        // of PointerEventData.InputButton.
        if(_tracking || (int)e.button!=(int)CompassRoute.FollowButton.Value || !CanStart())return;

        Camera? camera=e.pressEventCamera;
        float best=float.MaxValue;
        Minimap.PinData? hit=null;
        // Among pins whose icon contains the pointer, the one whose icon centre is nearest in
        // screen space wins; on a tie the earlier pin stays, because only a strictly smaller
        // distance replaces it.
        foreach(Minimap.PinData pin in Landmarks.Pins(_map))
        {
            if(!pin.m_uiElement||!pin.m_iconElement||!pin.m_iconElement.isActiveAndEnabled||
                pin.m_uiElement.parent!=_map.m_pinRootLarge)continue;
            // Event areas drawn with a world size are skipped, as are pins not parented to the
            // large pin root.
            if(pin.m_type==Minimap.PinType.EventArea && pin.m_worldSize>0)continue;
            RectTransform rt=pin.m_iconElement.rectTransform;
            if(!RectTransformUtility.RectangleContainsScreenPoint(rt,e.position,camera))continue;
            Vector2 pinPoint=UnityEngine.RectTransformUtility.WorldToScreenPoint(camera,rt.TransformPoint(rt.rect.center));
            float distance=(pinPoint-e.position).sqrMagnitude;
            if (!(distance>=best)) {hit=pin;best=distance;}
        }
        if(hit==null)return;
        _pin=hit;
        _button=(MapFollowButton)e.button;
        _camera=camera;
        _start=e.position;
        _pointerId=e.pointerId;
        _since=Time.unscaledTime;
        // Movement beyond the event system's drag threshold (at least six pixels) cancels the hold.
        _slop=Mathf.Max(6,UnityEngine.EventSystems.EventSystem.current.pixelDragThreshold);
        _tracking=true;
        _consumed=false;
        _consumedFrame=-1;
    }
    // Check the hold every frame while the button is down, using the current pointer position.
    private void Update(){if(_tracking)Evaluate(ZInput.pointerPosition);}

    /// <summary>
    /// Each call ends the hold in one of three ways: moving past the slop marks the press consumed,
    /// losing the icon, button, conditions or pointer drops the pin without consuming, and reaching
    /// the hold time runs Follow once. Clearing _pin stops any later evaluation for this press.
    /// </summary>
    private void Evaluate(Vector2 position){
        if(_pin==null)return;
        if((position-_start).sqrMagnitude>_slop*_slop){_pin=null;_consumed=true;return;}
        if(!_pin.m_iconElement || !_pin.m_iconElement.isActiveAndEnabled || _button!=CompassRoute.FollowButton.Value || !CanStart()
            || Mathf.Abs(UnityEngine.Input.mouseScrollDelta.y)>.001f ||
            !RectTransformUtility.RectangleContainsScreenPoint(_pin.m_iconElement.rectTransform,position,_camera)){_pin=null;return;}
        if(Time.unscaledTime-_since<CompassRoute.HoldSeconds.Value)return;
        _consumed=CompassRoute.Follow(_pin);
        if(_consumed)Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,L10n.Pick("Following pin","Suivi du repère")+" · "+CompassRoute.Current!.Value.Label);
        _pin=null;
    }
    public void OnPointerUp(UnityEngine.EventSystems.PointerEventData e)
    {
        if(!_tracking||e.pointerId!=_pointerId||(int)e.button!=(int)_button)return;
        Evaluate(e.position);
        // Recording the frame lets ConsumesRelease still report the release after the tracking
        // state has been reset this frame.
        if(_consumed){e.eligibleForClick=false;_consumedFrame=Time.frameCount;}
        _tracking=_consumed=false;
        _pin=null;
    }
    /// <summary>
    /// Leaving the image while pressed cancels the follow and still marks the release consumed.
    /// </summary>
    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e){if(_tracking&&e.pointerId==_pointerId){_consumed=true;_pin=null;}}
    private void OnDisable(){_tracking=_consumed=false;_pin=null;_consumedFrame=-1;}
    /// <summary>
    /// Works whichever runs first in a frame, OnPointerUp or the map's release handler: while
    /// tracking it evaluates the hold itself, and after release it answers true only in the same
    /// frame the release was consumed.
    /// </summary>
    internal bool ConsumesRelease(MapFollowButton button)
    {
        if(_button!=button)return false;
        if(!_tracking)return _consumedFrame==Time.frameCount;
        // Re-evaluate with the current pointer so the release sees an up-to-date result.
        Evaluate(ZInput.pointerPosition);
        return _consumed;
    }

    private Minimap _map=null!;
    private Minimap.PinData? _pin;
    private MapFollowButton _button;
    private Camera? _camera;
    private Vector2 _start;
    private float _since;
    private float _slop;
    private int _pointerId;
    private int _consumedFrame=-1;
    private bool _tracking,_consumed;
}

// A release that completed a follow hold must not also act as a map click.
[HarmonyPatch(typeof(Minimap),nameof(Minimap.OnMapLeftUp))]
internal static class FollowPinReleasePatch
{
    /// <summary>
    /// Harmony runs higher priorities first, so this prefix runs ahead of others at Priority.First.
    /// </summary>
    [HarmonyPriority(Priority.First+1)]
    private static bool Prefix(Minimap __instance,ref float ___m_leftDownTime,ref float ___m_leftClickTime,ref bool ___m_dragView)
    {
        // Returning false skips the original OnMapLeftUp; the triple-underscore parameters are
        // that Minimap's own fields, injected by Harmony.
        if(!__instance.m_mapImageLarge.TryGetComponent(out MapRouteHold hold) || !hold.ConsumesRelease(MapFollowButton.Left))return true;
        // Clear the click state so the release neither places a pin nor zooms.
        ___m_leftDownTime=0;
        ___m_leftClickTime=0;
        ___m_dragView=false;
        return false;
    }
}

// Configuration and settings controls for the dotted route line.
internal static class MapRouteStyle
{
    /// <summary>
    /// A transparency of 0.20784312 gives an ink alpha of round(0.79215688*255) = 202.
    /// </summary>
    internal const float MinWidth=.75f,MaxWidth=6,DefaultWidth=1.65f,DefaultTransparency=0.20784312f;
    internal const string DefaultColor="#FAEDC5";
    internal static ConfigEntry<bool> MinimapLine=null!;
    internal static ConfigEntry<string> ColorHex=null!;
    internal static ConfigEntry<float> Width=null!,Transparency=null!;
    private static Color32 _rgb=new(250,237,197,255);
    private static bool _expanded;
    /// <summary>
    /// The last parsed config string, so the hex value is parsed again only when it changes.
    /// </summary>
    private static string? _cachedHex;
    // Extra width of the dark outline drawn around each dash.
    internal const float OutlineExtra=1.35f;
    internal const float DashLength=4.5f,DashPeriod=11;

    internal static void Bind(ConfigFile file)
    {
        MinimapLine=file.Bind("Compass GPS","MinimapRouteLine",false,L10n.Pick("Show the dotted route on the minimap","Afficher le tracé en pointillé sur la minicarte"));
        ColorHex=file.Bind("Compass GPS","RouteLineColor",DefaultColor,L10n.T("color")+" (#RRGGBB)");
        Width=file.Bind("Compass GPS","RouteLineWidth",DefaultWidth,new ConfigDescription(L10n.Pick("Line thickness","Épaisseur du trait"),new AcceptableValueRange<float>(MinWidth,MaxWidth)));
        Transparency=file.Bind("Compass GPS","RouteLineTransparency",DefaultTransparency,new ConfigDescription(L10n.Pick("Transparency","Transparence"),new AcceptableValueRange<float>(0,1)));
    }

    private static Color32 Rgb
    {
        get
        {
            string raw=ColorHex.Value;
            if(raw!=_cachedHex)
            {
                _cachedHex=raw;
                string text=raw?.Trim()??"";if(text.StartsWith("#"))text=text.Substring(1);
                // After trimming and dropping one leading '#', exactly six hex digits are
                // required: "#FF8000" gives 255, 128, 0; anything else falls back to the default
                // colour.
                _rgb=text.Length==6 && uint.TryParse(text,System.Globalization.NumberStyles.AllowHexSpecifier,System.Globalization.CultureInfo.InvariantCulture,out uint packed)
                    ? new Color32((byte)(packed>>16),(byte)(packed>>8),(byte)packed,255)
                    : new Color32(250,237,197,255);
            }
            return _rgb;
        }
    }

    /// <summary>
    /// Transparency 0 gives alpha 255 and 1 gives alpha 0, which makes Sync hide the route.
    /// </summary>
    internal static Color32 Ink {get{Color32 c=Rgb;c.a=(byte)Mathf.RoundToInt((1-Transparency.Value)*255);return c;}}

    // Dark outline whose alpha follows the line's own alpha.
    internal static Color32 Outline(byte alpha)=>new(32,34,32,(byte)Mathf.RoundToInt(alpha*0.5841584f));

    /// <summary>
    /// Immediate-mode settings panel: the toggles and sliders write straight to the config entries,
    /// and the appearance section is drawn only while expanded.
    /// </summary>
    internal static void DrawSettings()
    {
        CompassRoute.MapLine.Value=UnityEngine.GUILayout.Toggle(CompassRoute.MapLine.Value,L10n.Pick("Show the dotted route on the large map","Afficher le tracé en pointillé sur la grande carte"));
        MinimapLine.Value=UnityEngine.GUILayout.Toggle(MinimapLine.Value,L10n.Pick("Show the dotted route on the minimap","Afficher le tracé en pointillé sur la minicarte"));
        if(UnityEngine.GUILayout.Button((_expanded?"▼  ":"▶  ")+L10n.Pick("Dotted route appearance","Apparence du pointillé"))) _expanded=!_expanded;
        if(!_expanded)return;
        UnityEngine.GUILayout.BeginVertical(UnityEngine.GUI.skin.box);
        Color32 color=Rgb;
        UnityEngine.GUILayout.BeginHorizontal();
        UnityEngine.GUILayout.Label(L10n.T("color")+"   #"+ColorUtility.ToHtmlStringRGB(color),UnityEngine.GUILayout.ExpandWidth(false));
        Rect sample=UnityEngine.GUILayoutUtility.GetRect(42,16,UnityEngine.GUILayout.ExpandWidth(true));
        // Sample geometry is only meaningful during this immediate-mode repaint.
        if(UnityEngine.Event.current.type==EventType.Repaint){
            Color oldColour=UnityEngine.GUI.color; // restored below so this cosmetic sample cannot tint the whole GUI
            Color32 preview=Ink; // the current transparency slider, not a separately remembered swatch
            // Stops once another dash would pass the sample's right edge.
            for(float x=sample.xMin+3;x<=sample.xMax-DashLength;x+=DashPeriod)
            {
                UnityEngine.GUI.color=Outline(preview.a);
                UnityEngine.GUI.DrawTexture(new Rect(x,sample.center.y-(Width.Value+OutlineExtra)/2,DashLength,Width.Value+OutlineExtra),UnityEngine.Texture2D.whiteTexture);
                UnityEngine.GUI.color=preview;
                UnityEngine.GUI.DrawTexture(new Rect(x,sample.center.y-Width.Value/2,DashLength,Width.Value),UnityEngine.Texture2D.whiteTexture);
            }
            UnityEngine.GUI.color=oldColour;
        }
        UnityEngine.GUILayout.EndHorizontal();
        Color32 edited = new(Channel(color.r,L10n.T("color_red")),Channel(color.g,L10n.T("color_green")),Channel(color.b,L10n.T("color_blue")),255);
        // The hex entry is rewritten only when a slider actually changed a channel, so the config
        // is not written every GUI pass.
        if(!color.Equals(edited)) ColorHex.Value="#"+ColorUtility.ToHtmlStringRGB(edited);
        PlayerMapLayersUi.DrawScale(Width,L10n.Pick("Line thickness","Épaisseur du trait"),MinWidth,MaxWidth,Width.Value.ToString("0.##")+" px");
        PlayerMapLayersUi.DrawScale(Transparency,L10n.Pick("Transparency","Transparence"),0,1,null);
        UnityEngine.GUILayout.EndVertical();
    }
    private static byte Channel(byte current,string label)=>(byte)Mathf.RoundToInt(PlayerMapLayersUi.Slider(current,label,0,255,current.ToString()));
}
