using System.Collections.Generic;
using GlmNet;

namespace RensaTo.Renderer
{
    /// <summary>
    /// A drawable model: its components, all turned by the same orientation.
    /// </summary>
    public class Model
    {
        public List<ModelComponent> Components { get; } = new List<ModelComponent>();

        /// <summary>
        /// Sets the transform every component is drawn with from a 3x3 rotation matrix given as
        /// Quaternion.ToRotationMatrix gives it (row i of that matrix becomes column i, as in
        /// Quaternion.ToMat4). Called from the render timer's thread.
        /// </summary>
        public void UpdateOrientation(float[] rotationMatrix)
        {
            var model = mat4.identity();
            for (int column = 0; column < 3; column++)
                for (int row = 0; row < 3; row++)
                    model[column, row] = rotationMatrix[column * 3 + row];

            foreach (var component in Components)
                component.ModelMatrix = model;
        }
    }
}
