/*
 * XCP on UDP/IP: parsing comes from the IP base, and ToString prefixes XCPonUDP.
 */
namespace bravelia.ASAP2.XCP
{
    public sealed class A2LXCP_ON_UDP_IP : A2LXCP_ON_IP
    {
        internal A2LXCP_ON_UDP_IP(int startLine) : base(startLine) { }
        public override string ToString() => toString("XCPonUDP");
    }
}
