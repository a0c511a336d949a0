using bravelia.Comm.XCP;

namespace bravelia.Comm
{
    /// <summary>
    /// Options of a flash programming sequence (programSync).
    /// </summary>
    public sealed class XCPPrgParams
    {
        /// <summary>
        /// Access mode of PROGRAM_CLEAR.
        /// </summary>
        public ProgramClearMode ClearMode { get; set; } = ProgramClearMode.AbsoluteAccess;

        /// <summary>
        /// PROGRAM_CLEAR range: bytes from the MTA (absolute) or the functional clear mask; null
        /// clears the length of the data to program.
        /// </summary>
        public uint? ClearRange { get; set; }

        /// <summary>
        /// PROGRAM_VERIFY after programming; None sends no verify.
        /// </summary>
        public ProgramVerifyMode VerifyMode { get; set; } = ProgramVerifyMode.None;
        public ushort VerificationType { get; set; }
        public uint VerificationValue { get; set; }

        /// <summary>
        /// PROGRAM_RESET at the end (the slave restarts and the connection ends).
        /// </summary>
        public bool Reset { get; set; } = true;
    }
}
