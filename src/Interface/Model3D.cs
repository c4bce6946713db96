/*
 * Keeps an OBJ-style model in memory. ObjModel owns shared lists of vertices, texture coordinates
 * and normals, plus its components. Each ModelComponent has a material and triangle facets, and
 * each facet corner is a CoordSet whose V, N and T values index the parent's lists starting from
 * 1. ToRenderSet flattens one component into an interleaved float list, so a component's Parent
 * must be set before calling it. Otherwise the first access to Parent throws.
 */
using System.Collections.Generic;
using GlmNet;

namespace RensaTo.Interface
{
    public class Material
    {
        public vec4 ObjectColor;
    }

    public class Facet
    {
        /// <summary>
        /// Sized for exactly three corners, one triangle; ToRenderSet reads indices 0 to 2 and
        /// nothing more.
        /// </summary>
        public CoordSet[] Coords;

        public Facet()
        {
            Coords = new CoordSet[3];
        }
    }

    public class ModelComponent
    {
        public Material Material { get; set; }
        public List<Facet> Facets { get; set; }
        public ObjModel Parent { get; set; }

        public ModelComponent()
        {
            // The capacities only presize the lists to avoid regrowth while loading large models;
            // they do not limit the count.
            Facets = new List<Facet>(50000);
            Material = new Material();
        }

        /// <summary>
        /// Emits 8 floats per corner (position x, y, z, normal x, y, z, texture u, v), so each
        /// facet adds 24 floats; ElementBufferData is left empty here.
        /// </summary>
        public ModelRenderSet ToRenderSet(bool translateToOrigin = true)
        {
            ModelRenderSet renderSet = new ModelRenderSet();

            float xOffset = 0, yOffset = 0;
            if (translateToOrigin)
            {
                float xAvg = 0, yAvg = 0;
                // The centroid is taken over all of the parent's vertices, not just those this
                // component uses, so every component of a model shifts by the same amount; z is
                // never shifted.
                for (int i = 0; i < Parent.Vertices.Count; i++)
                {
                    xAvg += Parent.Vertices[i].x;
                    yAvg += Parent.Vertices[i].y;
                }
                // Example: parent vertex x values 0, 2 and 4 give xOffset 2, so a corner at x = 4
                // is emitted as 2.
                xOffset = xAvg / Parent.Vertices.Count;
                yOffset = yAvg / Parent.Vertices.Count;
            }


            for (int i = 0; i < Facets.Count; i++)
            {
                Facet facet = Facets[i];

                for (int j = 0; j < 3; j++)
                {
                    CoordSet coordSet = facet.Coords[j];

                    // The stored indices start at 1, so 1 is subtracted; an index of 0 or one past
                    // the list's end throws ArgumentOutOfRangeException.
                    renderSet.VertexBufferData.Add(Parent.Vertices[coordSet.V - 1].x - xOffset);
                    renderSet.VertexBufferData.Add(Parent.Vertices[coordSet.V - 1].y - yOffset);
                    renderSet.VertexBufferData.Add(Parent.Vertices[coordSet.V - 1].z);
                    renderSet.VertexBufferData.Add(Parent.Normals[coordSet.N - 1].x);
                    renderSet.VertexBufferData.Add(Parent.Normals[coordSet.N - 1].y);
                    renderSet.VertexBufferData.Add(Parent.Normals[coordSet.N - 1].z);
                    renderSet.VertexBufferData.Add(Parent.TexCoords[coordSet.T - 1].x);
                    renderSet.VertexBufferData.Add(Parent.TexCoords[coordSet.T - 1].y);
                }
            }

            return renderSet;
        }
    }

    public class ObjModel
    {
        public List<vec3> Vertices { get; set; }
        public List<vec2> TexCoords { get; set; }
        public List<vec3> Normals { get; set; }
        public List<ModelComponent> Components { get; set; }

        public ObjModel()
        {
            Vertices = new List<vec3>(50000);
            TexCoords = new List<vec2>(50000);
            Normals = new List<vec3>(50000);
            Components = new List<ModelComponent>(100);
        }

        /// <summary>
        /// Presizes the three vertex-data lists with the given counts; Components always starts
        /// with room for 100.
        /// </summary>
        public ObjModel(int numVertices, int numTexCoords, int numNormals, int numFacets)
        {
            Vertices = new List<vec3>(numVertices);
            TexCoords = new List<vec2>(numTexCoords);
            Normals = new List<vec3>(numNormals);
            Components = new List<ModelComponent>(100);
        }
    }
}
