/*
 * Exercises the renderer through three paths: loading the model files into components with their
 * own vertex arrays, turning a model by an orientation quaternion, and zooming the camera by wheel
 * steps that scale its distance within fixed limits.
 */
using System;
using System.IO;
using System.Linq;
using GlmNet;
using RensaTo.Interface;
using Xunit;

namespace RensaTo.Tests
{
    public class RendererTests
    {
        [Fact]
        public void ShippedModelsAreLoadedIntoColouredComponents()
        {
            // Makes relative paths resolve against the folder that holds the test assembly.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var renderer = new Renderer.Renderer();

            renderer.PrepareRender();

            var components = renderer.SystemModel.Components;
            Assert.Equal(5, components.Count);
            Assert.All(components, c => Assert.Equal(36, c.VertexCount));
            // Distinct VAOs and distinct x,y positions show that each of the five components got
            // its own vertex array and placement.
            Assert.Equal(5, components.Select(c => c.VAO).Distinct().Count());
            Assert.Equal(5, components.Select(c => (c.Position.x, c.Position.y)).Distinct().Count());
            Assert.Equal(1f, components[1].ObjectColor.x);
            Assert.Equal(2, renderer.ReferenceModel.Components.Count);
            // A colour byte of 48 is scaled into the 0 to 1 range and compared to five decimals.
            Assert.Equal(48 / 255f, renderer.ReferenceModel.Components[0].ObjectColor.z, 5);
        }

        [Fact]
        public void LiveOrientationTurnsTheModel()
        {
            var model = new Renderer.Model();
            model.Components.Add(new Renderer.ModelComponent());
            // With a half angle of 45°, w and z both equal √0.5 ≈ 0.7071, which is a 90° turn
            // about Z.
            var quarterTurnAboutZ = new Quaternion((float)Math.Sqrt(0.5), 0, 0, (float)Math.Sqrt(0.5));

            model.UpdateOrientation(quarterTurnAboutZ.ToRotationMatrix());

            mat4 m = model.Components[0].ModelMatrix;
            Assert.Equal(quarterTurnAboutZ.ToMat4().to_array(), m.to_array());
            // The X axis (column 0 is where it goes) turns into the Y axis.
            Assert.Equal(0f, m[0, 0], 5);
            Assert.Equal(1f, m[0, 1], 5);
            Assert.Equal(0f, m[0, 2], 5);
        }

        [Fact]
        public void MouseWheelZoomsTheCameraWithinItsRange()
        {
            // The camera starts √34 ≈ 5.831 from the origin it looks at. One 120 step scales that
            // by 0.9 to about 5.248 and keeps the direction, so y/z stays at -5/3.
            var camera = new Renderer.Camera(new vec3(0, -5, 3)) { LookAt = new vec3(0, 0, 0) };
            Func<float> distance = () => (float)Math.Sqrt(glm.dot(camera.Position, camera.Position));
            float start = distance();

            camera.Zoom(120);
            Assert.Equal(start * 0.9f, distance(), 4);
            Assert.Equal(-5f / 3f, camera.Position.y / camera.Position.z, 4);

            for (int i = 0; i < 100; i++)
                camera.Zoom(120);
            // 5.831 × 0.9^101 is far below 1, so the distance stops at its lower limit. A large
            // outward step then stops at 50.
            Assert.Equal(1f, distance(), 4);
            camera.Zoom(-120 * 100);
            Assert.Equal(50f, distance(), 3);
        }
    }
}
