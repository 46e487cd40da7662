// Stand-in for the SDP board's API (sdpApi1): only the values Startup.cs names.
namespace sdpApi1.Enum
{
    public enum SdpConnector
    {
        SDP_CON_CNA,
        SDP_CON_CNB,
        SDP_CON_CNC,
        SDP_CON_CN1,
        SDP_CON_CN2,
        SDP_CON_TYCO,
        SDP_CON_FMCPLUS,
        SDP_CON_NONE,
        SDP_CON_ANY
    }

    public enum SpiSel
    {
        SDP_SPI_SELA,
        SDP_SPI_SELB,
        SDP_SPI_SELC,
        SDP_SPI_SEL1_SS
    }
}
