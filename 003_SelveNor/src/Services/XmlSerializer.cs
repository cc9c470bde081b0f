using System.Xml.Serialization;
using SelveNor.Fta;

namespace SelveNor.Services
{
    /// <summary>
    /// A serializer using XmlSerializer to save and load objects in managed code
    /// </summary>
    /// <typeparam name="T">the datatype to save/load</typeparam>
    public class XmlSerializer<T> : ISerializer<T>
    {
        /// <summary>
        /// Built once per closed type T, since creating an XmlSerializer is expensive.
        /// </summary>
        private static readonly XmlSerializer ser = new XmlSerializer(typeof(T));

        private ILocalFileInfo localFile;

        [DependencyInjection]
        public ILocalFileProvider FileProvider
        {
            get;
            set;
        }

        /// <summary>
        /// Load the given object from persistence
        /// </summary>
        /// <returns>the deserialized object</returns>
        public T Load()
        {
            using (var rs = this.localFile.OpenRead())
            {
                return (T)ser.Deserialize(rs);
            }
        }

        /// <summary>
        /// Save the given object
        /// </summary>
        /// <param name="value">the object to save</param>
        public void Save(T value)
        {
            // Uses CreateNew on the file object; whether an existing file is overwritten depends
            // on that implementation.
            using (var fs = this.localFile.CreateNew())
            {
                ser.Serialize(fs, value);
            }
        }

        /// <summary>
        /// FileProvider must be injected before this is called.
        /// </summary>
        public void SetPath(string path)
        {
            this.localFile = this.FileProvider.GetFile(path);
        }
    }
}
