using System.ComponentModel;

namespace RensaTo.Renderer {

    #region Shader

    /// <summary>
    /// Which step in shader compilation failed
    /// </summary>
    public enum CompileType {

        /// <summary>
        /// Vertex shader
        /// </summary>
        [Description("Vertex")]
        Vertex,

        /// <summary>
        /// Fragment shader
        /// </summary>
        [Description("Fragment")]
        Fragment,

        /// <summary>
        /// Geometry shader
        /// </summary>
        [Description("Geometry")]
        Geometry,

        /// <summary>
        /// Shader program linking
        /// </summary>
        Program

    }

    #endregion

}
