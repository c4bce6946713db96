/*
 * Draws the device model, and optionally a reference model, into an OpenGL control. PrepareRender
 * must run first: it loads two OBJ files into Model components that share one Phong shader, then
 * sets _renderAvailable, and Render draws nothing until that flag is set. Each frame, Render
 * clears the buffers and passes each model to DrawModel, which sorts the components by distance
 * from the Camera and draws the farthest first, with the view, projection, light and colour
 * uniforms. DebugPrepareRender and DebugRender form a separate path that draws a textured box
 * built from the vertices array.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using OpenGL;
using RensaTo.Interface;
using RensaTo.Utils;
using GlmNet;

namespace RensaTo.Renderer
{
    public class Renderer
    {
        /// <summary>
        /// A three-stage shader (vertex, fragment and geometry). Both prepare methods set it, and
        /// only DebugRender draws with it.
        /// </summary>
        private Shader _normalVisShader;
        
        public Model SystemModel => _systemModel;

        public Model ReferenceModel => _referenceModel;
        /// <summary>
        /// When true, Render draws the reference model at opacity 0.5 after the system model.
        /// </summary>
        public bool DrawReferenceModel { get; set; }

        /// <summary>
        /// Set only at the very end of PrepareRender, so an exception while loading leaves it false
        /// and Render keeps returning early.
        /// </summary>
        private bool _renderAvailable;

        private Model _systemModel;
        private Model _referenceModel;

        private Model _debugModel;

        /// <summary>
        /// The camera starts at (0, -5, 3), looking at the origin. The three models stay empty
        /// until a prepare method fills them.
        /// </summary>
        public Renderer()
        {
            _systemModel = new Model();
            _referenceModel = new Model();
            _debugModel = new Model();
            this.Camera = new Camera(new vec3(0, -5, 3));
            this.Camera.LookAt = new vec3(0, 0, 0);
        }

        /// <summary>
        /// Has 36 vertices of 8 floats each: position xyz, normal xyz and texture uv, which matches
        /// VerticesNormalsTexCoords. They form six faces of two triangles each, for a box 1 wide, 2
        /// deep and 0.5 high, centred on the origin.
        /// </summary>
        private float[] vertices =
        {
            -0.5f, -1.0f, -0.25f,  0.0f,  0.0f, -1.0f, 0.0f, 0.0f,
            0.5f, -1.0f, -0.25f,  0.0f,  0.0f, -1.0f, 1.0f, 0.0f,
            0.5f,  1.0f, -0.25f,  0.0f,  0.0f, -1.0f, 1.0f, 1.0f,
            0.5f,  1.0f, -0.25f,  0.0f,  0.0f, -1.0f, 1.0f, 1.0f,
            -0.5f,  1.0f, -0.25f,  0.0f,  0.0f, -1.0f, 0.0f, 1.0f,
            -0.5f, -1.0f, -0.25f,  0.0f,  0.0f, -1.0f, 0.0f, 0.0f,

            -0.5f, -1.0f,  0.25f,  0.0f,  0.0f,  1.0f, 0.0f, 0.0f,
            0.5f, -1.0f,  0.25f,  0.0f,  0.0f,  1.0f, 1.0f, 0.0f,
            0.5f,  1.0f,  0.25f,  0.0f,  0.0f,  1.0f, 1.0f, 1.0f,
            0.5f,  1.0f,  0.25f,  0.0f,  0.0f,  1.0f, 1.0f, 1.0f,
            -0.5f,  1.0f,  0.25f,  0.0f,  0.0f,  1.0f, 0.0f, 1.0f,
            -0.5f, -1.0f,  0.25f,  0.0f,  0.0f,  1.0f, 0.0f, 0.0f,

            -0.5f,  1.0f,  0.25f, -1.0f,  0.0f,  0.0f, 1.0f, 0.0f,
            -0.5f,  1.0f, -0.25f, -1.0f,  0.0f,  0.0f, 1.0f, 1.0f,
            -0.5f, -1.0f, -0.25f, -1.0f,  0.0f,  0.0f, 0.0f, 1.0f,
            -0.5f, -1.0f, -0.25f, -1.0f,  0.0f,  0.0f, 0.0f, 1.0f,
            -0.5f, -1.0f,  0.25f, -1.0f,  0.0f,  0.0f, 0.0f, 0.0f,
            -0.5f,  1.0f,  0.25f, -1.0f,  0.0f,  0.0f, 1.0f, 0.0f,

            0.5f,  1.0f,  0.25f,  1.0f,  0.0f,  0.0f, 1.0f, 0.0f,
            0.5f,  1.0f, -0.25f,  1.0f,  0.0f,  0.0f, 1.0f, 1.0f,
            0.5f, -1.0f, -0.25f,  1.0f,  0.0f,  0.0f, 0.0f, 1.0f,
            0.5f, -1.0f, -0.25f,  1.0f,  0.0f,  0.0f, 0.0f, 1.0f,
            0.5f, -1.0f,  0.25f,  1.0f,  0.0f,  0.0f, 0.0f, 0.0f,
            0.5f,  1.0f,  0.25f,  1.0f,  0.0f,  0.0f, 1.0f, 0.0f,

            -0.5f, -1.0f, -0.25f,  0.0f, -1.0f,  0.0f, 0.0f, 1.0f,
            0.5f, -1.0f, -0.25f,  0.0f, -1.0f,  0.0f, 1.0f, 1.0f,
            0.5f, -1.0f,  0.25f,  0.0f, -1.0f,  0.0f, 1.0f, 0.0f,
            0.5f, -1.0f,  0.25f,  0.0f, -1.0f,  0.0f, 1.0f, 0.0f,
            -0.5f, -1.0f,  0.25f,  0.0f, -1.0f,  0.0f, 0.0f, 0.0f,
            -0.5f, -1.0f, -0.25f,  0.0f, -1.0f,  0.0f, 0.0f, 1.0f,

            -0.5f,  1.0f, -0.25f,  0.0f,  1.0f,  0.0f, 0.0f, 1.0f,
            0.5f,  1.0f, -0.25f,  0.0f,  1.0f,  0.0f, 1.0f, 1.0f,
            0.5f,  1.0f,  0.25f,  0.0f,  1.0f,  0.0f, 1.0f, 0.0f,
            0.5f,  1.0f,  0.25f,  0.0f,  1.0f,  0.0f, 1.0f, 0.0f,
            -0.5f,  1.0f,  0.25f,  0.0f,  1.0f,  0.0f, 0.0f, 0.0f,
            -0.5f,  1.0f, -0.25f,  0.0f,  1.0f,  0.0f, 0.0f, 1.0f
        };

        public Camera Camera { get; private set; }

        /// <summary>
        /// The texture name is generated before anything can fail, and every exception is caught.
        /// If the file or the upload fails, the name is still returned, but with no image data
        /// uploaded.
        /// </summary>
        public uint GenTexture(String path)
        {
            uint textureName = Gl.GenTexture();
            Image image = null;
            Bitmap bitmap = null;
            BitmapData data = null;

            try
            {
                image = Image.FromFile(path);
                bitmap = new Bitmap(image);
                data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                       ImageLockMode.ReadOnly, bitmap.PixelFormat);

                Gl.BindTexture(TextureTarget.Texture2d, textureName);
                Gl.TexImage2D(TextureTarget.Texture2d, 0, InternalFormat.Rgba,
                    image.Width, image.Height, 0, OpenGL.PixelFormat.Bgra,
                    PixelType.UnsignedByte, data.Scan0);
                // The mipmap levels are built after the upload, so that the LinearMipmapLinear
                // minifying filter set below has levels to sample.
                Gl.GenerateMipmap(TextureTarget.Texture2d);
                Gl.TextureParameter(textureName, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Repeat);
                Gl.TextureParameter(textureName, TextureParameterName.TextureWrapT, (int)TextureWrapMode.Repeat);
                Gl.TextureParameter(textureName, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
                Gl.TextureParameter(textureName, TextureParameterName.TextureMagFilter, (int)TextureMinFilter.Linear);
            }
            catch (Exception)
            {
            }
            finally
            {
                // data stays null if loading or LockBits threw, and only a successful lock is
                // unlocked.
                if (data != null)
                    bitmap.UnlockBits(data);
                // The pixels are uploaded, so the bitmaps and the file are released.
                bitmap?.Dispose();
                image?.Dispose();
            }

            return textureName;
        }

        /// <summary>
        /// Holds one triangle with positions only, at 3 floats per vertex.
        /// </summary>
        private float[] vertices2 =
        {
            -0.5f, -0.5f, 0.0f,
            0.5f, -0.5f, 0.0f,
            0.0f,  0.5f, 0.0f
        };

        /// <summary>
        /// The file paths are relative to the working directory. A single phongShader instance is
        /// shared by every component of both models.
        /// </summary>
        public void PrepareRender()
        {
            ObjModel drone = ObjLoader.Load(@"./Renderer/Models/drone2.obj");

            Shader phongShader = new Shader(@"./Renderer/Shaders/vertexPhong.glsl", @"./Renderer/Shaders/fragmentPhong.glsl");
            _normalVisShader = new Shader(@"./Renderer/Shaders/vertexNormalVis.glsl", @"./Renderer/Shaders/fragmentNormalVis.glsl", @"./Renderer/Shaders/geoNormalVis.glsl");

            for (int i = 0; i < drone.Components.Count; i++)
            {
                _systemModel.Components.Add(new ModelComponent());

                // Takes the last element, which is the component added just above.
                var component = _systemModel.Components[_systemModel.Components.Count - 1];

                // Each OBJ component becomes its own ModelComponent, with its own vertex buffer
                // and its material colour.
                var componentRender = drone.Components[i].ToRenderSet(true);

                component.Shader = phongShader;
                component.BufferData(componentRender.VertexBufferData.ToArray(), VertexBufferLayout.VerticesNormalsTexCoords);
                component.ObjectColor = drone.Components[i].Material.ObjectColor;
            }

            var reference = ObjLoader.Load(@"./Renderer/Models/ats.obj");

            for (int i = 0; i < reference.Components.Count; i++)
            {
                _referenceModel.Components.Add(new ModelComponent());

                var component = _referenceModel.Components[_referenceModel.Components.Count - 1];

                var componentRender = reference.Components[i].ToRenderSet(true);

                component.Shader = phongShader;
                component.BufferData(componentRender.VertexBufferData.ToArray(), VertexBufferLayout.VerticesNormalsTexCoords);
                component.ObjectColor = reference.Components[i].Material.ObjectColor;
            }

            _renderAvailable = true;
        }

        /// <summary>
        /// This method builds one component from the vertices array and binds the PNG as its
        /// NormalMap. It never sets _renderAvailable, and DebugRender does not check that flag.
        /// </summary>
        public void DebugPrepareRender()
        {
            Shader phongShader = new Shader(@"./Renderer/Shaders/vertex.glsl", @"./Renderer/Shaders/fragment.glsl");
            _normalVisShader = new Shader(@"./Renderer/Shaders/vertexNormalVis.glsl", @"./Renderer/Shaders/fragmentNormalVis.glsl", @"./Renderer/Shaders/geoNormalVis.glsl");

            
            _debugModel.Components.Add(new ModelComponent());

            var component = _debugModel.Components[0];

            component.Shader = phongShader;
            component.BufferData(vertices, VertexBufferLayout.VerticesNormalsTexCoords);
            component.NormalMap = GenTexture(@"./Renderer/Textures/container2.png");

            
        }

        public void Render(GlControl context)
        {
            if (!_renderAvailable) return;

            // The viewport is reset every frame, so a resized control is drawn at its new size.
            Gl.Viewport(0, 0, context.Width, context.Height);

            // Clear background and depth buffer

            Gl.Enable(EnableCap.DepthTest);
            Gl.Enable(EnableCap.Blend);
            // Standard alpha blending, where the result is the source times alpha plus the
            // destination times (1 - alpha). This lets the half-opaque reference model show what
            // lies behind it.
            Gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

            Gl.ClearDepth(1.0f);
            // With Lequal, a fragment at exactly the stored depth still passes the depth test, so
            // a second pass over the same geometry is drawn.
            Gl.DepthFunc(DepthFunction.Lequal);
            Gl.ClearColor(0.3f, 0.5f, 0.2f, 1.0f);
            Gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            // The whole model is drawn with the shader of its first component, so the model must
            // have at least one component.
            DrawModel(context, _systemModel, 1, _systemModel.Components[0].Shader);

            // The reference model is drawn after the system model so that it blends over it.
            if (DrawReferenceModel)
                DrawModel(context, _referenceModel, 0.5f, _referenceModel.Components[0].Shader);
        }

        public void DebugRender(GlControl context)
        {
            Gl.Viewport(0, 0, context.Width, context.Height);

            // Clear background and depth buffer

            Gl.Enable(EnableCap.DepthTest);
            Gl.Enable(EnableCap.Blend);
            Gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

            Gl.ClearDepth(1.0f);
            Gl.DepthFunc(DepthFunction.Lequal);
            Gl.ClearColor(0.3f, 0.5f, 0.2f, 1.0f);
            Gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            DrawModel(context, _debugModel, 1, _debugModel.Components[0].Shader);
            // This second pass redraws the same box with the normal-visualising shader. It
            // overlays the first pass, because the Lequal depth test lets equal depths through.
            DrawModel(context, _debugModel, 1, _normalVisShader);
        }

        /// <summary>
        /// The shader argument is used for every component, in place of each component's own
        /// Shader.
        /// </summary>
        private void DrawModel(GlControl context, Model model, float opacity, Shader shader)
        {
            var dist = new List<KeyValuePair<float, int>>();

            for (int i = 0; i < model.Components.Count; i++)
            {
                // Distance from the camera position to the component position, used as the sort
                // key.
                vec3 distVec = Camera.Position - model.Components[i].Position;
                // This is the Euclidean distance. For example, with the camera at (0, -5, 3) and a
                // component at the origin, it is sqrt(0 + 25 + 9) = sqrt(34), about 5.83.
                var len = (float)Math.Sqrt(distVec.x * distVec.x + distVec.y * distVec.y + distVec.z * distVec.z);
                // Components at the same distance each keep their own entry, so all are drawn.
                dist.Add(new KeyValuePair<float, int>(len, i));
            }
            // OrderBy sorts in ascending order and is stable, so components at equal distance keep
            // their index order.
            dist = dist.OrderBy(d => d.Key).ToList();

            // The loop walks the sorted list from its end, which draws back to front. Nearer
            // translucent parts then blend over farther ones that are already in the buffer.
            for (int i = dist.Count - 1; i >= 0; i--)
            {
                var component = model.Components[dist[i].Value];

                Gl.ActiveTexture(TextureUnit.Texture0);
                // If a component has no NormalMap, whatever texture is already bound to unit 0
                // stays in use.
                if (component.NormalMap != null)
                    Gl.BindTexture(TextureTarget.Texture2d, (uint)component.NormalMap);

                shader.Use();
                var view = Camera.GetViewMatrix();
                // The projection uses a 45° field of view, an aspect ratio of width / height (800
                // × 600 gives 1.333), and clip planes at 0.01 and 1000.
                var projection = glm.perspective(glm.radians(45f), (float)context.Width / context.Height, 0.01f, 1000f);

                shader.SetMat4("view", view);
                shader.SetMat4("projection", projection);
                shader.SetVec4("objectColor", component.ObjectColor);

                shader.SetVec3("lightColor", 1, 1, 1);
                // A white light sits 10 units up the z axis, above the origin.
                shader.SetVec3("lightPos", 0, 0, 10);
                shader.SetVec3("viewPos", Camera.Position);

                shader.SetFloat("opacity", opacity);
                // Points the "normal" sampler at texture unit 0, where the NormalMap was bound
                // above.
                shader.SetInt("normal", 0);
                shader.SetMat4("model", component.ModelMatrix);
                Gl.BindVertexArray(component.VAO);

                // Render vertices
                Gl.DrawArrays(PrimitiveType.Triangles, 0, component.VertexCount);

                // Unbinding the VAO keeps later GL calls from changing this component's vertex
                // state.
                Gl.BindVertexArray(0);
            }
        }
    }
}
