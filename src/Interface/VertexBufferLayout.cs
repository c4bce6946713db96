namespace RensaTo.Interface
{
    /// <summary>
    /// Types of layouts for the vertex buffer.
    /// </summary>
    public enum VertexBufferLayout
    {
        /// <summary>
        /// Default of vertices only.
        /// </summary>
        [System.ComponentModel.Description("Vertices")]
        Vertices,
        /// <summary>
        /// Lighting layout with vertex and normals.
        /// </summary>
        [System.ComponentModel.Description("VerticesNormals")]
        VerticesNormals,
        /// <summary>
        /// Texture layout with vertex, normals and texture coordinates.
        /// </summary>
        [System.ComponentModel.Description("VerticesNormalsTexCoords")]
        VerticesNormalsTexCoords
    }
}
