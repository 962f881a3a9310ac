namespace HidLib {
    /// <summary>
    /// The report layout a device speaks. Standard puts report id 0 in byte 0 and the data from
    /// byte 1; Pdm2 puts 63 in byte 0, the data length in byte 1 and the data from byte 2.
    /// </summary>
    public enum CommunicationProtocolMode {
        Standard,
        Pdm2
    }
}
