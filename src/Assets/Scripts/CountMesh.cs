/*
 * Draws a square wipe on a mesh of eight triangular slices, each spanning 45 degrees from the
 * centre to the square's edge, driven by elapsed over duration. With elapsedIsNothing set, the
 * full square starts visible and is eaten away slice by slice until the renderer hides; otherwise
 * it starts empty and fills. Reset builds the starting mesh and must run before reuse. Update,
 * SeekTo and SetElapsedTime all feed a time into updateMesh, which moves one edge vertex of the
 * current slice and adds or removes whole slices as boundaries are crossed.
 */
using UnityEngine;
using App.Effects;

/**
1=2PI=360 degree;
**/
public class CountMesh : MonoBehaviour, CanObfusMethod
{   
    /// <summary>
    /// Two 45-degree slices per side, each with its own three vertices, which fixes the 24-entry
    /// arrays below.
    /// </summary>
    private const int NUM_SLICE = 8;
    public float duration = 8.0f;
    public float elapsed = 0.0f;
    public float delay = 0f;//some time we need negative delay.like show my turn text
    private float percentage;
    private float lastPercentage = 0.0f;
    /// <summary>
    /// Minimum change in percentage, one degree of turn, before updateMesh rewrites vertices;
    /// smaller steps leave the mesh as it was.
    /// </summary>
    public float UpdateDegreeInterval = 1.0f / 360.0f;
    /// <summary>
    /// Last value of ceil(percentage * 8), so whole slices change only when the wipe enters a new
    /// slice.
    /// </summary>
    private int lastIndex;
    private Renderer myRenderer;
    private Mesh mesh;
    private Vector3[] vertices;
    private Vector2[] uvs;
    private int[] trianglePoints;

    public bool elapsedIsNothing = true;

    void Awake()
    {
        myRenderer  = renderer;
        mesh = GetComponent<MeshFilter>().mesh;
        vertices = new Vector3[24];
        uvs = new Vector2[24];
        trianglePoints=   new int[24];
        //the loop only for vertices,no count full slice,the end angle use current vertices.
       
        for (int sliceInx = 0; sliceInx < NUM_SLICE; sliceInx ++)
        {
            // Triangles share no vertices: slice k uses only vertices 3k to 3k+2, so zeroing those
            // three collapses just that slice into a zero-area triangle.
            int right = sliceInx * 3;
            trianglePoints[right] = right;
            trianglePoints[right + 1] = right + 1;
            trianglePoints[right + 2] = right + 2;
        }
        Reset();
    }

    //This must be called when re-start
    public void Reset()
    {
        // Starting at -delay makes Update count through the delay before drawing; the sentinel
        // values force the next updateMesh to redraw and to rebuild the current slice.
        elapsed = -delay;
        lastPercentage = -99999.0f;
        lastIndex = - 1;
        //make all triangle into one single vertex
        if (elapsedIsNothing)
        {
            for (int sliceInx = 0; sliceInx < NUM_SLICE; sliceInx++)
            {
                addVertices(sliceInx);
            }
        }
        else
        {
            GameUtil.Fill<Vector3>(vertices, Vector3.zero);
        }
        // Clearing drops whatever geometry the mesh held, and vertices go in before triangles
        // because Unity checks triangle indices against the current vertex array.
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.uv =  uvs;
        mesh.triangles = trianglePoints;

        enabled = true;
        myRenderer.enabled = true;
    }

    public void Restart(float elapsed, float duration, float delay = 0f)
    {
        this.Reset();
        this.duration = duration;
        this.delay = delay;
        // Reset ran with the old delay, and the new delay is then taken off the given time, e.g.
        // Restart(5, 8, 2) seeks to 3 seconds, 0.375 of the wipe.
        SeekTo(elapsed - delay);
    }

