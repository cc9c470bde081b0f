/*
 * Lets XmlSerializer read and write the internal SimpleDepthFirstCrawlerState by forwarding every
 * public property to a wrapped instance. Serialize wraps existing states through the internal
 * constructor. During deserialization the public constructor supplies an empty state that the
 * property setters fill, and Deserialize then registers it through InnerState.
 */
namespace SelveNor.CrawlEngine
{
    /// <summary>
    /// Wraps a SimpleDepthFirst crawler state for serialization
    /// </summary>
    public class SimpleDepthFirstCrawlerStateSerializableState
    {
        private readonly SimpleDepthFirstCrawlerState innerState;

        /// <summary>
        /// Internal, so XmlSerializer does not write it.
        /// </summary>
        internal SimpleDepthFirstCrawlerState InnerState
        {
            get
            {
                return innerState;
            }
        }

        /// <summary>
        /// </summary>
        public SimpleDepthFirstCrawlerStateSerializableState()
        {
            // Fresh state for the property setters to fill while XML is read.
            innerState = new SimpleDepthFirstCrawlerState();
        }

        internal SimpleDepthFirstCrawlerStateSerializableState(SimpleDepthFirstCrawlerState state)
        {
            innerState = state;
        }

        /// <summary>
        /// Each get builds a new serializable copy of the folder chain and each set rebuilds the
        /// live chain from the given one.
        /// </summary>
        public SimpleDepthFirstCrawlerFolderStateSerializable CurrentSearchFolder
        {
            get
            {
                return SimpleDepthFirstCrawlerFolderStateSerializable.Serialize(innerState.CurrentSearchFolder);
            }
            set
            {
                innerState.CurrentSearchFolder = SimpleDepthFirstCrawlerFolderStateSerializable.Deserialize(value);
            }
        }

        public System.DateTime LastSearchCompletedUtc
        {
            get
            {
                return innerState.LastSearchCompletedUtc;
            }
            set
            {
                innerState.LastSearchCompletedUtc = value;
            }
        }

        public string VolumeId
        {
            get
            {
                return innerState.VolumeId;
            }
            set
            {
                innerState.VolumeId = value;
            }
        }

        public string SearchAnchor
        {
            get
            {
                return innerState.SearchAnchor;
            }
            set
            {
                innerState.SearchAnchor = value;
            }
        }
    }
}
