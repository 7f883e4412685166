using System;

namespace PlayerMapLayers
{
    // One imported chart: its descriptor and the raw image bytes.
    internal sealed class StoredLayer
    {
        /// <summary>
        /// Both start non-null, so an empty layer has no bytes rather than a null array.
        /// </summary>
        internal LayerDescriptor Descriptor = new LayerDescriptor();
        internal byte[] MapData = Array.Empty<byte>();
    }
}
