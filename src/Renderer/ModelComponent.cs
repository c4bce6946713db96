using System;
using GlmNet;
using OpenGL;
using RensaTo.Interface;

namespace RensaTo.Renderer
{
    /// <summary>
    /// One drawable part of a model: its vertex array on the GPU, the shader and colour it is drawn
    /// with, and its transform.
    /// </summary>
    public class ModelComponent
    {
        public Shader Shader { get; set; }
        public vec4 ObjectColor { get; set; }
        public uint? NormalMap { get; set; }

        /// <summary>
        /// Where the component's vertices are: their mean position.
        /// </summary>
        public vec3 Position { get; private set; }

        public mat4 ModelMatrix { get; set; } = mat4.identity();
        public uint VAO { get; private set; }

        /// <summary>
        /// The number of vertices DrawArrays draws.
        /// </summary>
        public int VertexCount { get; private set; }

        /// <summary>
        /// Uploads the vertices into a new vertex array. Attribute 0 is the position, 1 the normal
        /// and 2 the texture coordinate, as far as the layout holds them.
        /// </summary>
        public void BufferData(float[] data, VertexBufferLayout layout)
        {
            int[] sizes = layout == VertexBufferLayout.Vertices ? new[] { 3 }
                : layout == VertexBufferLayout.VerticesNormals ? new[] { 3, 3 } : new[] { 3, 3, 2 };
            int stride = 0;
            foreach (int size in sizes)
                stride += size;

            VertexCount = data.Length / stride;
            float x = 0, y = 0, z = 0;
            for (int i = 0; i + 2 < data.Length; i += stride)
            {
                x += data[i];
                y += data[i + 1];
                z += data[i + 2];
            }
            if (VertexCount > 0)
                Position = new vec3(x / VertexCount, y / VertexCount, z / VertexCount);

            VAO = Gl.GenVertexArray();
            uint vbo = Gl.GenBuffer();
            Gl.BindVertexArray(VAO);
            Gl.BindBuffer(BufferTarget.ArrayBuffer, vbo);
            Gl.BufferData(BufferTarget.ArrayBuffer, (uint)(data.Length * sizeof(float)), data, BufferUsage.StaticDraw);
            int offset = 0;
            for (uint attribute = 0; attribute < sizes.Length; attribute++)
            {
                Gl.VertexAttribPointer(attribute, sizes[attribute], VertexAttribType.Float, false, stride * sizeof(float), new IntPtr(offset * sizeof(float)));
                Gl.EnableVertexAttribArray(attribute);
                offset += sizes[attribute];
            }
            Gl.BindVertexArray(0);
        }
    }
}
