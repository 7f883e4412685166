/*
 * Plain record for one shared map pin, holding its owner's identity and appearance, name, type,
 * position and flags; Clone returns a shallow copy.
 */
namespace PlayerMapLayers {
    sealed class SharedPin {
        internal string PinId = "", OwnerUuid = "", OwnerName = "Unknown", OwnerColorHex = "#56B4E9", OwnerEmblem = "Compass";
        internal string Name = "", TypeName = "", DisplayTypeName = "";
        internal int TypeValue, DisplayTypeValue;
        internal float X, Y, Z;
        internal bool Checked, IsMine;
        internal SharedPin Clone() => (SharedPin)MemberwiseClone();
    }
}
