// Stand-in for the OpenGL.Net and OpenGL.Net.WinForms packages, which are not served here. A
// renderer is not rebuilt: Gl draws nothing. It hands out object ids and uniform locations,
// reports shaders compiled and programs linked, and returns nothing else. GlControl is a plain WinForms control that raises
// ContextCreated once its handle exists and Render when it paints.
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace OpenGL
{
    public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31, GeometryShader = 0x8DD9 }
    public enum ShaderParameterName { CompileStatus = 0x8B81 }
    public enum ProgramProperty { LinkStatus = 0x8B82 }
    public enum EnableCap { Blend = 0x0BE2, DepthTest = 0x0B71 }
    public enum BlendingFactor { SrcAlpha = 0x0302, OneMinusSrcAlpha = 0x0303 }
    public enum DepthFunction { Lequal = 0x0203 }
    [Flags]
    public enum ClearBufferMask { DepthBufferBit = 0x0100, ColorBufferBit = 0x4000 }
    public enum PrimitiveType { Triangles = 0x0004 }
    public enum TextureTarget { Texture2d = 0x0DE1 }
    public enum TextureUnit { Texture0 = 0x84C0 }
    public enum InternalFormat { Rgba = 0x1908 }
    public enum PixelFormat { Bgra = 0x80E1 }
    public enum PixelType { UnsignedByte = 0x1401 }
    public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803 }
    public enum TextureMinFilter { Linear = 0x2601, LinearMipmapLinear = 0x2703 }
    public enum TextureWrapMode { Repeat = 0x2901 }
    public enum BufferTarget { ArrayBuffer = 0x8892 }
    public enum BufferUsage { StaticDraw = 0x88E4 }
    public enum VertexAttribType { Float = 0x1406 }

    public static class Gl
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// One counter serves every kind of object, so ids are unique across shaders, programs,
        /// textures, arrays and buffers, whereas OpenGL keeps a separate name space for each object
        /// type.
        /// </summary>
        private static uint _nextId = 1;
        private static readonly Dictionary<string, int> _uniforms = new Dictionary<string, int>();

        private static uint NextId()
        {
            lock (_lock)
                return _nextId++;
        }

        public static uint CreateShader(ShaderType type) => NextId();
        public static uint CreateProgram() => NextId();
        public static uint GenTexture() => NextId();
        public static uint GenVertexArray() => NextId();
        public static uint GenBuffer() => NextId();

        public static void ShaderSource(uint shader, string[] source) { }
        public static void CompileShader(uint shader) { }
        public static void AttachShader(uint program, uint shader) { }
        public static void LinkProgram(uint program) { }
        public static void DeleteShader(uint shader) { }
        public static void UseProgram(uint program) { }

        /// <summary>
        /// Compile and link status are always 1, success, whatever the source, whereas OpenGL
        /// reports 0 for a shader that fails to compile or a program that fails to link.
        /// </summary>
        public static void GetShader(uint shader, ShaderParameterName name, out int value) => value = 1;
        public static void GetProgram(uint program, ProgramProperty name, out int value) => value = 1;

        /// <summary>
        /// The info log is never written and its length is always 0.
        /// </summary>
        public static void GetShaderInfoLog(uint shader, int bufSize, out int length, StringBuilder infoLog) => length = 0;
        public static void GetProgramInfoLog(uint program, int bufSize, out int length, StringBuilder infoLog) => length = 0;

        /// <summary>
        /// One location per program and name, handed out on first use.
        /// </summary>
        public static int GetUniformLocation(uint program, string name)
        {
            // Any name gets a location, counted from 0 across all programs together, whereas
            // OpenGL returns -1 for a name that is not an active uniform of the program.
            lock (_lock)
            {
                string key = program + ":" + name;
                if (!_uniforms.TryGetValue(key, out int location))
                    _uniforms[key] = location = _uniforms.Count;
                return location;
            }
        }

        public static void Uniform1(int location, float value) { }
        public static void Uniform1(int location, int value) { }
        public static void Uniform1(int location, uint value) { }
        public static void Uniform3(int location, float x, float y, float z) { }
        public static void Uniform3(int location, float[] value) { }
        public static void Uniform4(int location, float x, float y, float z, float w) { }
        public static void Uniform4(int location, float[] value) { }
        public static void UniformMatrix3(int location, bool transpose, float[] value) { }
        public static void UniformMatrix4(int location, bool transpose, float[] value) { }

        public static void BindVertexArray(uint array) { }
        public static void BindBuffer(BufferTarget target, uint buffer) { }
        public static void BufferData(BufferTarget target, uint size, float[] data, BufferUsage usage) { }
        public static void VertexAttribPointer(uint index, int size, VertexAttribType type, bool normalized, int stride, IntPtr pointer) { }
        public static void EnableVertexAttribArray(uint index) { }

        public static void Viewport(int x, int y, int width, int height) { }
        public static void Enable(EnableCap cap) { }
        public static void BlendFunc(BlendingFactor sfactor, BlendingFactor dfactor) { }
        public static void ClearDepth(double depth) { }
        public static void DepthFunc(DepthFunction func) { }
        public static void ClearColor(float red, float green, float blue, float alpha) { }
        public static void Clear(ClearBufferMask mask) { }
        public static void DrawArrays(PrimitiveType mode, int first, int count) { }
        public static void ActiveTexture(TextureUnit texture) { }
        public static void BindTexture(TextureTarget target, uint texture) { }
        public static void TexImage2D(TextureTarget target, int level, InternalFormat internalFormat, int width, int height, int border, PixelFormat format, PixelType type, IntPtr pixels) { }
        public static void GenerateMipmap(TextureTarget target) { }
        public static void TextureParameter(uint texture, TextureParameterName name, int param) { }
    }

    public class GlControlEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The control the 3D view is drawn in.
    /// </summary>
    public class GlControl : UserControl
    {
        public event EventHandler<GlControlEventArgs> ContextCreated;
        public event EventHandler<GlControlEventArgs> Render;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ContextCreated?.Invoke(this, new GlControlEventArgs());
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Render?.Invoke(this, new GlControlEventArgs());
        }
    }
}
