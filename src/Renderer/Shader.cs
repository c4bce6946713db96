/*
 * Loads GLSL source from vertex, fragment and optional geometry files and compiles each stage. It
 * then links them into one OpenGL program, keeps the handle in ID and deletes the stage objects.
 * Only problems opening or reading the files throw. Compile and link errors go to the error log,
 * so construction still completes when a stage fails. Afterwards, Use makes the program current.
 * The Set methods upload uniforms by name, and OpenGL applies them to the current program, so Use
 * must be called before them.
 */
using GlmNet;
using OpenGL;
using RensaTo.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace RensaTo.Renderer
{
    public class Shader
    {
        public UInt32 ID { get; set; }

        public Shader(string vertexFilePath, string fragmentFilePath, string geometryFilePath = null)
        {
            StreamReader readerVertex = null,
                         readerFragment = null,
                         readerGeo = null;

            List<string> vertexLines = null,
                       fragmentLines = null,
                       geometryLines = null;

            // Any exception while opening or reading is rethrown wrapped, with the original as the
            // inner exception; the finally block closes whichever readers were opened, on success
            // or failure.
            try
            {
                readerVertex = new StreamReader(new FileStream(vertexFilePath, FileMode.Open));
                readerFragment = new StreamReader(new FileStream(fragmentFilePath, FileMode.Open));

                if (geometryFilePath != null)
                {
                    readerGeo = new StreamReader(new FileStream(geometryFilePath, FileMode.Open));
                }

                vertexLines = new List<string>();
                fragmentLines = new List<string>();

                while (!readerVertex.EndOfStream)
                {
                    // ReadLine strips the line terminator, so '\n' is added back; without it the
                    // lines would run together and a directive such as #version would absorb the
                    // following line.
                    vertexLines.Add(readerVertex.ReadLine() + '\n');
                }

                while (!readerFragment.EndOfStream)
                {
                    fragmentLines.Add(readerFragment.ReadLine() + '\n');
                }

                if (geometryFilePath != null)
                {
                    geometryLines = new List<string>();

                    while (!readerGeo.EndOfStream)
                    {
                        geometryLines.Add(readerGeo.ReadLine() + '\n');
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to create Shader from files", ex);
            }
            finally
            {
                if (readerVertex != null) readerVertex.Close();
                if (readerFragment != null) readerFragment.Close();
                if (readerGeo != null) readerGeo.Close();
            }

            UInt32 vertexID;
            UInt32 fragmentID;
            UInt32 geoID = 0;

            // Each stage follows the same order: create the object, hand it the source lines,
            // compile, then check and log the result.
            vertexID = Gl.CreateShader(ShaderType.VertexShader);
            Gl.ShaderSource(vertexID, vertexLines.ToArray());
            Gl.CompileShader(vertexID);
            CheckShaderCompileStatus(vertexID, CompileType.Vertex);

            fragmentID = Gl.CreateShader(ShaderType.FragmentShader);
            Gl.ShaderSource(fragmentID, fragmentLines.ToArray());
            Gl.CompileShader(fragmentID);
            CheckShaderCompileStatus(fragmentID, CompileType.Fragment);

            // Both conditions hold only when a geometry path was given and its lines were read, so
            // passing null skips the stage entirely.
            if (geometryFilePath != null && geometryLines != null)
            {
                geoID = Gl.CreateShader(ShaderType.GeometryShader);
                Gl.ShaderSource(geoID, geometryLines.ToArray());
                Gl.CompileShader(geoID);
                CheckShaderCompileStatus(geoID, CompileType.Geometry);
            }

            // The program links whatever stages are attached, vertex and fragment always and
            // geometry only when a path was given.
            ID = Gl.CreateProgram();
            Gl.AttachShader(ID, vertexID);
            Gl.AttachShader(ID, fragmentID);

            if (geometryFilePath != null)
            {
                Gl.AttachShader(ID, geoID);
            }

            Gl.LinkProgram(ID);
            CheckShaderCompileStatus(ID, CompileType.Program);

            // Deleting after linking only marks the stage objects; OpenGL frees them once they are
            // detached, and the linked program keeps working.
            Gl.DeleteShader(vertexID);
            Gl.DeleteShader(fragmentID);
            if (geometryFilePath != null)
                Gl.DeleteShader(geoID);

            Logger.LogMedium("Successfully Compiled Shader");
        }

        public void Use()
        {
            // Makes this program current, which every later uniform upload depends on.
            Gl.UseProgram(ID);
        }

        /// <summary>
        /// True uploads 1 and false uploads 0.
        /// </summary>
        public void SetBool(string name, bool value)
        {
            Gl.Uniform1(Gl.GetUniformLocation(ID, name), value ? 1 : 0);
        }

        public void SetInt(string name, UInt32 value)
        {
            // An int or sampler uniform takes the signed upload.
            Gl.Uniform1(Gl.GetUniformLocation(ID, name), (int)value);
        }

        public void SetFloat(string name, float value)
        {
            Gl.Uniform1(Gl.GetUniformLocation(ID, name), value);
        }

        public void SetVec3(string name, vec3 value)
        {
            // Each setter looks up the location by name on every call; a name that is not an
            // active uniform yields -1, and OpenGL ignores uploads to location -1.
            Gl.Uniform3(Gl.GetUniformLocation(ID, name), value.to_array());
        }

        public void SetVec3(string name, float x, float y, float z)
        {
            Gl.Uniform3(Gl.GetUniformLocation(ID, name), x, y, z);
        }

        public void SetVec4(string name, vec4 value)
        {
            Gl.Uniform4(Gl.GetUniformLocation(ID, name), value.to_array());
        }

        public void SetVec4(string name, float x, float y, float z, float w)
        {
            Gl.Uniform4(Gl.GetUniformLocation(ID, name), x, y, z, w);
        }

        public void SetMat4(string name, mat4 value)
        {
            // Passing false hands the array to OpenGL unchanged, to be read in column-major order.
            Gl.UniformMatrix4(Gl.GetUniformLocation(ID, name), false, value.to_array());
        }

        public void SetMat3(string name, mat3 value)
        {
            Gl.UniformMatrix3(Gl.GetUniformLocation(ID, name), false, value.to_array());
        }

        #region HelperMembers
        /// <summary>
        /// Queries link status for the program and compile status for shader stages; a status of 0
        /// means failure, and the info log is then written to the error log.
        /// </summary>
        private void CheckShaderCompileStatus(UInt32 id, CompileType type)
        {
            int infoLength;
            int compileStatus;
            // The 1024 capacity matches the maximum length passed to the info log calls, so the
            // returned text fits.
            StringBuilder infoLog = new StringBuilder(1024);
            infoLog.EnsureCapacity(1024);

            if (type == CompileType.Program)
            {
                // Program objects report through LinkStatus, while shader objects use
                // CompileStatus, so the two kinds need separate queries.
                Gl.GetProgram(id, ProgramProperty.LinkStatus, out compileStatus);
                if (compileStatus == 0)
                {
                    Gl.GetProgramInfoLog(id, 1024, out infoLength, infoLog);
                    Logger.LogError("Error Compiling Program: " + infoLog);
                }
            }
            else if (type == CompileType.Vertex || type == CompileType.Fragment)
            {
                Gl.GetShader(id, ShaderParameterName.CompileStatus, out compileStatus);
                if (compileStatus == 0)
                {
                    Gl.GetShaderInfoLog(id, 1024, out infoLength, infoLog);
                    Logger.LogError("Error Compiling " + type.ToString() + " Shader: " + infoLog);
                }
            }
        }

        #endregion
    }
}
