/*
 * Shows the map image's terrain through a feathered copy: MapTerrainMesh empties the source
 * image's mesh, and MapSurfaceFade renders the source material into a temporary texture shown by a
 * child quad, refreshing it when the UV window moves or every 0.1 seconds. Stop undoes both and
 * releases the texture.
 */
using System.Diagnostics.CodeAnalysis;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerMapLayers;

// Hides the source map image's own mesh while the translucent copy is shown.
[SuppressMessage("Minor Code Smell", "S4487")]
internal sealed class MapTerrainMesh : BaseMeshEffect
{
    public override void ModifyMesh(VertexHelper vertices){if(IsActive())vertices.Clear();}
}

// Hides the source map mesh and shows its terrain through a feathered copy rendered into a temporary texture.
// The copy is kept as the first child so pins, text and the route draw above it.
internal sealed class MapSurfaceFade(RawImage source)
{
    /// <summary>
    /// Builds the mesh effect and quad on first use, then resizes the texture to the image's screen
    /// size and redraws it.
    /// </summary>
    internal void Update(float opacity,float feather)
    {
        // Nothing is needed when fully transparent, or fully opaque without feathering, so the
        // source image is restored instead.
        if(opacity<=0 || (opacity>=1 && feather<=0) || !source || !source.isActiveAndEnabled){Stop();return;}
        if(!_display)
        {
            _mesh=source.gameObject.AddComponent<MapTerrainMesh>();
            GameObject quad=new("PML translucent terrain",typeof(RectTransform),typeof(CanvasRenderer),typeof(FeatheredMapImage));
            _display=quad.GetComponent<FeatheredMapImage>();
            _display.raycastTarget=false;
            RectTransform rt=_display.rectTransform;
            rt.SetParent(source.rectTransform,false);
            rt.anchorMin=Vector2.zero;
            rt.anchorMax=Vector2.one;
            rt.offsetMin=rt.offsetMax=Vector2.zero;
            _next=0;
        }
        // The route overlay in MapRouteGraphics.cs inserts itself right after this quad by name,
        // so the quad must stay first.
        if(_display.transform.GetSiblingIndex()!=0) _display.transform.SetAsFirstSibling();
        _display.SetFeather(feather);
        Rect rect=_bounds.ScreenRect();
        // The size follows the image's on-screen pixels, clamped to 16 and to the screen and GPU
        // limits; a 512.3-pixel-wide rect gives 513.
        int width=Mathf.Clamp(Mathf.CeilToInt(rect.width),16,Mathf.Min(Screen.width,SystemInfo.maxTextureSize));
        int height=Mathf.Clamp(Mathf.CeilToInt(rect.height),16,Mathf.Min(Screen.height,SystemInfo.maxTextureSize));
        if(!_texture || _texture.width!=width || _texture.height!=height)
        {
            FreeTexture();
            _texture=RenderTexture.GetTemporary(width,height,0,RenderTextureFormat.ARGB32);
            _texture.filterMode=FilterMode.Bilinear;
            _texture.wrapMode=TextureWrapMode.Clamp;
            _display.texture=_texture;
            _next=0;
        }
        Rect uv=source.uvRect;
        // Setting _next to 0 after creation or resizing forces a redraw on the next call.
        if(_uv==uv && Time.unscaledTime<_next)return;
        _uv=uv;
        _next=Time.unscaledTime+.1f;
        RenderTexture? old=RenderTexture.active;
        GL.PushMatrix();
        try {
            RenderTexture.active=_texture;
            GL.LoadOrtho();
            GL.Clear(false,true,Color.clear);
            // The finally block still restores the matrix and active render target when the pass
            // cannot be set.
            if(!source.material.SetPass(0))return;
            // Draw the source material over the whole texture using the image's UV rect.
            GL.Begin(GL.QUADS);
            GL.Color(Color.white);
            // Mapping the unit quad to the UV rect makes the texture hold exactly the visible part
            // of the map.
            GL.TexCoord2(uv.xMin,uv.yMin);GL.Vertex3(0,0,0);
            GL.TexCoord2(uv.xMax,uv.yMin);GL.Vertex3(1,0,0);
            GL.TexCoord2(uv.xMax,uv.yMax);GL.Vertex3(1,1,0);
            GL.TexCoord2(uv.xMin,uv.yMax);GL.Vertex3(0,1,0);
            GL.End();
        } finally { GL.PopMatrix(); RenderTexture.active=old; }
    }
    private void FreeTexture()
    {
        if(!_texture)return;
        if(_display)_display.texture=null;
        RenderTexture.ReleaseTemporary(_texture);
        _texture=null;
    }
    internal void Stop()
    {
        // Disabling before the deferred Destroy restores the source mesh in the same frame.
        if(_mesh){_mesh.enabled=false;Object.Destroy(_mesh);_mesh=null;}
        if(_display){_display.gameObject.SetActive(false);Object.Destroy(_display.gameObject);_display=null;}
        FreeTexture();
    }

    private readonly HudPart _bounds=new("","","",source.rectTransform,null);
    private MapTerrainMesh? _mesh;
    private FeatheredMapImage? _display;
    private RenderTexture? _texture;
    private Rect _uv;
    private float _next;
}
