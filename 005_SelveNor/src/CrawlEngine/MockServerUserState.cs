/*
 * Persists the mock crawler's per-volume positions as XML text.
 * MockServerUserStateSerializableState is the public shape handed to XmlSerializer: the volume
 * list plus one wrapper per SimpleDepthFirstCrawlerState, each carrying its folder chain.
 * MockServerUserStateSerializer reads and writes the MockServerUserState assigned to its State
 * property and reports whether every volume's walk has finished.
 */
using System.Linq;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace SelveNor.CrawlEngine
{
    /// <summary>
    /// The serializable data model for the user state
    /// </summary>
    public class MockServerUserStateSerializableState
    {
        /// <summary>
        /// Gets or sets The available volume id:s
        /// </summary>
        public FolderMoniker[] AvailableVolumes
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the SimpleDepthFirst search state
        /// </summary>
        public SimpleDepthFirstCrawlerStateSerializableState[] State
        {
            get;
            set;
        }
    }

    /// <summary>
    /// A class responsible for serializing states
    /// </summary>
    internal class MockServerUserStateSerializer : ICrawlStateHandler
    {
        /// <summary>
        /// Built once per handler; XmlSerializer relies on the public parameterless constructors
        /// and public properties of the serializable types.
        /// </summary>
        private XmlSerializer serState = new XmlSerializer(typeof(MockServerUserStateSerializableState));

        /// <summary>
        /// Gets or sets the current state
        /// </summary>
        public MockServerUserState State
        {
            get;
            set;
        }

        /// <inheritdoc />
        public string Serialize()
        {
            VerifyState();
            var serdata = new MockServerUserStateSerializableState();
            serdata.AvailableVolumes = State.AvailableVolumes;
            serdata.State = State.InnerState.Select(v => new SimpleDepthFirstCrawlerStateSerializableState(v)).ToArray();
            var builder = new StringBuilder();
            // Invariant culture keeps the written text independent of the current thread's
            // culture.
            using (var textWriter = new StringWriter(builder, CultureInfo.InvariantCulture))
            {
                serState.Serialize(textWriter, serdata);
            }

            return builder.ToString();
        }

        private void VerifyState()
        {
            if (State == null) throw new System.InvalidOperationException();
        }

        /// <inheritdoc />
        public void Deserialize(string anchor)
        {
            VerifyState();
            // An empty string is rejected with the same exception type as null.
            if (string.IsNullOrEmpty(anchor)) throw new System.ArgumentNullException("anchor");
            using (var textReader = new StringReader(anchor))
            {
                // Parsing runs before Clear, so text that fails to deserialize throws while the
                // current state is still intact.
                var serData = (MockServerUserStateSerializableState)serState.Deserialize(textReader);
                State.Clear();
                State.AvailableVolumes = serData.AvailableVolumes;
                // A document without State entries restores only the volume list.
                if (serData.State != null)
                {
                    foreach (var v in serData.State)
                    {
                        State.Add(v.InnerState);
                    }
                }
            }
        }

        /// <inheritdoc />
        public bool HasCompleted()
        {
            VerifyState();
            // True when every volume has no current folder, and also when no volume states exist
            // at all.
            return State.InnerState.All(s => s.CurrentSearchFolder == null);
        }
    }
}
