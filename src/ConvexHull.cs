/*
 * Builds a convex hull from a point cloud and shows it on this object's mesh, as solid triangles
 * or as a wireframe. PointCloudModeling copies the points into reusable lists and has the
 * calculator fill vertices, triangle indices and normals by reference. It loads these into the
 * object's mesh, adding the filter and renderer if they are missing. The global render mode then
 * picks the topology, and MakeIndices supplies the line indices for the wireframe case.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ConvexHull : MonoBehaviour
{
    public GameObject RockPrefab;
    public Gradient ColorSpace;
    public Material material;
    public Slider slider;
    private List<Vector3> vecList = new List<Vector3>();
    float addt;
    public float buttom;
    private MeshFilter meshFilter;
    public Texture[] texture = new Texture[10];
    public float top = 10;
    public Gradient coloring; 
    private GK.ConvexHullCalculator calc = new GK.ConvexHullCalculator();
    public List<Vector3> verts = new List<Vector3>();
    public List<int> tris = new List<int>();
    public List<Vector3> normals = new List<Vector3>();
    public List<Vector3> points = new List<Vector3>();

    void Start()
    {
  
    }

    void Awake()
    {

    }
    public void PointCloudModeling(Vector3[] vecList)
    {
        // All four lists are cleared so each call starts from empty lists rather than adding to
        // the last hull's data.
        points.Clear();
        normals.Clear();
        verts.Clear();
        tris.Clear();
        for (int i=0;i<vecList.Length;i++)
        {        
            points.Add(vecList[i]);
        }
        calc.GenerateHull(points, true, ref verts, ref tris, ref normals); //点云建模
        if(gameObject.GetComponent<MeshFilter>()==null)
            gameObject.AddComponent<MeshFilter>();
        if (gameObject.GetComponent<MeshRenderer>() == null)
            gameObject.AddComponent<MeshRenderer>();
        // Old indices may reach past the new, shorter vertex list, so the mesh is emptied first.
        gameObject.GetComponent<MeshFilter>().mesh.Clear();
        gameObject.GetComponent<MeshFilter>().mesh.SetVertices(verts);
        gameObject.GetComponent<MeshFilter>().mesh.SetTriangles(tris, 0);
        gameObject.GetComponent<MeshFilter>().mesh.SetNormals(normals);

        // Mode 1 replaces submesh 0's triangles with line indices, which gives a wireframe. Mode 2
        // sets the same triangles again. Any other mode keeps the triangles set above.
        if (VisualEnhancement.Instance.BBOXRenderMode == 1)   //同时只能渲染一种
        {
            gameObject.GetComponent<MeshFilter>().mesh.SetIndices(
           MakeIndices(tris.ToArray()), MeshTopology.Lines, 0);
        }
        else if (VisualEnhancement.Instance.BBOXRenderMode == 2)
        {
            gameObject.GetComponent<MeshFilter>().mesh.SetTriangles(tris, 0);   
        }
       
    }
  
    /// <summary>
    /// Turns each triangle (a,b,c) into its three edges a-b, b-c and c-a, so the output is twice as
    /// long as the input. For example, triangles {0,1,2} give {0,1,1,2,2,0}. The input length must
    /// be a multiple of 3. An edge shared by two triangles appears once for each of them.
    /// </summary>
    int[] MakeIndices
   (int[] triangles)
    {
        int[] lineIndices
       = new int[2 * triangles.Length];
        int c = 0;
        for (int i = 0;
            i < triangles.Length; i += 3)
        {
            lineIndices[c++] =
            triangles[i];
            lineIndices[c++] =
            triangles[i + 1];
            lineIndices[c++] =
            triangles[i + 1];
            lineIndices[c++] =
            triangles[i + 2];
            lineIndices[c++] =
            triangles[i + 2];
            lineIndices[c++] =
            triangles[i];
        }
        return lineIndices;
    }
}
