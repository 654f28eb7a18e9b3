namespace Velderen.UCR10
{
    /// <summary>What <see cref="Ucr10Reader.Info"/> reports.</summary>
    public sealed class ReaderInfo
    {
        /// <summary>The reader's firmware version.</summary>
        public string Firmware { get; }

        /// <summary>The serial number hex (empty when unknown).</summary>
        public string Serial { get; }

        /// <summary>The transmit power, in dBm.</summary>
        public int PowerDbm { get; }
        public Region Region { get; }

        /// <summary>The reader-type byte.</summary>
        public int ModuleType { get; }

        internal ReaderInfo(string firmware, string serial, int powerDbm, Region region, int moduleType)
        {
            Firmware = firmware;
            // Null becomes "", which ToString treats as no serial.
            Serial = serial ?? "";
            PowerDbm = powerDbm;
            Region = region;
            ModuleType = moduleType;
        }

        /// <summary>
        /// The serial part is left out when it is empty.
        /// </summary>
        public override string ToString() { return "UCR10 · FW " + Firmware + (Serial.Length == 0 ? "" : " · SN " + Serial); }
    }
}
