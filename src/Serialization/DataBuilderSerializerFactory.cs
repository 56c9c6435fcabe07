namespace Seagull.Data.DataBuilder.Serialization
{
    /// <summary>
    /// Creates the Serializer object for task of serializing the DataBuilder content.
    /// Currently there are two distinct serializers available, and the default is whichever
    /// one is currently favored by Product Engineering. The global default can be overridden
    /// so that all callers get the same version, or an explicit request can be made for a new one.
    /// </summary>
    public class DataBuilderSerializerFactory
    {
        /// <summary>
        /// Singleton; DefaultSerializer is PlainXml unless a caller changes it, and the change
        /// affects all callers.
        /// </summary>
        private static readonly DataBuilderSerializerFactory _instance;
        private SqlDatabaseService _sqlDatabaseService;

        public static DataBuilderSerializerFactory Instance
        {
            get { return _instance; }
        }

        static DataBuilderSerializerFactory()
        {
            _instance = new DataBuilderSerializerFactory();
            DefaultSerializer = DataBuilderSerializerType.PlainXml;
        }

        private DataBuilderSerializerFactory()
        {
        }

        /// <summary>
        /// Created lazily and shared by every SQL serializer this factory makes; it can be
        /// replaced.
        /// </summary>
        public SqlDatabaseService DatabaseService
        {
            get
            {
                if (_sqlDatabaseService == null)
                    _sqlDatabaseService = new SqlDatabaseService();

                return _sqlDatabaseService;
            }
            set { _sqlDatabaseService = value; }
        }
        public static DataBuilderSerializerType DefaultSerializer { get; set; }


        /// <summary>
        /// Unknown means the current default; any type other than XmlAndSqlServer gives the plain
        /// XML serializer.
        /// </summary>
        public IDataBuilderDatabaseSerializer CreateSerializer(DataBuilderSerializerType serializerType = DataBuilderSerializerType.Unknown)
        {
            if (serializerType == DataBuilderSerializerType.Unknown)
                serializerType = DefaultSerializer;

            if (serializerType == DataBuilderSerializerType.XmlAndSqlServer)
                return new DataBuilderSqlXmlSerializer(DatabaseService);
            else                                                            // The default
                return new DataBuilderXmlSerializer();
        }
    }
}
