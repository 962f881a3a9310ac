namespace HidLib {
    /// <summary>
    /// A link to a device that carries fixed-size input and output reports.
    /// </summary>
    public interface ILinkDevice {
        ushort VendorId { get; }
        ushort ProductId { get; }
        byte[] InputReportBuffer { get; }
        short InputReportByteLength { get; }
        short OutputReportByteLength { get; }
        bool Connected { get; }
        string Address { get; }
        void Disconnect();

        /// <summary>
        /// Reads one input report into <see cref="InputReportBuffer"/>; false on timeout or failure.
        /// </summary>
        bool Read(int timeout);

        /// <summary>
        /// Writes one output report; false on failure.
        /// </summary>
        bool Write(byte[] data);
    }
}
