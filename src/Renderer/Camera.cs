using System;
using GlmNet;

namespace RensaTo.Renderer
{
    /// <summary>
    /// The viewer of the 3D view, with Z up.
    /// </summary>
    public class Camera
    {
        /// <summary>
        /// The closest and farthest the camera may be from the point it looks at.
        /// </summary>
        private const float MinDistance = 1f;
        private const float MaxDistance = 50f;

        public vec3 Position { get; set; }
        public vec3 LookAt { get; set; }

        public Camera(vec3 position)
        {
            Position = position;
        }

        public mat4 GetViewMatrix()
        {
            return glm.lookAt(Position, LookAt, new vec3(0, 0, 1));
        }

        /// <summary>
        /// Moves the camera toward the point it looks at for a positive mouse-wheel delta and away
        /// for a negative one, 10% of the distance per notch (120).
        /// </summary>
        public void Zoom(int wheelDelta)
        {
            vec3 offset = Position - LookAt;
            float distance = (float)Math.Sqrt(glm.dot(offset, offset));
            float target = Math.Max(MinDistance, Math.Min(MaxDistance, distance * (float)Math.Pow(0.9, wheelDelta / 120.0)));
            Position = LookAt + offset * (target / distance);
        }
    }
}
