namespace SelveNor.Fta
{
    /// <summary>
    /// Structure that is used to hold the upload statistics
    /// </summary>
    public struct UploadStatistics
    {
        private long bytesUploaded;
        private long bytesPerSecond;

        /// <summary>
        /// Total data uploaded
        /// </summary>
        public long BytesUploaded
        {
            get { return bytesUploaded; }
        }

        /// <summary>
        /// Current upload speed, bytes per second. Calculated
        /// before sending buffer contents.
        /// </summary>
        public long BytesPerSecond
        {
            get { return bytesPerSecond; }
        }

        /// <summary>
        /// Creates the object.
        /// </summary>
        /// <param name="uploaded"></param>
        /// <param name="perSecond"></param>
        public UploadStatistics(long uploaded, long perSecond)
        {
            this.bytesUploaded = uploaded;
            this.bytesPerSecond = perSecond;
        }

        /// <summary>
        /// Derived as bytes divided by speed: 10,000,000 bytes at 2,000,000 B/s gives 5 s. Empty
        /// statistics give zero, which also avoids dividing by zero.
        /// </summary>
        private TimeSpan Time
        {
            get
            {
                if (IsEmpty)
                {
                    return TimeSpan.Zero;
                }
                return TimeSpan.FromSeconds((double)BytesUploaded / (double)BytesPerSecond);
            }
        }

        /// <summary>
        /// Checks if the statistics is empty.
        /// </summary>
        public bool IsEmpty
        {
            // A speed of zero or less counts as empty, whatever BytesUploaded holds.
            get { return BytesPerSecond <= 0; }
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            if (! (obj is UploadStatistics))
            {
                return false;
            }
            return Equals((UploadStatistics)obj);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return 0;
        }

        /// <inheritdoc/>
        public bool Equals(UploadStatistics other)
        {
            return BytesPerSecond == other.BytesPerSecond &&
                BytesUploaded == other.BytesUploaded;
        }

        /// <inheritdoc/>
        public static bool operator !=(UploadStatistics value1, UploadStatistics value2)
        {
            return !value1.Equals(value2);
        }

        /// <inheritdoc/>
        public static bool operator ==(UploadStatistics value1, UploadStatistics value2)
        {
            return value1.Equals(value2);
        }

        /// <summary>
        /// Adds two statistics values
        /// </summary>
        /// <param name="value">Another statistics</param>
        /// <returns>Sum</returns>
        public UploadStatistics Add(UploadStatistics value)
        {
            return Add(this, value);
        }

        /// <summary>
        /// Adds two statistics values
        /// </summary>
        /// <param name="value1">First statistics</param>
        /// <param name="value2">Second statistics</param>
        /// <returns>Sum</returns>
        public static UploadStatistics Add(UploadStatistics value1, UploadStatistics value2)
        {
            // An empty side is ignored completely, so its BytesUploaded is not added to the sum.
            if (value1.IsEmpty)
            {
                return value2;
            }
            if (value2.IsEmpty)
            {
                return value1;
            }
            // Speeds are combined through total time, not averaged. 10 MB at 2 MB/s (5 s) plus 6
            // MB at 6 MB/s (1 s) gives 16 MB over 6 s, about 2.67 MB/s.
            var time = value1.Time.Add(value2.Time);
            var bytes = value1.BytesUploaded + value2.BytesUploaded;
            long bytesSecond = 0;
            try
            {
                if (time.TotalSeconds > 0)
                {
                    // The cast truncates toward zero. If anything throws, the speed stays 0.
                    bytesSecond = (long)(bytes / time.TotalSeconds);
                }
            }
            catch { }
            return new UploadStatistics(bytes, bytesSecond);
        }

        /// <inheritdoc/>
        public static UploadStatistics operator +(UploadStatistics value1, UploadStatistics value2)
        {
            return Add(value1, value2);
        }
    }
}
