using System;

namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// A special interface class. <see cref="Win64EDCore"/> uses these methods for byte conversions.
    /// The interface contains multiple methods for converting to and from the binary format.
    /// </summary>
    public interface IConvertBtDataSetFormatBytes
    {
        /// <summary>
        /// The supported serialization version.
        /// Used to differentiate between different serialized versions because the Beta versions.
        /// sometimes used different serialization methods.
        /// </summary>
        BtDataSetStorageVersions SupportedVersion { get; }
        
        /// <summary>
        /// Gets an Xml version of the BtDataSet given the binary version.
        /// </summary>
        /// <param name="btDataSetBytes">The BtDataSet.</param>
        /// <returns>Xml formatted version of the BtDataSet, or null.</returns>
        string GetBtDataSetXml(byte[] btDataSetBytes);
        
        /// <summary>
        /// Gets a binary version of the BtDataSet given an Xml string version.
        /// </summary>
        /// <param name="btDataSetXml">The BtDataSet in string Xml format.</param>
        /// <returns>Binary version of the BtDataSet, or null.</returns>
        byte[] GetBtDataSetBytes(string btDataSetXml);
        
        /// <summary>
        /// Creates an actual BtDataSet object given an Xml string version.
        /// </summary>
        /// <param name="btDataSetXml">String version.</param>
        /// <returns>BtDataSet object, or null.</returns>
        object CreateBtDataSet(string btDataSetXml);
        
        /// <summary>
        /// Decodes a BtDataSet SByte[] byte encoding directly to its BtDataSet object model.
        /// </summary>
        /// <param name="btDataSetBytes">SByte[] byte-encoded BtDataSet.</param>
        /// <returns>BtDataSet object.</returns>
        object DecodeDirectly(byte[] btDataSetBytes);
        
        /// <summary>
        /// Encodes the given BtDataSet object directly to a SByte[] byte encoding.
        /// </summary>
        /// <param name="btDataSetObj">BtDataSet object.</param>
        /// <returns>SByte[] byte-encoded BtDataSet.</returns>
        byte[] EncodeDirectly(object btDataSetObj);
    }
}
