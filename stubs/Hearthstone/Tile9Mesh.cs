// Stand-in for the Hearthstone client's Tile9Mesh, written for this project: a nine-slice
// plate. Its mesh lies in the object's local X-Y plane, width by height about the pivot; the
// border bands keep their texture size (uv edge times uvToWorldScale) and the middle stretches.
using UnityEngine;

public partial class Tile9Mesh : MonoBehaviour
{
    public float width = 1f;
    public float height = 1f;
    public Vector2 pivot = new Vector2(0.5f, 0.5f);
    public float uvTop = 0.25f;
    public float uvBottom = 0.25f;
    public float uvLeft = 0.25f;
    public float uvRight = 0.25f;
    public float uvToWorldScaleX = 1f;
    public float uvToWorldScaleY = 1f;

    // The mesh this plate made for itself; a copy made with Instantiate makes its own on its
    // first update instead of rewriting the original's.
    private Mesh m_mesh;
    private int m_meshOwner;

    private void Awake()
    {
        if (enabled) UpdateMesh();
    }

    public void UpdateMesh()
    {
        var filter = GetComponent<MeshFilter>();
        if (filter == null) filter = gameObject.AddComponent<MeshFilter>();
        if (m_mesh == null || m_meshOwner != GetInstanceID())
        {
            m_mesh = new Mesh { name = "Tile9Mesh" };
            m_meshOwner = GetInstanceID();
        }
        float left = -pivot.x * width, bottom = -pivot.y * height;
        float right = left + width, top = bottom + height;
        // Borders wider than the plate meet in the middle instead of crossing.
        float bl = Mathf.Min(uvLeft * uvToWorldScaleX, width / 2f), br = Mathf.Min(uvRight * uvToWorldScaleX, width / 2f);
        float bb = Mathf.Min(uvBottom * uvToWorldScaleY, height / 2f), bt = Mathf.Min(uvTop * uvToWorldScaleY, height / 2f);
        float[] xs = { left, left + bl, right - br, right };
        float[] us = { 0f, uvLeft, 1f - uvRight, 1f };
        float[] ys = { bottom, bottom + bb, top - bt, top };
        float[] vs = { 0f, uvBottom, 1f - uvTop, 1f };
        var vertices = new Vector3[16];
        var uv = new Vector2[16];
        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                vertices[row * 4 + col] = new Vector3(xs[col], ys[row], 0f);
                uv[row * 4 + col] = new Vector2(us[col], vs[row]);
            }
        }
        var triangles = new int[54];
        int n = 0;
        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                int a = row * 4 + col, b = a + 4, c = a + 5, d = a + 1;
                triangles[n++] = a; triangles[n++] = b; triangles[n++] = c;
                triangles[n++] = a; triangles[n++] = c; triangles[n++] = d;
            }
        }
        m_mesh.Clear();
        m_mesh.vertices = vertices;
        m_mesh.uv = uv;
        m_mesh.triangles = triangles;
        m_mesh.RecalculateBounds();
        m_mesh.RecalculateNormals();
        filter.sharedMesh = m_mesh;
    }
}
