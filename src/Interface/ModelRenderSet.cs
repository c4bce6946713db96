/*
 * Holds an interleaved float vertex list, as filled by ModelComponent.ToRenderSet, and an int
 * index list, both presized.
 */
using GlmNet;
using System.Collections.Generic;

namespace RensaTo.Interface
{

    public class ModelRenderSet
    {
        public List<float> VertexBufferData { get; set; }
        public List<int> ElementBufferData { get; set; }

        public ModelRenderSet()
        {
            VertexBufferData = new List<float>(100000);
            ElementBufferData = new List<int>(50000);
        }
    }
}
