/*
 * Converts BtDataSet objects for storage version Two, whose bytes are the BinaryFormatter form of
 * the data set. To get XML from bytes, it decodes the bytes and writes the set as XML with its
 * schema. To get bytes from XML, it reads the XML into a new BtDataSet and encodes that. Decoding
 * runs through a nested binder that decides which type each stored type name resolves to. The
 * static XML writer is also used by the XML converter.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;

using Seagull.Framework.Logging;

namespace Seagull.Data.DataBuilder
{
	//******************************************************************************************************
	internal class BtDataSetFormatConverter : IConvertBtDataSetFormatBytes
	{
		//----------------------------------------------------------------------------------------------------
		public BtDataSetStorageVersions SupportedVersion
		{
			get
			{
				return BtDataSetStorageVersions.Two;
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		public string GetBtDataSetXml(byte[] btDataSetBytes)
		{
			if (btDataSetBytes == null)
			{
				_logger.Assert(false, "Invalid parameter");
				return null;
			}

			try
			{
				// DecodeDirectly has no catch of its own, so bad bytes or a rejected type surface
				// as exceptions here and end up as a logged null.
				var dataSet = DecodeDirectly(btDataSetBytes) as BtDataSet;
				
				if (dataSet != null)
				{
					return GetBtDataSetXml(dataSet);
				}
			}
			catch (Exception ex)
			{
				_logger.Assert(false, ex.Message);
			}
			
			return null;
		}

		//----------------------------------------------------------------------------------------------------
		public byte[] GetBtDataSetBytes(string btDataSetXml)
		{
			if (string.IsNullOrWhiteSpace(btDataSetXml))
			{
				_logger.Assert(false, "Invalid parameter");
				return null;
			}

			try
			{
				var dataSet = CreateBtDataSet(btDataSetXml) as BtDataSet;
				
				return EncodeDirectly(dataSet);
			}
			catch (Exception ex)
			{
				_logger.Assert(false, ex.Message);
			}
			
			return null;
		}
		
		//----------------------------------------------------------------------------------------------------
		public object CreateBtDataSet(string btDataSetXml)
		{
			if (string.IsNullOrWhiteSpace(btDataSetXml))
			{
				_logger.Assert(false, "Invalid parameter");
				return null;
			}
			
			BtDataSet newDataSet = new BtDataSet();
			
			using (StringReader strRead = new StringReader(btDataSetXml))
			{
				newDataSet.ReadXml(strRead);
			}
			
			return newDataSet;
		}

		//----------------------------------------------------------------------------------------------------
		public object DecodeDirectly(byte[] btDataSetBytes)
		{
			// A null array makes the MemoryStream constructor throw ArgumentNullException, which
			// only a caller's catch handles.
			using (MemoryStream serializationStream = new MemoryStream(btDataSetBytes))
			{
				// We need to use this special formatter, because the normal one
				//	will not assign our current assembly as the source of the
				//	the type, instead it will eventually assign it to the main
				//	Data Builder assembly. - This will put things off theme and
				//	prevent new BtDtataSets from being properly created.
				BinaryFormatter formatter = new BinaryFormatter();
				// The Simple assembly style matches stored assemblies by name alone, without
				// version or key, when type names are resolved.
				formatter.AssemblyFormat = FormatterAssemblyStyle.Simple;
				formatter.Binder = new BinderHelper();
					
				// The cast throws InvalidCastException if the stream's root object is not a
				// BtDataSet.
				return (BtDataSet)formatter.Deserialize(serializationStream);
			}
		}

		//----------------------------------------------------------------------------------------------------
		public byte[] EncodeDirectly(Object btDataSetObj)
		{
			try
			{
				BtDataSet btDataSet = btDataSetObj as BtDataSet;
				
				if (btDataSet == null)
				{
					_logger.Assert("Invalid BtDataSet parameter");
					return null;
				}
				
				// This changes the caller's own object and leaves it in binary remoting mode after
				// the call; the mode makes the DataSet store its rows in binary instead of as XML
				// inside the stream.
				btDataSet.RemotingFormat = SerializationFormat.Binary;

				BinaryFormatter formatter = new BinaryFormatter();
				
				using (MemoryStream serializationStream = new MemoryStream())
				{
					formatter.Serialize(serializationStream, btDataSet);
					
					return serializationStream.ToArray();
				}
			}
			catch (Exception ex)
			{
				_logger.Assert(false, ex.Message);
			}

			return null;
		}
		
		//----------------------------------------------------------------------------------------------------
		public static string GetBtDataSetXml(BtDataSet btDataSet)
		{
			if (btDataSet == null)
			{
				return null;
			}
			
			// The UTF-8 writer makes the XML declaration read utf-8, where a plain StringWriter
			// reports UTF-16.
			using (UTF8StringWriter strWriter = new UTF8StringWriter())
			{
				XmlWriterSettings settings = new XmlWriterSettings();
				
				// With character checking off, characters that are not legal in XML are written as
				// they are instead of making the writer throw.
				settings.CheckCharacters = false;
				settings.Encoding = Encoding.UTF8;
				
				using (XmlWriter xmlWrite = XmlWriter.Create(strWriter, settings))
				{
					// WriteSchema puts the schema ahead of the rows, so CreateBtDataSet can
					// rebuild tables and column types from this text alone.
					btDataSet.WriteXml(xmlWrite, XmlWriteMode.WriteSchema);
				}
				
				return strWriter.ToString();
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		private class BinderHelper : System.Runtime.Serialization.SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				// Any type name containing seagull.data, in any case, is bound to BtDataSet in
				// this assembly, whatever assembly name was stored.
				if (!string.IsNullOrWhiteSpace(typeName) && typeName.ToLower().Contains("seagull.data"))
				{
					string execAssemblyFullName = System.Reflection.Assembly.GetExecutingAssembly().FullName;
					
					return System.Type.GetType(string.Format("{0}, {1}", "Seagull.Data.DataBuilder.BtDataSet", execAssemblyFullName));
				}
				
				// Besides the data set itself, only the framework types that its binary form holds are read.
				Type frameworkType = Array.Find(_frameworkTypes, type => type.FullName == typeName);
				
				if (frameworkType == null)
				{
					// Throwing here aborts Deserialize, so a stream naming any other type fails as
					// a whole.
					throw new SerializationException(string.Format("Type {0} is not part of a BtDataSet", typeName));
				}
				
				return frameworkType;
			}
			
			/// <summary>
			/// UnitySerializationHolder is not public, so it is fetched by name from the assembly
			/// that holds DBNull.
			/// </summary>
			private static readonly Type[] _frameworkTypes =
			{
				typeof(Version), typeof(ArrayList), typeof(Hashtable), typeof(BitArray), typeof(PropertyCollection),
				typeof(SerializationFormat), typeof(SchemaSerializationMode), typeof(DBNull).Assembly.GetType("System.UnitySerializationHolder")
			};
		}
		
		//----------------------------------------------------------------------------------------------------
		private static Log _logger = new Log();		
	}
}
