/*
 * Draws a level thumbnail as a UI mesh with one textured quad per tile, tinted by the graphic's
 * color. OnPopulateMesh rebuilds a mesh the component owns through MakeMesh and copies its arrays
 * into the mesh Unity supplies, and OnDestroy frees that owned mesh. Each tile's place comes from
 * its grid coordinates plus a shift by layer index, so stacked layers appear offset.
 */
using UnityEngine;
using Random = UnityEngine.Random;
using Gdx;
using LTX;
using dordenix.Mahjong.Data;
using dordenix.Utils;
using UnityEngine.UI;

namespace dordenix.Mahjong.UI
{
public class LevelThumb : MaskableGraphic
{
    public Texture2D spriteTex;
    
    public override Texture mainTexture { get { return spriteTex ?? s_WhiteTexture; } }

    public Level levelData;
    
    public const float TILE_W = 10f, TILE_H = 15f;
    public const float GAP_X = 2.5f, GAP_Y = 5f;
    public const float OFFSET_X = 1f, OFFSET_Y = 2f;
    public const float CONTAINER_W = -54.1f, CONTAINER_H = 42.24f;
    public const int Layer = 99;
    
    private Mesh mesh;
    
    [System.Obsolete]
    protected override void OnPopulateMesh(Mesh mesh)
    {
        base.OnPopulateMesh(mesh);
        mesh.Clear();
        if (levelData == null) return;
        MakeMesh(levelData);
        mesh.vertices = this.mesh.vertices;
        mesh.colors = this.mesh.colors;
        mesh.uv = this.mesh.uv;
        mesh.triangles = this.mesh.triangles;
        
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (mesh != null)
            Destroy(mesh);
    }

    private void MakeMesh(Level level)
    {
        if (mesh == null)
            mesh = new Mesh();
        // The arrays are sized for every tile; tiles of layers past Layer are skipped and leave
        // their slots at zero.
        int num = level.TilesNum;
        Vector3[] vertices = new Vector3[num * 4];
        Color[] colors = new Color[num * 4];
        Vector2[] uv = new Vector2[num * 4];
        int[] triangles = new int[num * 6];
        // Quad counter shared across all layers, so each tile gets its own four vertices and six
        // indexes.
        int n = 0;

        level.Data.IForEach((layer, index) =>
        {
            layer.Tiles.ForEach(tile =>
            {
                if (index > Layer) return;
                // Layer 0 shifts 9 units right and 18 down, and layer 9 not at all. For example,
                // tile x=4, y=2 on layer 0 gives l = -54.1 + 15 + 9 = -30.1 and y = 57.24 - 10 -
                // 18 = 29.24, so its 10 by 15 quad reaches -20.1, 44.24.
                float l = CONTAINER_W + tile.x * 7.5f / 2 + (9 - index) * OFFSET_X;
                float y = 57.24f - tile.y * TILE_W / 2 - (9 - index) * OFFSET_Y;
                float r = l + TILE_W;
                float b = y + TILE_H;
                int v = n * 4;
                vertices[v] = new Vector3(l, y);
                vertices[v + 1] = new Vector3(l, b);
                vertices[v + 2] = new Vector3(r, b);
                vertices[v + 3] = new Vector3(r, y);
                uv[v] = new Vector2(0f, 0f);
                uv[v + 1] = new Vector2(0f, 1f);
                uv[v + 2] = new Vector2(1f, 1f);
                uv[v + 3] = new Vector2(1f, 0f);
                colors[v] = color;
                colors[v + 1] = color;
                colors[v + 2] = color;
                colors[v + 3] = color;
                var k = n * 6;
                // Two triangles per quad: v, v+1, v+2 and v+2, v+3, v.
                triangles[k] = v;
                triangles[k + 1] = v + 1;
                triangles[k + 2] = v + 2;
                triangles[k + 3] = v + 2;
                triangles[k + 4] = v + 3;
                triangles[k + 5] = v;
                n++;
            });
        });
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.colors = colors;
        mesh.uv = uv;
        mesh.triangles = triangles;
    }
}
}
