using System.IO;

namespace Virtuoso.Hosting
{
    /// <summary>
    ///     Defines methods used to read/write an instance of this type from a string session.
    /// </summary>
    public interface IBinarySerializable
    {
        /// <summary>
        ///     Read the serialized object from a <see cref="BinaryReader"/>.
        /// </summary>
        void Read(BinaryReader r);

        /// <summary>
        ///     Write the serialized object to a <see cref="BinaryWriter"/>.
        /// </summary>
        void Write(BinaryWriter w);
    }
}
