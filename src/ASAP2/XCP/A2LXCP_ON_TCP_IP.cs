/*
 * XCP on TCP/IP: parsing comes from the IP base, and ToString prefixes XCPonTCP.
 */
namespace bravelia.ASAP2.XCP
{
    public sealed class A2LXCP_ON_TCP_IP : A2LXCP_ON_IP
    {
        internal A2LXCP_ON_TCP_IP(int startLine) : base(startLine) { }
        public override string ToString() => toString("XCPonTCP");
    }
}
