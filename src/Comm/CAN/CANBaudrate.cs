/*
 * Each member's value is its bit rate, so a cast to uint gives bit/s. Baud33k3 and Baud83k3 are
 * rounded down to whole bit/s.
 */
namespace bravelia.Comm.CAN
{
    /// <summary>
    /// CAN bus baudrates, values in bit/s.
    /// </summary>
    public enum CANBaudrate : uint
    {
        NotSet = 0,
        Baud10k = 10000,
        Baud20k = 20000,
        Baud33k3 = 33333,
        Baud50k = 50000,
        Baud83k3 = 83333,
        Baud100k = 100000,
        Baud125k = 125000,
        Baud250k = 250000,
        Baud500k = 500000,
        Baud800k = 800000,
        Baud1M = 1000000,
    }
}