    //ignore all detail ,directly show the result of elapsed time
    public void SeekTo(float elapsed)
    {
        this.elapsed = elapsed;
        float per = calculatePercentage();
        // Slices wholly passed are set directly, e.g. percentage 0.4 gives floor(3.2) = 3, so
        // slices 0 to 2 are done, and updateMesh then draws the partial slice 3; a negative time
        // gives no full slices.
        int fullSlices = (int)Mathf.Floor(per * NUM_SLICE);
        for (int sliceInx = 0; sliceInx < fullSlices; sliceInx++)
        {
            if (elapsedIsNothing)
            {
                removeVertices(sliceInx);
            }
            else
            {
                addVertices(sliceInx);
            }
        }
        updateMesh();
    }

    public void RestartPlayback()
    {
        this.Reset();
        EnableRendering();
    }

    public void EnableRendering()
    {
        this.enabled = true;
        myRenderer.enabled = true;
    }

    public void DisableComponent()
    {
        this.enabled = false;
    }

    public void HideRenderer()
    {
        this.myRenderer.enabled = false;
    }

    public void ShowRenderer()
    {
        this.myRenderer.enabled = true;
    }

    public void SetPaused(bool pause)
    {
        this.enabled = !pause;
    }

    public void SetElapsedTime(float elapsed)
    {
        // Unlike SeekTo, this does not first set every fully passed slice; it relies only on
        // updateMesh's slice-boundary handling.
        this.elapsed = elapsed;
        updateMesh();
    }

        // Update is called once per frame
    void Update()
    {
        elapsed += Time.deltaTime;
        updateMesh();
    }

    //========================================================
    //Calculation
    //========================================================

    private float calculatePercentage()
    {
        float per = elapsed / duration;
        per = Mathf.Min(per, 1.0f);
        return per;
    }

    private void updateMesh()
    {
        if (elapsed < 0.0f)
        {
            return;
        }

        percentage = calculatePercentage();
        if (percentage >= 1)
        {
            // At completion Update stops. Removal mode also hides the renderer, while fill mode
            // leaves the full square showing. The drawing below still runs this frame.
            enabled = false;
            if (elapsedIsNothing)
            {
                myRenderer.enabled = false;
            }

        }
        float differeneDegree = (percentage - lastPercentage);
        if (differeneDegree > UpdateDegreeInterval)
        {
            this.lastPercentage = percentage;

            //Update mesh
            int index = (int)Mathf.Ceil(percentage * NUM_SLICE);
            if (index == 0) index = 1;//must be 1
            int actualIndex = index -1;
            if (lastIndex != index)
            {
                this.lastIndex = index;
                // take off the vertices first,more rubust
                if (actualIndex != 0)
                {
                    if (elapsedIsNothing)
                    {
                        // Empties every slice before the current one, not only the previous one,
                        // so a frame that jumps several slices leaves none behind.
                        removeVerticesIfNeccessary(actualIndex - 1);
                    }
                    else
                    {
                        addVertices(actualIndex - 1);
                    }
                }
                // The current slice is restored whole before one of its edge vertices is moved
                // below.
                addVertices(actualIndex);
            }

            // The angle runs from +z toward +x. On the top and bottom sides (slices 0, 7 and 3, 4)
            // the edge point sits at z = ±1 with x = ±tan; on the right and left sides it sits at
            // x = ±1 with z = ±cot. E.g. percentage 0.0625 is 22.5 degrees in slice 0, where cot
            // is about 2.414, giving (0.414, 0, 1).
            float angle = percentage * 2 * Mathf.PI;
            float sinVal = Mathf.Sin(angle);
            float cosVal = Mathf.Cos(angle);
            float cotVal = cosVal / sinVal;
            float x, y;
            switch (actualIndex)
            {
                case 0:
                case 3:
                case 4:
                case 7:
                {
                    float temp;
                    if (actualIndex == 0 || actualIndex == 7)
                    {
                        temp = 1f;
                    }
                    else
                    {
                        temp = -1f;
                    }
                    x = temp / cotVal;
                    y = temp;
                }
                    break;
                default:
                {
                    float temp;
                    if (actualIndex == 1 || actualIndex == 2)
                    {
                        temp = 1f;
                    }
                    else
                    {
                        temp = -1f;
                    }
                    x = temp;
                    y = temp * cotVal;
                }
                    break;
            }
            // Removal mode moves the slice's start vertex (offset 1), shrinking the slice toward
            // its end; fill mode moves its end vertex (offset 2), growing the slice from its
            // start.
            int position = 1;
            if (!elapsedIsNothing)
            {
                position++;
            }
            int right = actualIndex * 3 + position;
            vertices[right] = new Vector3(x, 0, y);
            // Maps the -1..1 square to 0..1 texture space, so (0.414, 1) gets uv (0.707, 1).
            x = (x + 1) / 2;
            y = (y + 1) / 2;
            uvs[right] = new Vector2(x, y);

            mesh.vertices = vertices;
            mesh.uv = uvs;
        }
    }

