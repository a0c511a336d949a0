using System;

namespace bravelia.ASAP2.CCP
{
    /// <summary>
    /// CCP CSE codes of SOURCE and RASTER; the time units carry a leading '_'.
    /// </summary>
    public enum CCP_SCALING_UNIT : ushort
    {
        _1US = 0, _10US, _100US, _1MS, _10MS, _100MS, _1S, _10S, _1MIN, _1H, _1DAY = 10,
        ANGULAR_DEGREES = 100, REVOLUTION = 101, CYCLE = 102, CYLINDER_SEGMENT = 103,
        WHEN_FRAME_AVAILABLE = 998, ALWAYS = 999, NON_DETERMINISTIC = 1000
    }

    /// <summary>
    /// Flags of DEFINED_PAGES; kRAM and kProgram group the RAM and the program memory kinds.
    /// </summary>
    [Flags]
    public enum CCP_MEMORY_PAGE_TYPE
    {
        RAM = 0x01, ROM = 0x02, FLASH = 0x04, EEPROM = 0x08, RAM_INIT_BY_ECU = 0x10, RAM_INIT_BY_TOOL = 0x20,
        AUTO_FLASH_BACK = 0x40, FLASH_BACK = 0x80, DEFAULT = 0x100,
        kRAM = RAM | RAM_INIT_BY_ECU | RAM_INIT_BY_TOOL,
        kProgram = ROM | FLASH | EEPROM
    }

    public enum CCP_SAMPLE_RATE { SINGLE = 1, TRIPLE = 3 }

    public enum CCP_SYNC_EDGE { SINGLE = 0, DUAL = 1 }

    public enum CCP_DAQ_MODE { ALTERNATING = 0, BURST = 1 }

    /// <summary>
    /// Unit of CONSISTENCY and ADDRESS_EXTENSION.
    /// </summary>
    public enum CCP_DAQ_UNIT { DAQ = 0, ODT = 1 }
}
