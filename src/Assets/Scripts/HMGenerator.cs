using UnityEngine;

public class HMGenerator : MonoBehaviour
{
  	void Start()
    {
        tex = new Texture2D(size, size);

        tex.filterMode = FilterMode.Trilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        c = new Color[size * size];

        int current = 0;
        for (int i = 0; i < size; i++) {
            for (int j = 0; j < size; j++) {
                current = i * size + j;
                c[current] = Color.white * Mathf.PerlinNoise((float)i / (float)size * noiseScale, (float)j / (float)size * noiseScale);
                c[current].a = 1;
            }
        }

        for (int i = 0; i < size; i++)
        {
            for (int j = 0; j < size; j++)
            {
                current = i * size + j;
                c[current] *= Mathf.PerlinNoise((float)i / (float)size * noiseScale + off, (float)j / (float)size * noiseScale + off);
                c[current].a = 1;
            }
        }

        tex.SetPixels(c);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.Apply();

        r.sharedMaterial.SetTexture("_MainTex", tex);
    }

    private void SpreadToDiag(int x, int y, int step, bool r1) {
        int current = 0;
        int un = step + x;
        int vn = step + y;

        un = loopInt(un, size);
        vn = loopInt(vn, size);

        current = un * size + vn;
        c[current] += c[x * size + y] / 4f;
        c[current].a = 1.0f;

        CopyToCardinal(un, vn, step, c[current]);

        if (r1) return;

        un = -step + x;
        vn = step + y;

        un = loopInt(un, size);
        vn = loopInt(vn, size);

        current = un * size + vn;
        c[current] += c[x * size + y] / 4f;

        un = step + x;
        vn = -step + y;

        un = loopInt(un, size);
        vn = loopInt(vn, size);

        current = un * size + vn;
        c[current] += c[x * size + y] / 4f;

        un = -step + x;
        vn = -step + y;

        un = loopInt(un, size);
        vn = loopInt(vn, size);

        current = un * size + vn;
        c[current] += c[x * size + y] / 4f;
    }

    private void CopyToCardinal(int x, int y, int step, Color clr) {
        c[loopInt(x + step, size) * size + y] = clr;
        c[loopInt(x - step, size) * size + y] = clr;
        c[x * size + loopInt(y + step, size)] = clr;
        c[x * size + loopInt(y - step, size)] = clr;
    }

    private int loopInt(int i , int s)
    {
        if (i >= s)
        {
            i -= s - 1;
        }
        if (i < 0)
        {
            i += s - 1;
        }

        return i;
    }

    public MeshRenderer r;
    public int mode;
    public float[] corners;
    public int size;
    public float noiseScale;
    public float off;

    private Texture2D tex;
    private Color[] c;
}