    void addVertices(int sliceIdx)
    {
        int right = sliceIdx * 3;
        // Each slice runs from the centre to two points on the edge of the -1..1 square in x and
        // z; case 0 keeps these defaults, top centre to top-right corner.
        vertices[right] = new Vector3(0, 0, 0);
        vertices[right + 1] = new Vector3(0, 0, 1);//must be 1
        vertices[right + 2] = new Vector3(1, 0, 1);
        //	uv is started from bottom to up,left to right
        uvs[right] = new Vector2(0.5f, 0.5f); //when uv (0,0)means the bottom left of picture
        switch (sliceIdx)
        {
            case 0:
                uvs[right + 1] = new Vector2(0.5f, 1f);
                uvs[right + 2] = new Vector2(1f, 1f);
                break;

            case 1:

                vertices[right + 1] = new Vector3(1, 0, 1);
                vertices[right + 2] = new Vector3(1, 0, 0);

                uvs[right + 1] = new Vector2(1f, 1f);
                uvs[right + 2] = new Vector2(1f, 0.5f);
                break;

            case 2:

                vertices[right + 1] = new Vector3(1, 0, 0);
                vertices[right + 2] = new Vector3(1, 0, -1);

                uvs[right + 1] = new Vector2(1f, 0.5f);
                uvs[right + 2] = new Vector2(1f, 0f);

                break;

            case 3:

                vertices[right + 1] = new Vector3(1, 0, -1);
                vertices[right + 2] = new Vector3(0, 0, -1);


                uvs[right + 1] = new Vector2(1f, 0f);
                uvs[right + 2] = new Vector2(0.5f, 0f);
                break;

            case 4:
                vertices[right + 1] = new Vector3(0, 0, -1);
                vertices[right + 2] = new Vector3(-1, 0, -1);

                uvs[right + 1] = new Vector2(0.5f, 0f);
                uvs[right + 2] = new Vector2(0f, 0f);
                break;

            case 5:
                vertices[right + 1] = new Vector3(-1, 0, -1);
                vertices[right + 2] = new Vector3(-1, 0, 0);

                uvs[right + 1] = new Vector2(0f, 0f);
                uvs[right + 2] = new Vector2(0f, 0.5f);
                break;

            case 6:
                vertices[right + 1] = new Vector3(-1, 0, 0);
                vertices[right + 2] = new Vector3(-1, 0, 1);

                uvs[right + 1] = new Vector2(0f, 0.5f); //first and second second must in circle order
                uvs[right + 2] = new Vector2(0f, 1f);
                break;

            case 7:
                vertices[right + 1] = new Vector3(-1, 0, 1);
                vertices[right + 2] = new Vector3(0, 0, 1);

                uvs[right + 1] = new Vector2(0f, 1f); //first and second second must in circle order
                uvs[right + 2] = new Vector2(0.5f, 1f);
                break;
        }
    }

    void removeVertices(int sliceIdx)
    {
        int right = sliceIdx * 3;
        vertices[right] = Vector3.zero;
        vertices[right + 1] = Vector3.zero;
        vertices[right + 2] = Vector3.zero;
    }

    void removeVerticesIfNeccessary(int sliceIdx)
    {
        for (int i = sliceIdx; i >= 0; i--)
        {
            removeVertices(i);
        }
    }
}
