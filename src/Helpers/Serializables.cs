/*
 * Binary save contract. Read receives the save version, so readers can branch on the format
 * version that Write produced.
 */
using System.IO;

namespace NorviVan {
    public interface IIxnenexSerializable {
        void Write(BinaryWriter writer);
        void Read(BinaryReader reader, int saveVer);
    }


}
